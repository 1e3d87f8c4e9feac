/*
 * Parses a binary property list held in a byte array into plain .NET values: bool, long, string,
 * List<object> and a case-insensitive Dictionary<string, object>. Read validates the 32-byte
 * trailer and builds the offset table. ReadObject then follows object references recursively,
 * using TryCount for inline lengths, ReadRefs for reference lists and ReadBe for every big-endian
 * integer. Malformed or unsupported input yields null instead of an exception, either for the
 * whole result or for a single element.
 */
using System.Text;

namespace MediaExplorer.Services;

static class BinaryPlist
{
    public static object Read(byte[] data)
    {
        try
        {
            // Only the first four magic bytes are checked. Forty bytes is the smallest buffer that
            // holds the 8-byte header plus the 32-byte trailer.
            if (data.Length < 40 || data[0] != 'b' || data[1] != 'p' || data[2] != 'l' || data[3] != 'i')
                return null;

            // In the trailer, byte 6 is the offset-table entry size and byte 7 is the
            // object-reference size. Three 8-byte big-endian fields follow: object count, root
            // index and offset-table start.
            int trailer = data.Length - 32;
            int offsetSize = data[trailer + 6];
            int refSize = data[trailer + 7];
            if (offsetSize is < 1 or > 4 || refSize is < 1 or > 4)
                return null;

            long count = ReadBe(data, trailer + 8, 8);
            long root = ReadBe(data, trailer + 16, 8);
            long offsetStart = ReadBe(data, trailer + 24, 8);
            // The cap of 20000 objects and the requirement that the root lies inside the table
            // bound the work. An offsetStart of 8 or more keeps the table past the header.
            if (count <= 0 || count > 20000 || root < 0 || root >= count || offsetStart < 8)
                return null;
            // The table must end before the trailer. For example, 3 objects with 2-byte offsets
            // starting at 100 occupy bytes 100 to 105.
            if (offsetStart + count * offsetSize > trailer)
                return null;

            int[] offsets = new int[count];
            for (int index = 0; index < count; index++)
                offsets[index] = (int)ReadBe(data, (int)(offsetStart + index * offsetSize), offsetSize);

            return ReadObject(data, offsets[root], offsets, refSize, 0);
        }
        catch (Exception) { return null; }
    }

    /// <summary>
    /// The marker byte's high nibble selects the type, and the low nibble holds a value or a
    /// length. The depth limit of 12 stops reference cycles and deep nesting from recursing without
    /// end.
    /// </summary>
    static object ReadObject(byte[] data, int offset, int[] offsets, int refSize, int depth)
    {
        if (depth > 12 || offset < 0 || offset >= data.Length)
            return null;

        byte first = data[offset];
        int kind = first >> 4;
        int extra = first & 0x0F;
        if (kind == 0)
        {
            // Markers 0x08 and 0x09 are false and true. Other singleton markers map to null.
            return extra switch
            {
                8 => false,
                9 => true,
                _ => null,
            };
        }
        if (kind == 1)
            return ReadBe(data, offset + 1, 1 << extra);

        // Only data, ASCII, UTF-16, array and dictionary objects continue past this point. Reals,
        // dates and other kinds return null.
        if (kind is not (4 or 5 or 6 or 10 or 13))
            return null;

        if (!TryCount(data, offset, out int count, out int cursor))
            return null;
        if (count < 0 || count > 100000)
            return null;
        if (kind == 5)
        {
            if (count > 4000 || cursor + count > data.Length)
                return null;
            return Encoding.ASCII.GetString(data, cursor, count);
        }
        if (kind == 6)
        {
            if (count > 4000 || cursor + count * 2 > data.Length)
                return null;
            // UTF-16 strings are counted in 2-byte units, so the bounds check and the decode both
            // double the count.
            return Encoding.BigEndianUnicode.GetString(data, cursor, count * 2);
        }
        // Data blobs have their count checked but are returned as null.
        if (kind == 4)
            return null;

        if (kind == 10)
        {
            int[] refs = ReadRefs(data, ref cursor, count, refSize);
            if (refs == null)
                return null;
            var array = new List<object>(refs.Length);
            foreach (int child in refs)
            {
                // A reference outside the object table aborts the whole array, but an element that
                // fails to parse is kept as null.
                if (child < 0 || child >= offsets.Length)
                    return null;
                array.Add(ReadObject(data, offsets[child], offsets, refSize, depth + 1));
            }
            return array;
        }

        {
            // A dictionary stores all of its key references first and then all of its value
            // references, each list count entries long.
            int[] keys = ReadRefs(data, ref cursor, count, refSize);
            int[] values = keys == null ? null : ReadRefs(data, ref cursor, count, refSize);
            if (keys == null || values == null)
                return null;
            var dictionary = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            for (int index = 0; index < keys.Length; index++)
            {
                // Entries with bad references or non-string keys are skipped. Because the comparer
                // ignores case, a later key that differs only in case overwrites an earlier one.
                if (keys[index] < 0 || keys[index] >= offsets.Length || values[index] < 0 || values[index] >= offsets.Length)
                    continue;
                if (ReadObject(data, offsets[keys[index]], offsets, refSize, depth + 1) is string key)
                    dictionary[key] = ReadObject(data, offsets[values[index]], offsets, refSize, depth + 1);
            }
            return dictionary;
        }
    }

    /// <summary>
    /// A low nibble below 0x0F is the count itself. 0x0F means an integer marker follows, whose
    /// size sets the count's width: bytes 0x5F 0x10 0x20 give an ASCII string of 32 characters that
    /// starts after the third byte.
    /// </summary>
    static bool TryCount(byte[] data, int offset, out int count, out int cursor)
    {
        count = 0;
        cursor = offset + 1;
        if (cursor > data.Length)
            return false;
        count = data[offset] & 0x0F;
        if (count != 0x0F)
            return true;
        if (cursor >= data.Length)
            return false;
        int countSize = 1 << (data[cursor++] & 0x0F);
        if (countSize is < 1 or > 4 || cursor + countSize > data.Length)
            return false;
        count = (int)ReadBe(data, cursor, countSize);
        cursor += countSize;
        return true;
    }

    static int[] ReadRefs(byte[] data, ref int cursor, int count, int refSize)
    {
        // The product is computed as a long so a large count cannot overflow the bounds check. The
        // cursor is left just past the references for the caller.
        if (count < 0 || cursor < 0 || cursor + (long)count * refSize > data.Length)
            return null;
        var values = new int[count];
        for (int index = 0; index < count; index++)
        {
            values[index] = (int)ReadBe(data, cursor, refSize);
            cursor += refSize;
        }
        return values;
    }

    /// <summary>
    /// Reads count bytes big-endian, so bytes 0x01 0x02 with a count of 2 give 258. An out-of-range
    /// request returns 0 instead of throwing.
    /// </summary>
    static long ReadBe(byte[] data, int offset, int count)
    {
        if (count <= 0 || offset < 0 || offset + count > data.Length)
            return 0;
        long value = 0;
        for (int index = 0; index < count; index++)
            value = (value << 8) | data[offset + index];
        return value;
    }
}
