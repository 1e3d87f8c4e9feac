/*
 * Builds the rows of a photo-details list in two layers: rows taken from the PhotoItem alone, then
 * each property value the phone reports for the file. Read starts from Quick's rows and appends
 * device rows that ReadDevice fetches by reflecting into the MediaDevices library's internal WPD
 * interfaces. Format turns each raw value into text according to its variant type, Humanize turns
 * each name into a label, and Present reworks sizes and orientations. Every row passes through
 * Add, which drops blanks and keeps only the first row for a label, so a quick row wins over a
 * device row with the same label.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using MediaExplorer.Helpers;
using MediaExplorer.Models;

namespace MediaExplorer.Services;

/// <summary>
/// The "Photo details" panel's data: what the browser already knows about a photo,
/// followed by every property value the phone reports for that one file.
/// </summary>
internal static class PhoneProperties
{
    /// <summary>
    /// What we already know, without touching the device.
    /// </summary>
    public static IReadOnlyList<PhotoProperty> Quick(PhotoItem photo)
    {
        var rows = new List<PhotoProperty>();
        Add(rows, "File name", photo.FileName);
        // Type and compression are judged from the extension alone; the file's bytes are never
        // read.
        Add(rows, "File type", DescribeType(photo.FileName));
        Add(rows, "Compression", DescribeCompression(photo.FileName));
        Add(rows, "Location", photo.DevicePath);
        // Shows a readable size followed by the exact count with group separators, for example
        // "(2,345,678 bytes)".
        Add(rows, "Size", $"{TextFormat.FileSize(photo.SizeBytes)}  ({photo.SizeBytes:N0} bytes)");
        // Dates before 1980 are treated as not known and get no row.
        if (photo.CapturedAt.Year >= 1980)
        {
            Add(rows, "Date taken", photo.FullDateLabel);
        }
        // Orientation values outside 1..8, including 0, get no row.
        if (photo.KnownOrientation is >= 1 and <= 8)
        {
            Add(rows, "Orientation", DescribeOrientation(photo.KnownOrientation));
        }
        return rows;
    }

    /// <summary>
    /// The quick rows, followed by every property the phone reports for the file.
    /// If the phone can't be read, the quick rows remain with a note about the rest.
    /// </summary>
    public static IReadOnlyList<PhotoProperty> Read(MediaDevices.MediaFileInfo file, PhotoItem photo)
    {
        // A copy of the quick rows, so device rows can be appended; because Add keeps the first
        // row for a label, a quick row such as "File name" is never replaced by a device value.
        var rows = Quick(photo).ToList();
        try
        {
            // ReadDevice hands back a finished list, so an exception inside it leaves no device
            // rows at all, while one thrown during labelling keeps the rows already added.
            foreach (var (name, value) in ReadDevice(file))
            {
                string label = Humanize(name);
                Add(rows, label, Present(label, value));
            }
        }
        catch (Exception ex)
        {
            AppLog.Write($"Couldn't read all properties for {photo.FileName}: {ex.Message}");
            // The note goes after whatever rows are already present.
            Add(rows, "Other properties", "The phone did not return the rest of the properties.");
        }
        return rows;
    }

    // ── Rows ────────────────────────────────────────────────────────

    private static void Add(List<PhotoProperty> rows, string label, string value)
    {
        // A blank label or value means no row, so any property that Format renders as empty text
        // never appears.
        if (string.IsNullOrWhiteSpace(label) || string.IsNullOrWhiteSpace(value))
        {
            return;
        }
        // A label can only be shown once; prefer the first reading.
        if (rows.Any(row => row.Label.Equals(label, StringComparison.OrdinalIgnoreCase)))
        {
            return;
        }
        // The duplicate check above compares the untrimmed label case-insensitively, while the
        // stored label and value are trimmed; the third PhotoProperty argument is null for every
        // row built here.
        rows.Add(new PhotoProperty(label.Trim(), value.Trim(), null));
    }

    // ── Reading the phone ───────────────────────────────────────────

    /// <summary>
    /// Every name/value pair the phone lists for the file (at most 80), sorted by label.
    /// </summary>
    private static List<(string Name, string Value)> ReadDevice(MediaDevices.MediaFileInfo file)
    {
        // Returns an empty list instead of throwing when the file or device lacks the expected
        // fields or the library lacks its internal types.
        var pairs = new List<(string Name, string Value)>();
        var library = typeof(MediaDevices.MediaDevice).Assembly;

        var item = Field(file, "item");
        var mediaDevice = Field(file, "device");
        string? objectId = item?.GetType().GetProperty("Id")?.GetValue(item) as string;
        // A missing item does not stop the device lookup here; the combined check below covers
        // both cases.
        var deviceProperties = mediaDevice is null ? null : Field(mediaDevice, "deviceProperties");
        if (string.IsNullOrEmpty(objectId) || deviceProperties is null)
        {
            return pairs;
        }

        var valuesType = library.GetType("MediaDevices.Internal.IPortableDeviceValues");
        var getValues = library.GetType("MediaDevices.Internal.IPortableDeviceProperties")?.GetMethod("GetValues");
        if (valuesType is null || getValues is null)
        {
            return pairs;
        }

        // Invoke writes the out parameter back into args, so the property collection is taken from
        // args[2].
        object?[] args = { objectId, null, null };
        getValues.Invoke(deviceProperties, args);
        if (args[2] is null)
        {
            return pairs;
        }
        object values = args[2]!;

        // The entry count comes back through the out parameter in countArgs[0].
        object[] countArgs = { 0u };
        valuesType.GetMethod("GetCount")!.Invoke(values, countArgs);
        uint count = (uint)countArgs[0];

        var getAt = valuesType.GetMethod("GetAt")!;
        var keyType = library.GetType("MediaDevices.Internal.PropertyKey")!;
        var variantType = library.GetType("MediaDevices.Internal.PropVariant")!;
        var nameProperty = keyType.GetProperty("Name");

        // At most 80 entries are read; blank values are dropped afterwards, so fewer pairs can
        // result.
        for (uint index = 0; index < count && index < 80; index++)
        {
            object key = Activator.CreateInstance(keyType)!;
            object variant = Activator.CreateInstance(variantType)!;
            // GetAt fills the key and variant, and the filled ones are read back from getAtArgs.
            object?[] getAtArgs = { index, key, variant };
            getAt.Invoke(values, getAtArgs);
            key = getAtArgs[1]!;
            variant = getAtArgs[2]!;

            string? name = SafeName(nameProperty, key);
            // A key without a readable name is labelled by its pid, for example "Property 12"; if
            // the pid can't be read either, the label ends up as just "Property".
            if (string.IsNullOrWhiteSpace(name))
            {
                var pid = keyType.GetField("pid", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public)?.GetValue(key);
                name = "Property " + pid?.ToString();
            }

            string value = Format(variantType, variant);
            if (!string.IsNullOrWhiteSpace(value))
            {
                pairs.Add((name, value));
            }
        }

        // Sorts by the same humanized labels the user sees, so device rows appear in alphabetical
        // order; when two names humanize to the same label, Add keeps whichever lands first after
        // sorting.
        pairs.Sort((left, right) => string.Compare(Humanize(left.Name), Humanize(right.Name), StringComparison.OrdinalIgnoreCase));
        return pairs;
    }

    private static string? SafeName(PropertyInfo? nameProperty, object key)
    {
        try { return nameProperty?.GetValue(key) as string; }
        catch (Exception) { return null; }
    }

    private static object? Field(object source, string name)
    {
        // Walks the type and every base type, object included, for a non-public instance field of
        // that name, returning null when none is found.
        for (var type = source.GetType(); type is not null; type = type.BaseType)
        {
            var field = type.GetField(name, BindingFlags.NonPublic | BindingFlags.Instance);
            if (field is not null)
            {
                return field.GetValue(source);
            }
        }
        return null;
    }

    // ── Name and value formatting ───────────────────────────────────

    private static string Format(Type variantType, object variant)
    {
        // Each helper reads a named field of the variant and converts it; a missing field or a
        // value that isn't IConvertible gives 0.
        int Int(string field) => variantType.GetField(field)?.GetValue(variant) is IConvertible number ? Convert.ToInt32(number) : 0;
        long Long(string field) => variantType.GetField(field)?.GetValue(variant) is IConvertible number ? Convert.ToInt64(number) : 0;
        double Double(string field) => variantType.GetField(field)?.GetValue(variant) is IConvertible number ? Convert.ToDouble(number) : 0;

        // Keeps only the low 12 bits of vt, so the cases below compare base type numbers; a
        // missing vt field gives 0, which falls to the default and renders nothing.
        int type = variantType.GetField("vt")?.GetValue(variant) is { } vtValue ? Convert.ToInt32(vtValue) & 0x0FFF : 0;
        // Payload pointer for the string and GUID cases; a null pointer renders as empty text.
        IntPtr pointer = variantType.GetField("ptrVal")?.GetValue(variant) is IntPtr ptr ? ptr : IntPtr.Zero;

        try
        {
            switch (type)
            {
                case 8:  // VT_BSTR
                    return pointer != IntPtr.Zero ? Marshal.PtrToStringBSTR(pointer) ?? "" : "";
                case 30: // VT_LPSTR
                    return pointer != IntPtr.Zero ? Marshal.PtrToStringAnsi(pointer) ?? "" : "";
                case 31: // VT_LPWSTR
                    return pointer != IntPtr.Zero ? Marshal.PtrToStringUni(pointer) ?? "" : "";

                case 11: // VT_BOOL
                    // Any non-zero boolVal counts as Yes, which covers VARIANT_TRUE, stored as -1.
                    return Int("boolVal") != 0 ? "Yes" : "No";

                case 2:  // VT_I2
                case 3:  // VT_I4
                case 16: // VT_I1
                case 22: // VT_INT
                    // Integers are shown with group separators, for example 4032 becomes "4,032"
                    // under an English culture.
                    return Int("intVal").ToString("N0");
                case 17: // VT_UI1
                case 18: // VT_UI2
                case 19: // VT_UI4
                case 23: // VT_UINT
                    return Convert.ToUInt32(variantType.GetField("uintVal")?.GetValue(variant) ?? 0).ToString("N0");
                case 20: // VT_I8
                    return Long("longVal").ToString("N0");
                case 21: // VT_UI8
                    return Convert.ToUInt64(variantType.GetField("ulongVal")?.GetValue(variant) ?? 0UL).ToString("N0");
                case 4:  // VT_R4
                    // The float's 32 bits are read through intVal and reinterpreted, not
                    // converted, then shown with at most three decimals.
                    return BitConverter.Int32BitsToSingle(Int("intVal")).ToString("0.###");
                case 5:  // VT_R8
                    // The double is read through the dateVal field; for example 2.5 stays "2.5"
                    // and 1.23456 becomes "1.235".
                    return Double("dateVal").ToString("0.###");

                case 7:  // VT_DATE
                {
                    // An OLE automation date is a double counting days, with the fraction giving
                    // the time of day.
                    var when = DateTime.FromOADate(Double("dateVal"));
                    return when.ToString("MMMM d, yyyy  h:mm tt");
                }
                case 64: // VT_FILETIME
                {
                    // FILETIME is a UTC tick count and is shown in local time; a value out of
                    // range throws, and the catch returns empty text.
                    var when = DateTime.FromFileTimeUtc(Long("ulongVal")).ToLocalTime();
                    return when.ToString("MMMM d, yyyy  h:mm tt");
                }

                case 72: // VT_CLSID — the content type GUID, for example.
                    // The pointer refers to a 16-byte GUID, copied out and shown in the usual
                    // hyphenated form.
                    return pointer == IntPtr.Zero ? "" : Marshal.PtrToStructure<Guid>(pointer).ToString();

                case 10: // VT_ERROR
                case 25: // VT_HRESULT
                    // Shows the code as eight hex digits, for example 5 becomes "0x00000005";
                    // negative codes show their two's-complement bits.
                    return "0x" + Int("errorCode").ToString("X8");

                default:
                    // Vectors and other types are not rendered.
                    return "";
            }
        }
        catch (Exception)
        {
            // Any marshalling or conversion failure renders nothing, and Add then drops the row.
            return "";
        }
    }

    /// <summary>
    /// Example: label "Object Size" with value "2,345,678" loses its commas, parses as 2345678 and,
    /// being over 1,024, becomes the readable size plus "(2,345,678 bytes)"; values of 1,024 or
    /// less stay as given.
    /// </summary>
    private static string Present(string label, string value)
    {
        // WPD hands sizes back as bytes; everyone reads those in KB/MB/GB.
        if (label.Contains("size", StringComparison.OrdinalIgnoreCase) && ulong.TryParse(value.Replace(",", ""), out var bytes) && bytes > 1_024)
        {
            return $"{TextFormat.FileSize(bytes)}  ({bytes:N0} bytes)";
        }

        // A numeric orientation becomes words, for example "6" becomes "Rotated 90° clockwise";
        // values outside 1..8 stay as the number.
        if (label.Contains("orientation", StringComparison.OrdinalIgnoreCase) && ushort.TryParse(value.Replace(",", ""), out var orientation))
        {
            return DescribeOrientation(orientation);
        }

        return value;
    }

    // ── A readable type, compression and orientation from the extension/value ──

    private static string DescribeType(string fileName) => Path.GetExtension(fileName).ToLowerInvariant() switch
    {
        ".heic" or ".heif" => "HEIC image",
        ".jpg" or ".jpeg" or ".jfif" => "JPEG image",
        ".png" => "PNG image",
        ".gif" => "GIF image",
        ".tif" or ".tiff" => "TIFF image",
        ".bmp" => "BMP image",
        ".webp" => "WebP image",
        _ => Path.GetExtension(fileName) is { Length: > 1 } ext ? ext[1..].ToUpperInvariant() + " file" : "File",
    };

    /// <summary>
    /// Names the usual codec for the extension, not the one actually used in the file; unknown
    /// extensions give "Unknown".
    /// </summary>
    private static string DescribeCompression(string fileName) => Path.GetExtension(fileName).ToLowerInvariant() switch
    {
        ".heic" or ".heif" => "HEVC",
        ".jpg" or ".jpeg" or ".jfif" => "JPEG",
        ".png" => "Lossless",
        ".gif" => "LZW",
        ".webp" => "WebP",
        ".tif" or ".tiff" => "TIFF",
        ".bmp" => "None",
        _ => "Unknown",
    };

    /// <summary>The EXIF/WPD orientation, in words.</summary>
    private static string DescribeOrientation(ushort orientation) => orientation switch
    {
        1 => "Normal",
        2 => "Flipped horizontally",
        3 => "Rotated 180°",
        4 => "Flipped vertically",
        5 => "Rotated 90° clockwise, then flipped",
        6 => "Rotated 90° clockwise",
        7 => "Rotated 270° clockwise, then flipped",
        8 => "Rotated 270° clockwise",
        _ => orientation.ToString(),
    };

    /// <summary>
    /// Turns a property name into a label: drops a WPD_ prefix, splits on underscores
    /// and lower-to-upper case changes, and gives each word a capital first letter.
    /// </summary>
    private static string Humanize(string name)
    {
        // Example: "WPD_OBJECT_SIZE" loses its prefix, becomes "OBJECT SIZE", and the all-caps
        // words give "Object Size"; "ContentType" splits at the case change into "Content Type".
        string s = name;
        if (s.StartsWith("WPD_", StringComparison.OrdinalIgnoreCase))
        {
            s = s[4..];
        }
        s = s.Replace('_', ' ').Trim();
        if (s.Length == 0)
        {
            // A name made only of the prefix or underscores falls back to the raw name.
            return name;
        }

        var pieces = new StringBuilder(s.Length + 8);
        for (int i = 0; i < s.Length; i++)
        {
            char ch = s[i];
            // A space goes before an upper-case letter that follows a lower-case one, so a run of
            // capitals such as "ID" is not split.
            if (i > 0 && char.IsUpper(ch) && char.IsLower(s[i - 1]))
            {
                pieces.Append(' ');
            }
            pieces.Append(ch);
        }

        var words = pieces.ToString().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        for (int i = 0; i < words.Length; i++)
        {
            // Single letters go upper case; all-caps words keep only their first capital.
            if (words[i].Length == 1)
            {
                words[i] = words[i].ToUpperInvariant();
            }
            else if (words[i].All(char.IsUpper))
            {
                words[i] = char.ToUpper(words[i][0]) + words[i][1..].ToLowerInvariant();
            }
            else
            {
                // Digits are not upper case, so a word like "274" reaches this branch and comes
                // through unchanged.
                words[i] = char.ToUpper(words[i][0]) + words[i][1..];
            }
        }
        return string.Join(' ', words);
    }

}
