using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace MediaExplorer.Services;

/// <summary>
/// HEIC/HEIF photos, decoded by the native libheif library (libheif.so.1 on Linux, heif.dll or
/// libheif.dll beside the app on Windows).
/// </summary>
internal static class HeicBitmap
{
    // The ftyp brands of HEIF stills and sequences.
    private static readonly string[] Brands = ["heic", "heix", "hevc", "hevx", "heim", "heis", "hevm", "hevs", "mif1", "msf1"];

    public static bool IsHeic(byte[]? bytes)
    {
        if (bytes is null || bytes.Length < 12 || bytes[4] != 'f' || bytes[5] != 't' || bytes[6] != 'y' || bytes[7] != 'p')
            return false;
        string brand = System.Text.Encoding.ASCII.GetString(bytes, 8, 4);
        return Brands.Contains(brand);
    }

    /// <summary>The primary image's size as it is shown, read without decoding it.</summary>
    public static (int Width, int Height) Size(byte[] bytes)
        => WithPrimary(bytes, handle => (Native.heif_image_handle_get_width(handle), Native.heif_image_handle_get_height(handle)));

    /// <summary>
    /// Decodes the primary image, scaled down to <paramref name="decodePixelWidth"/> when that is
    /// smaller (0 keeps the full size). The file's own rotation, mirroring and crop are applied unless
    /// <paramref name="ignoreTransformations"/>.
    /// </summary>
    public static BitmapSource Decode(byte[] bytes, int decodePixelWidth, bool ignoreTransformations)
    {
        (byte[] pixels, int width, int height) = DecodeRgb(bytes, decodePixelWidth, ignoreTransformations);
        BitmapSource bitmap = BitmapSource.Create(width, height, 96, 96, PixelFormats.Rgb24, null, pixels, width * 3);
        bitmap.Freeze();
        return bitmap;
    }

    /// <summary>
    /// Writes the HEIC photo at <paramref name="sourcePath"/> to <paramref name="destPath"/>: a JPEG that
    /// keeps the photo's Exif (its GPS among it), or a PNG or GIF when the destination's extension asks
    /// for one.
    /// </summary>
    public static void ConvertFile(string sourcePath, string destPath)
    {
        byte[] heic = File.ReadAllBytes(sourcePath);
        BitmapSource image = Decode(heic, 0, false);
        BitmapEncoder encoder = Path.GetExtension(destPath).ToLowerInvariant() switch
        {
            ".png" => new PngBitmapEncoder(),
            ".gif" => new GifBitmapEncoder(),
            _ => new JpegBitmapEncoder { QualityLevel = 92 },
        };
        encoder.Frames.Add(BitmapFrame.Create(image));
        using var output = new MemoryStream();
        encoder.Save(output);
        byte[] written = output.ToArray(), exif = encoder is JpegBitmapEncoder ? ExifSegment(heic) : [];
        File.WriteAllBytes(destPath, [.. written.AsSpan(0, 2), .. exif, .. written.AsSpan(2)]); // right after the JPEG's start marker
    }

    // The primary image's Exif as a JPEG APP1 segment; empty when it has none or it outgrows one. The
    // block leads with a four-byte offset to its TIFF header. The pixels are written turned upright
    // already, so the copy's orientation says "as shot".
    private static byte[] ExifSegment(byte[] bytes)
        => WithPrimary(bytes, handle =>
        {
            uint[] ids = new uint[1];
            if (Native.heif_image_handle_get_list_of_metadata_block_IDs(handle, "Exif", ids, 1) < 1) return [];
            byte[] block = new byte[(int)Native.heif_image_handle_get_metadata_size(handle, ids[0])];
            Check(Native.heif_image_handle_get_metadata(handle, ids[0], block));
            int start = block.Length > 4 ? 4 + System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(block) : -1;
            int length = block.Length - start + 8; // counts itself and "Exif\0\0"
            if (start < 4 || start >= block.Length || length > 0xFFFF) return [];
            byte[] segment = [0xFF, 0xE1, (byte)(length >> 8), (byte)length, .. "Exif\0\0"u8, .. block.AsSpan(start)];
            if (ExifBlock.Find(segment) is { } exif && exif.ShortAt(exif.FirstIfd, 0x0112) is long at)
                (segment[at], segment[at + 1]) = segment[10] == 'I' ? ((byte)1, (byte)0) : ((byte)0, (byte)1);
            return segment;
        });

    private static (byte[] Pixels, int Width, int Height) DecodeRgb(byte[] bytes, int decodePixelWidth, bool ignoreTransformations)
        => WithPrimary(bytes, handle =>
        {
            IntPtr options = Native.heif_decoding_options_alloc();
            IntPtr image = IntPtr.Zero, scaled = IntPtr.Zero;
            try
            {
                Marshal.WriteByte(options, (int)Marshal.OffsetOf<DecodingOptions>(nameof(DecodingOptions.IgnoreTransformations)), ignoreTransformations ? (byte)1 : (byte)0);
                Marshal.WriteByte(options, (int)Marshal.OffsetOf<DecodingOptions>(nameof(DecodingOptions.ConvertHdrTo8Bit)), 1);
                Check(Native.heif_decode_image(handle, out image, ColorspaceRgb, ChromaInterleavedRgb, options));
                int width = Native.heif_image_get_width(image, ChannelInterleaved);
                int height = Native.heif_image_get_height(image, ChannelInterleaved);
                if (decodePixelWidth > 0 && decodePixelWidth < width)
                {
                    int scaledHeight = Math.Max(1, (int)Math.Round((double)height * decodePixelWidth / width));
                    Check(Native.heif_image_scale_image(image, out scaled, decodePixelWidth, scaledHeight, IntPtr.Zero));
                    (width, height) = (decodePixelWidth, scaledHeight);
                }
                IntPtr plane = Native.heif_image_get_plane_readonly(scaled != IntPtr.Zero ? scaled : image, ChannelInterleaved, out int stride);
                if (plane == IntPtr.Zero) throw new InvalidDataException("libheif returned no pixels.");
                byte[] pixels = new byte[width * 3 * height];
                for (int row = 0; row < height; row++)
                    Marshal.Copy(plane + row * stride, pixels, row * width * 3, width * 3);
                return (pixels, width, height);
            }
            finally
            {
                if (scaled != IntPtr.Zero) Native.heif_image_release(scaled);
                if (image != IntPtr.Zero) Native.heif_image_release(image);
                Native.heif_decoding_options_free(options);
            }
        });

