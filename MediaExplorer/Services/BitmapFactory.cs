/*
 * Turns image bytes into frozen WPF image sources, reads pixel dimensions and EXIF orientation,
 * and formats size labels for display. HEIC bytes are handed to HeicBitmap; other formats go
 * through WPF's BitmapImage and BitmapDecoder. ReadOrientation feeds both FromBytes, which rotates
 * the decoded bitmap through WithOrientation, and PixelSize, which swaps width and height for
 * quarter turns.
 */
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace MediaExplorer.Services;

/// <summary>
/// Single place that knows how to turn library bytes into a WPF preview (HEIC through libheif,
/// everything else through <see cref="BitmapImage"/>) and how to apply EXIF orientation.
/// </summary>
internal static class BitmapFactory
{
    /// <summary>Decode <paramref name="bytes"/> for the detail pane, capped to a fit-to-window decode width.</summary>
    public static ImageSource FromBytes(byte[] bytes, int decodePixelWidth, bool applyOrientation)
    {
        // HEIC bytes bypass BitmapImage and the orientation step in this method.
        if (HeicBitmap.IsHeic(bytes))
            return HeicBitmap.Decode(bytes, decodePixelWidth, false);

        // 1 is the EXIF value for upright, which WithOrientation returns unchanged.
        ushort orientation = applyOrientation ? ReadOrientation(bytes) : (ushort)1;
        BitmapImage bitmap = new();
        using (var stream = new MemoryStream(bytes, writable: false))
        {
            bitmap.BeginInit();
            // Cache during init so the stream can be released once the image is decoded.
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
            // A width of 0 or less decodes at full size. When only the width is set, WPF keeps the
            // aspect ratio.
            if (decodePixelWidth > 0)
                bitmap.DecodePixelWidth = decodePixelWidth;
            bitmap.StreamSource = stream;
            bitmap.EndInit();
        }
        // Freezing makes the bitmap read-only, so it can be handed to the UI thread from a worker
        // thread.
        bitmap.Freeze();
        return WithOrientation(bitmap, orientation);
    }

    public static ImageSource WithOrientation(BitmapSource image, ushort orientation)
    {
        if (orientation <= 1)
            return image;

        // Only EXIF 3, 6 and 8 are pure rotations. The mirrored values 2, 4, 5 and 7 fall through
        // to null, and the image is returned unrotated.
        RotateTransform rotation = orientation switch
        {
            3 => new RotateTransform(180),
            6 => new RotateTransform(90),
            8 => new RotateTransform(270),
            _ => null,
        };
        if (rotation == null)
            return image;
        TransformedBitmap rotated = new(image, rotation);
        rotated.Freeze();
        return rotated;
    }

    public static string PreviewFailure(string fileName)
    {
        string ext = Path.GetExtension(fileName);
        // HEIC and HEIF files get a more specific message, and the extension check ignores case.
        if (ext.Equals(".heic", StringComparison.OrdinalIgnoreCase) || ext.Equals(".heif", StringComparison.OrdinalIgnoreCase))
            return "This HEIC photo couldn't be decoded. You can still delete it from the phone.";
        return "This photo couldn't be previewed. You can still delete it from the phone.";
    }

    /// <summary>
    /// Pixel size of an image, taken from the header without decoding the picture.
    /// </summary>
    public static (int Width, int Height) PixelSize(byte[] bytes)
    {
        if (HeicBitmap.IsHeic(bytes))
            return HeicBitmap.Size(bytes);

        // CreateOptions keeps this to the header. Without it the decoder goes on to
        // decompress the whole picture.
        using MemoryStream stream = new(bytes, writable: false);
        var decoder = BitmapDecoder.Create(stream, BitmapCreateOptions.DelayCreation, BitmapCacheOption.None);
        if (decoder.Frames.Count == 0)
            return (0, 0);
        int width = decoder.Frames[0].PixelWidth;
        int height = decoder.Frames[0].PixelHeight;
        ushort orientation = ReadOrientation(bytes);
        // Orientations 6 and 8 turn the picture a quarter turn, so a 4032 x 3024 frame is reported
        // as 3024 x 4032.
        if (orientation == 6 || orientation == 8)
            (width, height) = (height, width);
        return (width, height);
    }

    public static string MegapixelLabel(int width, int height)
    {
        if (width <= 0 || height <= 0)
            return "";
        // 4000 x 3000 is exactly 12.0 MP, which is within 0.06 of 12, giving "12 MP - 4,000 x
        // 3,000". 4032 x 3024 is 12.19 MP, giving "12.2 MP - 4,032 x 3,024", with the thousands
        // separator following the current culture.
        double megapixels = (double)width * height / 1_000_000;
        double rounded = Math.Round(megapixels, MidpointRounding.AwayFromZero);
        string value = Math.Abs(megapixels - rounded) < 0.06 ? $"{rounded:0}" : $"{megapixels:0.0}";
        return $"{value} MP - {width:N0} x {height:N0}";
    }

    /// <summary>
    /// These are tried in order: the Windows photo property first, then the raw EXIF orientation
    /// tag path.
    /// </summary>
    static readonly string[] OrientationQueries =
    {
        "System.Photo.Orientation",
        "/app1/ifd/{ushort=274}",
    };

    public static ushort ReadOrientation(byte[] bytes)
    {
        // The fast reader's result is used only when it reports a rotation. A result of 0 or 1
        // falls back to the slower WIC metadata queries.
        ushort fast = OrientationReader.Read(bytes);
        if (fast > 1)
            return fast;
        try
        {
            using MemoryStream stream = new(bytes, writable: false);
            var decoder = BitmapDecoder.Create(stream, BitmapCreateOptions.DelayCreation, BitmapCacheOption.None);
            // Formats without frame metadata are reported as upright.
            if (decoder.Frames.Count == 0 || decoder.Frames[0].Metadata is not BitmapMetadata metadata)
                return 1;

            foreach (string query in OrientationQueries)
            {
                try
                {
                    // An error on one query is ignored so the next query can be tried. Other
                    // failures are logged, and upright is returned.
                    object value = metadata.GetQuery(query);
                    if (value != null)
                        return Convert.ToUInt16(value);
                }
                catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or NotSupportedException or IOException) { }
            }
        }
        catch (Exception ex) { AppLog.Write("Orientation metadata was skipped: " + ex.Message); }

        return 1;
    }
}
