/*
 * Converts image files among HEIC, JPEG, PNG and GIF, and tests file names against a chosen type.
 * HEIC or HEIF sources are passed to HeicBitmap.ConvertFile; all other sources load through
 * System.Drawing and are saved in the format picked by the destination extension.
 */
using System;
using System.IO;
using System.Linq;

namespace MediaExplorer.Services;

public static class ImageConvert
{
    /// <summary>
    /// Canonical extensions only; Matches also accepts .jpeg for .jpg and .heif for .heic.
    /// </summary>
    public static readonly string[] Types = [".heic", ".jpg", ".png", ".gif"];

    public static bool Matches(string fileName, string extension)
    {
        string actual = Path.GetExtension(fileName);
        // All comparisons ignore case, so "Photo.JPEG" matches ".jpg".
        if (extension.Equals(".jpg", StringComparison.OrdinalIgnoreCase))
            return actual.Equals(".jpg", StringComparison.OrdinalIgnoreCase)
                || actual.Equals(".jpeg", StringComparison.OrdinalIgnoreCase);
        if (extension.Equals(".heic", StringComparison.OrdinalIgnoreCase))
            return actual.Equals(".heic", StringComparison.OrdinalIgnoreCase)
                || actual.Equals(".heif", StringComparison.OrdinalIgnoreCase);
        return actual.Equals(extension, StringComparison.OrdinalIgnoreCase);
    }

    public static void Convert(string sourcePath, string destPath)
    {
        string ext = Path.GetExtension(sourcePath);
        if (ext.Equals(".heic", StringComparison.OrdinalIgnoreCase)
            || ext.Equals(".heif", StringComparison.OrdinalIgnoreCase))
        {
            // Returns early, so the destination-extension branches below never apply to HEIC
            // sources.
            HeicBitmap.ConvertFile(sourcePath, destPath);
            return;
        }
        // Disposing releases the source file, which Image.FromFile keeps open while the image
        // lives.
        using var image = System.Drawing.Image.FromFile(sourcePath);
        string destExt = Path.GetExtension(destPath);
        if (destExt.Equals(".png", StringComparison.OrdinalIgnoreCase))
            image.Save(destPath, System.Drawing.Imaging.ImageFormat.Png);
        else if (destExt.Equals(".gif", StringComparison.OrdinalIgnoreCase))
            image.Save(destPath, System.Drawing.Imaging.ImageFormat.Gif);
        else
        {
            // Any other destination extension, including none, is written as JPEG at quality 92.
            var encoder = System.Drawing.Imaging.ImageCodecInfo.GetImageEncoders()
                .First(e => e.FormatID == System.Drawing.Imaging.ImageFormat.Jpeg.Guid);
            using var parameters = new System.Drawing.Imaging.EncoderParameters(1);
            parameters.Param[0] = new System.Drawing.Imaging.EncoderParameter(
                System.Drawing.Imaging.Encoder.Quality, 92L);
            image.Save(destPath, encoder, parameters);
        }
    }
}
