using System;
using System.IO;
using System.Text;

namespace MediaExplorer.Services;

/// <summary>
/// The 90, 180 or 270 degrees a QuickTime video should be turned to stand upright.
/// </summary>
/// <remarks>
/// The reader that plays the file does not apply `tkhd`, so without this a portrait
/// video lies on its side in the preview.
/// </remarks>
internal static class VideoOrientation
{
    /// <summary>
    /// Returns the correction in quarter turns: 0, 1, 2 or 3. Unknown reads as 0.
    /// </summary>
    public static int QuarterTurns(string path)
    {
        try
        {
            using var stream = File.OpenRead(path);
            var found = new Found();
            Walk(stream, stream.Length, 0, ref found);

            // Without a rotation in the matrix, fall back to comparing the coded and display sizes.
            var quarter = found.Turns;
            if (quarter == 0 && found.CodedWidth > 0 && found.CodedHeight > 0
                && found.DisplayWidth > 1 && found.DisplayHeight > 1
                && (found.CodedWidth >= found.CodedHeight) != (found.DisplayWidth >= found.DisplayHeight))
            {
                quarter = 1;
            }

            AppLog.Write(
                $"Video orientation for {Path.GetFileName(path)}: {quarter * 90} degrees " +
                $"(coded {found.CodedWidth}x{found.CodedHeight}, display {found.DisplayWidth:0}x{found.DisplayHeight:0}).");
            return quarter;
        }
        catch (Exception ex)
        {
            AppLog.Write($"Couldn't read the video orientation: {ex.Message}");
            return 0;
        }
    }

    private static void Walk(Stream stream, long end, int depth, ref Found found)
    {
        if (depth > 8)
        {
            return;
        }

        var header = new byte[8];
        while (stream.Position + 8 <= end)
        {
            var boxStart = stream.Position;
            if (stream.Read(header) != 8)
            {
                return;
            }

            var size = (long)ReadU32(header, 0);
            var type = BoxType(header);
            var headerSize = 8L;

            if (size == 1)
            {
                if (stream.Read(header) != 8)
                {
                    return;
                }

                size = ReadU64(header, 0);
                headerSize = 16;
            }
            else if (size == 0)
            {
                size = end - boxStart;
            }

            if (size < headerSize)
            {
                return;
            }

            var contentEnd = boxStart + size;
            if (contentEnd > end)
            {
                return;
            }

            if (type == "tkhd")
            {
                ReadTrack(stream, contentEnd, ref found);
            }
            else if (type == "stsd")
            {
                ReadCodedSize(stream, contentEnd, ref found);
            }
            else if (type is "moov" or "trak" or "mdia" or "minf" or "stbl")
            {
                Walk(stream, contentEnd, depth + 1, ref found);
            }

            stream.Position = contentEnd;
        }
    }

    private static void ReadTrack(Stream stream, long contentEnd, ref Found found)
    {
        if (stream.Position >= contentEnd)
        {
            return;
        }

        var version = stream.ReadByte();
        if (version < 0)
        {
            return;
        }

        // 4 bytes of flags, then creation, modification, track id, reserved and duration.
        var matrixOffset = stream.Position - 1 + (version == 1 ? 52 : 40);
        if (matrixOffset + 44 > contentEnd)
        {
            return;
        }

        stream.Position = matrixOffset;
        var matrix = new byte[44];
        if (stream.Read(matrix, 0, matrix.Length) != matrix.Length)
        {
            return;
        }

        var displayWidth = Fixed(matrix, 36);
        var displayHeight = Fixed(matrix, 40);
        if (displayWidth > 1 && displayHeight > 1 && found.DisplayWidth <= 1)
        {
            found.DisplayWidth = displayWidth;
            found.DisplayHeight = displayHeight;
        }

        if (found.Turns != 0)
        {
            return;
        }

        var a = Fixed(matrix, 0);
        var b = Fixed(matrix, 4);
        var c = Fixed(matrix, 12);
        var d = Fixed(matrix, 16);

        // A pure rotation: the signs of the matrix entries give the quarter turns.
        if (a < -0.5 && d < -0.5)
        {
            found.Turns = 2;
        }
        else if (b > 0.5 && c < -0.5)
        {
            found.Turns = 1;
        }
        else if (b < -0.5 && c > 0.5)
        {
            found.Turns = 3;
        }
    }

    /// <summary>
    /// The coded size from the first sample entry.
    /// </summary>
    private static void ReadCodedSize(Stream stream, long contentEnd, ref Found found)
    {
        if (found.CodedWidth > 0 || stream.Position + 36 > contentEnd)
        {
            return;
        }

        // version, flags and the entry count come first; the entry itself starts at +8.
        stream.Position += 8;
        var entry = new byte[36];
        if (stream.Read(entry) != entry.Length)
        {
            return;
        }

        // size(4) + format(4) + reserved(6) + index(2) + reserved(16), then the coded size.
        var width = (entry[32] << 8) | entry[33];
        var height = (entry[34] << 8) | entry[35];
        if (width > 0 && height > 0)
        {
            found.CodedWidth = width;
            found.CodedHeight = height;
        }
    }

    private static double Fixed(byte[] data, int offset)
    {
        var value = (data[offset] << 24) | (data[offset + 1] << 16) | (data[offset + 2] << 8) | data[offset + 3];
        return value / 65536.0;
    }

    private static uint ReadU32(ReadOnlySpan<byte> data, int offset) =>
        ((uint)data[offset] << 24) | ((uint)data[offset + 1] << 16) | ((uint)data[offset + 2] << 8) | data[offset + 3];

    private static long ReadU64(ReadOnlySpan<byte> data, int offset)
    {
        long value = 0;
        for (var i = 0; i < 8; i++)
        {
            value = (value << 8) | data[offset + i];
        }

        return value;
    }

    private static string BoxType(ReadOnlySpan<byte> header)
    {
        for (var i = 4; i < 8; i++)
        {
            if (header[i] < 32 || header[i] > 126)
            {
                return "";
            }
        }

        return Encoding.ASCII.GetString(header.Slice(4, 4));
    }

    private struct Found
    {
        public int Turns;

        public double DisplayWidth;

        public double DisplayHeight;

        public int CodedWidth;

        public int CodedHeight;
    }
}
