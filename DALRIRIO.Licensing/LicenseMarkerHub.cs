/*
 * Older builds kept backup copies of the stored license ("markers") as *.marker files in a data
 * folder. The service no longer reads them and clears them whenever the license is read, written
 * or removed.
 */
using System.IO;

namespace DALRIRIO.Licensing.Markers;

public sealed class LicenseMarkerHub
{
    /// <summary>The folder that holds the markers; null means the install data directory.</summary>
    private readonly string? _folder;

    public LicenseMarkerHub(string? folder) => _folder = folder;

    /// <summary>Deletes every marker file.</summary>
    public void ClearAll()
    {
        var folder = _folder ?? LicenseInstall.DataDirectory;
        if (!Directory.Exists(folder))
            return;
        foreach (var file in Directory.GetFiles(folder, "*.marker"))
            File.Delete(file);
    }
}
