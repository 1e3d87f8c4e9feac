using System.Diagnostics;
using System.IO;

namespace MediaExplorer.Services;

/// <summary>Shows a file (selected in its folder) or a folder in the system's file browser.</summary>
public static class FolderReveal
{
    public static void Open(string path)
    {
        try
        {
            if (!OperatingSystem.IsWindows())
                Process.Start("xdg-open", [Directory.Exists(path) ? path : Path.GetDirectoryName(path) ?? path]);
            else if (File.Exists(path))
                Process.Start("explorer.exe", "/select,\"" + path + "\"");
            else
                Process.Start("explorer.exe", "\"" + path + "\"");
        }
        catch (Exception ex)
        {
            AppLog.Write("Couldn't show " + path + ": " + ex.Message);
        }
    }
}
