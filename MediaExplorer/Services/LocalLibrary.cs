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
    /// Every media file in the folder (and its subfolders when <paramref name="recursive"/>), headed by
    /// its folder and dated by the capture date its name or metadata gives, else by its last-write
    /// stamp. A missing folder lists nothing.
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
            DateTime captured = CaptureDate.TryFromName(name, out DateTime named) ? named
                : CaptureDate.TryRead(path, out DateTime read) ? read : info.LastWriteTime;
            photos.Add(new PhotoItem(path, name, captured, (ulong)info.Length,
                MediaTypes.IsVideo(name) ? MediaKind.Video : MediaKind.Image, Header(folder, path)));
        }
        return photos;
    }

    /// <summary>The group header for a local file: its folder relative to the root,
    /// levels joined by " > ". A root-level file gets the root folder's name, so
    /// nothing lands under an empty header.</summary>
    public static string Header(string root, string path)
    {
        var folder = Path.GetDirectoryName(path) ?? root;
        var relative = Path.GetRelativePath(root, folder);
        if (string.IsNullOrWhiteSpace(relative) || relative == ".")
            return new DirectoryInfo(root).Name;
        var parts = relative.Split(new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar },
            StringSplitOptions.RemoveEmptyEntries);
        return string.Join(" > ", parts);
    }
}
