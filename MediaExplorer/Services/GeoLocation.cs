using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using MediaExplorer.Models;

namespace MediaExplorer.Services;

/// <summary>
/// Where a photo or video was taken: the GPS latitude and longitude in a JPEG's or HEIC's EXIF, or
/// the ISO 6709 text ("+47.6062-122.3321+056.000/") a phone's video keeps in its QuickTime metadata.
/// </summary>
public static class GeoLocation
{
    private static readonly Regex Iso6709 = new(@"^([+-]\d{1,2}(?:\.\d+)?)([+-]\d{1,3}(?:\.\d+)?)", RegexOptions.CultureInvariant);

    public static bool TryLocate(byte[] bytes, out double latitude, out double longitude)
    {
        latitude = longitude = 0;
        if (bytes is null || bytes.Length < 16) return false;

        ExifBlock? exif = ExifBlock.Find(bytes);
        if (exif?.Pointer(exif.FirstIfd, 0x8825) is long gps)
        {
            if (Degrees(exif.Rationals(gps, 2)) is not double north || Degrees(exif.Rationals(gps, 4)) is not double east)
                return false;
            latitude = exif.Text(gps, 1) == "S" ? -north : north;
            longitude = exif.Text(gps, 3) == "W" ? -east : east;
            return Plausible(latitude, longitude);
        }
        return TryQuickTime(bytes, out latitude, out longitude);
    }

    /// <summary>Adds a "GPS position" row, linked to the place on a map, when the bytes say where.</summary>
    public static void Apply(List<PhotoProperty> properties, byte[] bytes)
    {
        if (!TryLocate(bytes, out double latitude, out double longitude)) return;
        var invariant = CultureInfo.InvariantCulture;
        string text = string.Format(invariant, "{0:0.000000}° {1}, {2:0.000000}° {3}",
            Math.Abs(latitude), latitude >= 0 ? "N" : "S", Math.Abs(longitude), longitude >= 0 ? "E" : "W");
        string link = string.Format(invariant,
            "https://www.openstreetmap.org/?mlat={0:0.######}&mlon={1:0.######}#map=16/{0:0.######}/{1:0.######}",
            latitude, longitude);
        properties.Add(new PhotoProperty("GPS position", text, link));
    }

    // Degrees, minutes and seconds as three rationals.
    private static double? Degrees(double[]? parts)
        => parts is { Length: >= 3 } ? parts[0] + parts[1] / 60 + parts[2] / 3600 : null;

    // 0,0 is what a camera writes when it had no fix.
    private static bool Plausible(double latitude, double longitude)
        => Math.Abs(latitude) <= 90 && Math.Abs(longitude) <= 180 && (latitude != 0 || longitude != 0);

    // The "©xyz" user-data atom holds the text after a two-byte length and a two-byte language;
    // the com.apple.quicktime.location.ISO6709 key keeps it in a "data" atom after an eight-byte header.
    private static bool TryQuickTime(byte[] bytes, out double latitude, out double longitude)
    {
        latitude = longitude = 0;
        if (Scan(bytes, [0xA9, (byte)'x', (byte)'y', (byte)'z'], 4, out latitude, out longitude)) return true;
        return bytes.AsSpan().IndexOf("location.ISO6709"u8) >= 0
            && Scan(bytes, "data"u8.ToArray(), 8, out latitude, out longitude);
    }

    private static bool Scan(byte[] bytes, byte[] marker, int skip, out double latitude, out double longitude)
    {
        latitude = longitude = 0;
        for (int from = 0; from < bytes.Length;)
        {
            int found = bytes.AsSpan(from).IndexOf(marker);
            if (found < 0) return false;
            int start = from + found + marker.Length + skip;
            from += found + 1;
            if (start >= bytes.Length) return false;
            Match match = Iso6709.Match(Encoding.ASCII.GetString(bytes, start, Math.Min(40, bytes.Length - start)));
            if (match.Success
                && double.TryParse(match.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out latitude)
                && double.TryParse(match.Groups[2].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out longitude)
                && Plausible(latitude, longitude))
                return true;
        }
        return false;
    }
}
