using System.Text;

namespace MediaExplorer.Services;

/// <summary>
/// The TIFF structure of a photo's EXIF, found after its "Exif\0\0" marker (a JPEG's APP1 segment, an
/// iPhone HEIC's Exif item) or, failing that, by a TIFF header whose first IFD follows it at once (a
/// HEIC Exif item written without the marker). Reads the few tags the app needs; anything out of
/// bounds reads as absent.
/// </summary>
internal sealed class ExifBlock
{
    // "II*" or "MM*" with IFD0 right behind the eight-byte header.
    private static readonly byte[] LittleHeader = [(byte)'I', (byte)'I', 42, 0, 8, 0, 0, 0];
    private static readonly byte[] BigHeader = [(byte)'M', (byte)'M', 0, 42, 0, 0, 0, 8];

    private readonly byte[] _bytes;
    private readonly int _start;
    private readonly bool _little;

    private ExifBlock(byte[] bytes, int start, bool little)
    {
        _bytes = bytes;
        _start = start;
        _little = little;
    }

    public static ExifBlock? Find(byte[]? bytes)
    {
        if (bytes is null) return null;
        ReadOnlySpan<byte> marker = "Exif\0\0"u8;
        int from = 0;
        while (from < bytes.Length)
        {
            int found = bytes.AsSpan(from).IndexOf(marker);
            if (found < 0) break;
            int start = from + found + marker.Length;
            if (start + 8 <= bytes.Length)
            {
                if (bytes[start] == 'I' && bytes[start + 1] == 'I' && bytes[start + 2] == 42 && bytes[start + 3] == 0)
                    return new ExifBlock(bytes, start, little: true);
                if (bytes[start] == 'M' && bytes[start + 1] == 'M' && bytes[start + 2] == 0 && bytes[start + 3] == 42)
                    return new ExifBlock(bytes, start, little: false);
            }
            from = start;
        }
        int little = bytes.AsSpan().IndexOf(LittleHeader), big = bytes.AsSpan().IndexOf(BigHeader);
        if (little < 0 && big < 0) return null;
        return little >= 0 && (big < 0 || little < big) ? new ExifBlock(bytes, little, little: true) : new ExifBlock(bytes, big, little: false);
    }

    /// <summary>Where IFD0 starts, counted from the TIFF header like every EXIF offset.</summary>
    public long FirstIfd => U32(4);

    public ushort? Short(long ifd, ushort tag)
        => Entry(ifd, tag, out ushort type, out _, out long at) && type == 3 ? (ushort)U16(at) : null;

    /// <summary>Where a SHORT tag's value sits in the bytes, so it can be written in place.</summary>
    public long? ShortAt(long ifd, ushort tag)
        => Entry(ifd, tag, out ushort type, out _, out long at) && type == 3 ? _start + at : null;

    /// <summary>An offset to a sub-IFD, such as the GPS IFD (tag 0x8825).</summary>
    public long? Pointer(long ifd, ushort tag)
        => Entry(ifd, tag, out ushort type, out _, out long at) && type is 4 or 13 ? U32(at) : null;

    public string? Text(long ifd, ushort tag)
    {
        if (!Entry(ifd, tag, out ushort type, out uint count, out long at) || type != 2) return null;
        return Encoding.ASCII.GetString(_bytes, (int)(_start + at), (int)count).TrimEnd('\0', ' ');
    }

    public double[]? Rationals(long ifd, ushort tag)
    {
        if (!Entry(ifd, tag, out ushort type, out uint count, out long at) || type != 5) return null;
        var values = new double[count];
        for (int i = 0; i < count; i++)
        {
            long numerator = U32(at + i * 8), denominator = U32(at + i * 8 + 4);
            if (denominator <= 0) return null;
            values[i] = (double)numerator / denominator;
        }
        return values;
    }

    // An entry is twelve bytes: tag, type, count, then the value itself when it fits in four bytes,
    // or else the offset of the value.
    private bool Entry(long ifd, ushort tag, out ushort type, out uint count, out long value)
    {
        type = 0;
        count = 0;
        value = 0;
        long entries = U16(ifd);
        for (long i = 0; i < entries; i++)
        {
            long at = ifd + 2 + i * 12;
            if (U16(at) != tag) continue;
            type = (ushort)U16(at + 2);
            count = (uint)Math.Max(0, U32(at + 4));
            long size = count * (type switch { 3 or 8 => 2, 4 or 9 or 11 or 13 => 4, 5 or 10 or 12 => 8, _ => 1 });
            value = size <= 4 ? at + 8 : U32(at + 8);
            return value >= 0 && _start + value + size <= _bytes.Length;
        }
        return false;
    }

    private long U16(long offset)
    {
        long at = _start + offset;
        if (offset < 0 || at + 2 > _bytes.Length) return -1;
        return _little ? _bytes[at] | _bytes[at + 1] << 8 : _bytes[at] << 8 | _bytes[at + 1];
    }

    private long U32(long offset)
    {
        long at = _start + offset;
        if (offset < 0 || at + 4 > _bytes.Length) return -1;
        return _little
            ? (uint)(_bytes[at] | _bytes[at + 1] << 8 | _bytes[at + 2] << 16 | _bytes[at + 3] << 24)
            : (uint)(_bytes[at] << 24 | _bytes[at + 1] << 16 | _bytes[at + 2] << 8 | _bytes[at + 3]);
    }
}
