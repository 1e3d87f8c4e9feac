using System.IO;
using MediaExplorer.Models;

namespace MediaExplorer.Services;

/// <summary>
/// The "Photo details" rows for a file on this PC: the quick rows, the file's dates, a photo's pixel
/// size, and where it was taken.
/// </summary>
internal static class LocalFileProperties
{
    public static IReadOnlyList<PhotoProperty> Read(PhotoItem photo)
    {
        var rows = PhoneProperties.Quick(photo).ToList();
        try
        {
            var info = new FileInfo(photo.DevicePath);
            rows.Add(new PhotoProperty("Created", info.CreationTime.ToString("MMMM d, yyyy  h:mm tt")));
            rows.Add(new PhotoProperty("Modified", info.LastWriteTime.ToString("MMMM d, yyyy  h:mm tt")));

            byte[]? bytes = FolderVault.IsEncrypted(photo.DevicePath)
                ? FolderVault.CanRead(photo.DevicePath) ? FolderVault.ReadAllBytes(photo.DevicePath) : null
                : ReadHead(info);
            if (bytes is null) return rows;
            if (photo.Kind == MediaKind.Image)
            {
                (int width, int height) = BitmapFactory.PixelSize(bytes);
                string size = BitmapFactory.MegapixelLabel(width, height);
                if (size.Length > 0) rows.Add(new PhotoProperty("Dimensions", size));
            }
            GeoLocation.Apply(rows, bytes);
        }
        catch (Exception ex)
        {
            AppLog.Write($"Couldn't read all properties for {photo.FileName}: {ex.Message}");
        }
        return rows;
    }

    // The whole file up to 64 MB, as the phone's own properties read it; the first 8 MB of a larger one.
    private static byte[] ReadHead(FileInfo info)
    {
        int count = info.Length <= 64 * 1024 * 1024 ? (int)info.Length : 8 * 1024 * 1024;
        byte[] bytes = new byte[count];
        using FileStream stream = info.OpenRead();
        stream.ReadExactly(bytes);
        return bytes;
    }
}
