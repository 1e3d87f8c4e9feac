using System;
using System.Buffers.Binary;
using System.IO;

namespace MediaExplorer.Services;

/// <summary>
/// A fast fallback for videos with a packaged JPEG. It walks only MP4 atom headers instead of decoding
/// the video.
/// </summary>
internal static class VideoPoster
{
    public static byte[]? Read(string path)
    {
        try
        {
            using FileStream stream = File.OpenRead(path);
            if (stream.Length < 16) return null;
            return Walk(stream, stream.Length, 0);
        }
        catch (Exception error)
        {
            AppLog.Detail("Video poster failed for " + Path.GetFileName(path) + ": " + error.Message);
            return null;
        }
    }

    // The atom walk finds posters inside the movie's metadata, wherever in the file it sits. The byte
    // scan after it covers files whose atoms the walk can't follow but that still hold a JPEG.
    public static byte[]? Find(ReadOnlySpan<byte> bytes)
    {
        if (bytes.Length < 16) return null;
        if (IsJpeg(bytes)) return bytes.ToArray(); // Already what the thumbnail cache expects.
        try
        {
            using var stream = new MemoryStream(bytes.ToArray(), writable: false);
            byte[]? poster = Walk(stream, stream.Length, 0);
            if (poster is not null) return poster;
        }
        catch (Exception error)
        {
            AppLog.Detail("Video poster scan failed: " + error.Message);
        }
        return ScanJpeg(bytes);
    }

    private static byte[]? Walk(Stream stream, long end, int depth)
    {
        if (depth > 10) return null;
        while (stream.Position + 8 <= end)
        {
            long atomStart = stream.Position;
            uint rawSize = ReadU32(stream);
            string type = ReadType(stream);
            long atomEnd;
            if (rawSize == 1)
            {
                if (stream.Position + 8 > end) return null;
                atomEnd = atomStart + unchecked((long)ReadU64(stream));
            }
            else atomEnd = rawSize == 0 ? end : atomStart + rawSize;
            if (atomEnd < stream.Position || atomEnd > end) break;

            if (type == "data")
            {
                // iTunes cover data atom: eight bytes of type and locale, then the JPEG itself.
                byte[]? poster = ReadDataPayload(stream, atomEnd);
                if (poster is not null) return poster;
            }
            else if (type is "jpeg" or "jpg " or "thum" or "covr")
            {
                // QuickTime still-image items and preview streams often store the JPEG directly in the
                // box. `covr` can also hold a nested data atom; the nested walk below handles that.
                if (type != "covr")
                {
                    byte[]? poster = ReadJpegBox(stream, atomEnd);
                    if (poster is not null) return poster;
                }
                byte[]? nested = Walk(stream, atomEnd, depth + 1);
                if (nested is not null) return nested;
            }
            else if (type is "moov" or "udta" or "ilst" or "meta")
            {
                // `meta` is a full box with a four-byte version field before its child atoms.
                if (type == "meta" && stream.Position + 4 <= atomEnd) stream.Position += 4;
                byte[]? poster = Walk(stream, atomEnd, depth + 1);
                if (poster is not null) return poster;
            }

            stream.Position = atomEnd;
        }
        return null;
    }

    private static byte[]? ReadDataPayload(Stream stream, long atomEnd)
    {
        if (atomEnd - stream.Position <= 8) return null;
        stream.Position += 8; // type indicator + locale
        return ReadJpegBox(stream, atomEnd);
    }

    private static byte[]? ReadJpegBox(Stream stream, long atomEnd)
    {
        long remaining = atomEnd - stream.Position;
        if (remaining < 32 || remaining > 2_000_000) return null;
        var bytes = new byte[(int)remaining];
        if (stream.Read(bytes, 0, bytes.Length) != bytes.Length) return null;
        return ScanJpeg(bytes) ?? (IsJpeg(bytes) ? bytes : null);
    }

    private static byte[]? ScanJpeg(ReadOnlySpan<byte> bytes)
    {
        for (int i = 0; i + 4 < bytes.Length; i++)
        {
            if (bytes[i] != 0xff || bytes[i + 1] != 0xd8 || bytes[i + 2] != 0xff) continue;
            byte marker = bytes[i + 3];
            if (marker != 0xdb && marker is not (>= 0xe0 and <= 0xe1) and not 0xee) continue;

            // A poster starts with a real JPEG header and ends within a realistic size; a tiny match is
            // stray bytes, so the scan moves on to the next header.
            int limit = Math.Min(bytes.Length - 1, i + 1_500_000);
            // The end marker is looked for past the APPn segments, which can hold an embedded preview JPEG.
            int start = i + 2;
            while (start + 3 < limit && bytes[start] == 0xff && bytes[start + 1] is >= 0xe0 and <= 0xef)
                start += 2 + (bytes[start + 2] << 8 | bytes[start + 3]);
            for (int j = start; j < limit; j++)
            {
                if (bytes[j] != 0xff || bytes[j + 1] != 0xd9) continue;
                int size = j + 2 - i;
                if (size < 2048) break;
                return bytes.Slice(i, size).ToArray();
            }
        }
        return null;
    }

    private static bool IsJpeg(ReadOnlySpan<byte> bytes)
        => bytes.Length > 3 && bytes[0] == 0xff && bytes[1] == 0xd8 && bytes[2] == 0xff;

    private static uint ReadU32(Stream stream)
    {
        Span<byte> bytes = stackalloc byte[4];
        return stream.Read(bytes) == 4 ? BinaryPrimitives.ReadUInt32BigEndian(bytes) : 0;
    }

    private static ulong ReadU64(Stream stream)
    {
        Span<byte> bytes = stackalloc byte[8];
        return stream.Read(bytes) == 8 ? BinaryPrimitives.ReadUInt64BigEndian(bytes) : 0;
    }

    private static string ReadType(Stream stream)
    {
        Span<byte> bytes = stackalloc byte[4];
        return stream.Read(bytes) == 4 ? System.Text.Encoding.ASCII.GetString(bytes) : "";
    }
}