    // Opens the bytes, hands the primary image's handle to the work, and frees it all after.
    private static T WithPrimary<T>(byte[] bytes, Func<IntPtr, T> work)
    {
        GCHandle pinned = GCHandle.Alloc(bytes, GCHandleType.Pinned);
        IntPtr context = Native.heif_context_alloc();
        IntPtr handle = IntPtr.Zero;
        try
        {
            Check(Native.heif_context_read_from_memory_without_copy(context, pinned.AddrOfPinnedObject(), (nuint)bytes.Length, IntPtr.Zero));
            Check(Native.heif_context_get_primary_image_handle(context, out handle));
            return work(handle);
        }
        finally
        {
            if (handle != IntPtr.Zero) Native.heif_image_handle_release(handle);
            Native.heif_context_free(context);
            pinned.Free();
        }
    }

    private static void Check(HeifError error)
    {
        if (error.Code != 0)
            throw new InvalidDataException($"libheif: {Marshal.PtrToStringAnsi(error.Message) ?? "error " + error.Code}");
    }

    private const int ColorspaceRgb = 1;          // heif_colorspace_RGB
    private const int ChromaInterleavedRgb = 10;  // heif_chroma_interleaved_RGB
    private const int ChannelInterleaved = 10;    // heif_channel_interleaved

    [StructLayout(LayoutKind.Sequential)]
    private struct HeifError
    {
        public int Code;
        public int Subcode;
        public IntPtr Message;
    }

    // The head of libheif's struct heif_decoding_options (version 2 and later), for the offsets of
    // the two fields set here.
    [StructLayout(LayoutKind.Sequential)]
    private struct DecodingOptions
    {
        public byte Version;
        public byte IgnoreTransformations;
        public IntPtr StartProgress, OnProgress, EndProgress, ProgressUserData;
        public byte ConvertHdrTo8Bit;
    }

    private static class Native
    {
        private const string Library = "libheif";

        // The library's file name differs by system, and Debian's runtime package ships only libheif.so.1.
        static Native()
        {
            try
            {
                NativeLibrary.SetDllImportResolver(typeof(Native).Assembly, (name, assembly, path) =>
                {
                    if (name != Library) return IntPtr.Zero;
                    foreach (string candidate in new[] { "libheif.so.1", "libheif", "heif", "libheif.1.dylib" })
                        if (NativeLibrary.TryLoad(candidate, assembly, path, out IntPtr loaded)) return loaded;
                    return IntPtr.Zero;
                });
            }
            catch (InvalidOperationException)
            {
                // Another part of the app already resolves this assembly's libraries.
            }
        }

        [DllImport(Library)] public static extern IntPtr heif_context_alloc();
        [DllImport(Library)] public static extern void heif_context_free(IntPtr context);
        [DllImport(Library)] public static extern HeifError heif_context_read_from_memory_without_copy(IntPtr context, IntPtr memory, nuint size, IntPtr options);
        [DllImport(Library)] public static extern HeifError heif_context_get_primary_image_handle(IntPtr context, out IntPtr handle);
        [DllImport(Library)] public static extern void heif_image_handle_release(IntPtr handle);
        [DllImport(Library)] public static extern int heif_image_handle_get_width(IntPtr handle);
        [DllImport(Library)] public static extern int heif_image_handle_get_height(IntPtr handle);
        [DllImport(Library)] public static extern IntPtr heif_decoding_options_alloc();
        [DllImport(Library)] public static extern void heif_decoding_options_free(IntPtr options);
        [DllImport(Library)] public static extern HeifError heif_decode_image(IntPtr handle, out IntPtr image, int colorspace, int chroma, IntPtr options);
        [DllImport(Library)] public static extern HeifError heif_image_scale_image(IntPtr image, out IntPtr scaled, int width, int height, IntPtr options);
        [DllImport(Library)] public static extern int heif_image_get_width(IntPtr image, int channel);
        [DllImport(Library)] public static extern int heif_image_get_height(IntPtr image, int channel);
        [DllImport(Library)] public static extern IntPtr heif_image_get_plane_readonly(IntPtr image, int channel, out int stride);
        [DllImport(Library)] public static extern void heif_image_release(IntPtr image);
        [DllImport(Library)] public static extern int heif_image_handle_get_list_of_metadata_block_IDs(IntPtr handle, string typeFilter, uint[] ids, int count);
        [DllImport(Library)] public static extern nuint heif_image_handle_get_metadata_size(IntPtr handle, uint id);
        [DllImport(Library)] public static extern HeifError heif_image_handle_get_metadata(IntPtr handle, uint id, byte[] data);
    }
}
