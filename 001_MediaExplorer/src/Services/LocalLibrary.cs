using System.IO;
using MediaExplorer.Models;

namespace MediaExplorer.Services;

/// <summary>
/// The photos and videos in a folder on this PC, shown in the local view beside the phone's roll.
/// </summary>
public static class LocalLibrary
{
    /// <summary>The folder the app uses until another is chosen: "Media Explorer" in the user's Pictures.</summary>
    public static string BuiltInFolder()
    {
        string pictures = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);
        if (string.IsNullOrEmpty(pictures))
            pictures = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Pictures");
        return Path.Combine(pictures, "Media Explorer");
    }

    /// <summary>
    /// Every media file in the folder (and its subfolders when <paramref name="recursive"/>), dated by
    /// the last-write stamp that a download sets to the capture time. A missing folder lists nothing.
    /// </summary>
    public static List<PhotoItem> List(string folder, bool recursive)
    {
        var photos = new List<PhotoItem>();
        if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder)) return photos;

        var options = new EnumerationOptions
        {
            RecurseSubdirectories = recursive,
            IgnoreInaccessible = true,
            AttributesToSkip = FileAttributes.Hidden | FileAttributes.System,
        };
        foreach (string path in Directory.EnumerateFiles(folder, "*", options))
        {
            string name = Path.GetFileName(path);
            if (name.StartsWith("._", StringComparison.Ordinal) || !MediaTypes.IsMedia(name)) continue;
            var info = new FileInfo(path);
            photos.Add(new PhotoItem(path, name, info.LastWriteTime, (ulong)info.Length,
                MediaTypes.IsVideo(name) ? MediaKind.Video : MediaKind.Image));
        }
        return photos;
    }
}
