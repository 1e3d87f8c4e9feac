using System.Globalization;
using System.IO;

namespace MediaExplorer.Services;

/// <summary>
/// When a photo was taken, from its file name or from the metadata inside the file.
/// </summary>
internal static class CaptureDate
{
    /// <summary>
    /// Length of a date written the EXIF way, "yyyy:MM:dd HH:mm:ss".
    /// </summary>
    private const int ExifDateLength = 19;

    /// <summary>
    /// A date taken from a name that begins like 2026-09-07.
    /// </summary>
    public static bool TryFromName(string fileName, out DateTime captured)
    {
        captured = default;

        return fileName.Length >= 10
            && DateTime.TryParseExact(
                fileName.AsSpan(0, 10),
                "yyyy-MM-dd",
                CultureInfo.InvariantCulture,
                DateTimeStyles.None,
                out captured)
            && captured.Year >= 1980;
    }

    /// <summary>
    /// When the photo was taken, from the metadata written into the file itself.
    ///
    /// Looks through the first 256 KB of the file for the first date written the way
    /// EXIF writes it—"2026:08:16 17:39:14"—that is a valid date and time from 1980 on.
    /// </summary>
    public static bool TryRead(string path, out DateTime captured)
    {
        captured = default;

        try
        {
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            var count = (int)Math.Min(stream.Length, 256 * 1024);

            if (count < ExifDateLength)
            {
                return false;
            }

            var head = new byte[count];
            var read = stream.Read(head, 0, count);

            return TryFind(head.AsSpan(0, read), out captured);
        }
        catch (Exception exception)
        {
            AppLog.Write("Couldn't read the capture date for " + Path.GetFileName(path) + ": " + exception.Message);
            return false;
        }
    }

    private static bool TryFind(ReadOnlySpan<byte> bytes, out DateTime captured)
    {
        captured = default;

        for (var i = 0; i + ExifDateLength <= bytes.Length; i++)
        {
            if (bytes[i] != '1' && bytes[i] != '2')
            {
                continue;
            }

            var candidate = bytes.Slice(i, ExifDateLength);

            if (!LooksLikeExifDate(candidate))
            {
                continue;
            }

            if (DateTime.TryParseExact(
                    System.Text.Encoding.ASCII.GetString(candidate),
                    "yyyy:MM:dd HH:mm:ss",
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.None,
                    out var parsed)
                && parsed.Year >= 1980)
            {
                captured = parsed;
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Digits and the separators EXIF uses, in the places it uses them.
    /// </summary>
    private static bool LooksLikeExifDate(ReadOnlySpan<byte> value)
    {
        for (var i = 0; i < value.Length; i++)
        {
            var separator = i is 4 or 7 ? (byte)':' : i == 10 ? (byte)' ' : i is 13 or 16 ? (byte)':' : (byte)0;

            if (separator == 0)
            {
                if (value[i] is < (byte)'0' or > (byte)'9')
                {
                    return false;
                }
            }
            else if (value[i] != separator)
            {
                return false;
            }
        }

        return true;
    }
}
