// SHIM of the few WPF types that the linked app services pass around, for a net10.0 test run where
// WPF doesn't exist. Pixels are kept as they are handed in; JPEG encoding hands on to
// StbImageWriteSharp. Anything WPF would decode itself (BitmapImage, BitmapDecoder) is not here to run.
using StbImageWriteSharp;

namespace System.Windows
{
    /// <summary>
    /// Only the coordinates that StreamGeometryContext stores and the tests read back.
    /// </summary>
    public readonly record struct Point(double X, double Y);
}

namespace System.Windows.Media
{
    public abstract class Freezable
    {
        public bool IsFrozen { get; private set; }
        /// <summary>
        /// Only sets the flag; nothing in the shim blocks later changes to a frozen object.
        /// </summary>
        public void Freeze() => IsFrozen = true;
    }

    public abstract class ImageSource : Freezable
    {
    }

    /// <summary>
    /// Holds only the bit count; Rgb24 is 24 bits, the three bytes per pixel that the encoders
    /// below expect.
    /// </summary>
    public readonly record struct PixelFormat(int BitsPerPixel);

    public static class PixelFormats
    {
        public static PixelFormat Rgb24 { get; } = new(24);
    }

    public abstract class Transform : Freezable
    {
    }

    public sealed class RotateTransform(double angle) : Transform
    {
        /// <summary>
        /// TransformedBitmap reads this angle and swaps width and height only for exactly 90 or
        /// 270.
        /// </summary>
        public double Angle { get; } = angle;
    }

    public enum FillRule { EvenOdd, Nonzero }

    /// <summary>Keeps its figures as point lists.</summary>
    public sealed class StreamGeometry : Freezable
    {
        /// <summary>
        /// Stored but never read, so fill rules have no effect here.
        /// </summary>
        public FillRule FillRule { get; set; }
        public List<List<Point>> Figures { get; } = [];
        /// <summary>
        /// The context writes straight into this geometry's Figures, so disposing it is not needed
        /// to see the points.
        /// </summary>
        public StreamGeometryContext Open() => new(this);
    }

    public sealed class StreamGeometryContext(StreamGeometry geometry) : IDisposable
    {
        /// <summary>
        /// Each figure starts as a new list holding its start point; isFilled and isClosed are
        /// dropped, so a closed figure is not marked as closed.
        /// </summary>
        public void BeginFigure(Point startPoint, bool isFilled, bool isClosed) => geometry.Figures.Add([startPoint]);
        /// <summary>
        /// Appends to the most recent figure, so BeginFigure must come first or the index on an
        /// empty list throws.
        /// </summary>
        public void LineTo(Point point, bool isStroked, bool isSmoothJoin) => geometry.Figures[^1].Add(point);
        public void Dispose() { }
    }
}

namespace System.Windows.Media.Imaging
{
    public sealed class BitmapPalette
    {
    }

    public enum BitmapCacheOption { Default, OnDemand, OnLoad, None }

    [Flags]
    public enum BitmapCreateOptions { None = 0, PreservePixelFormat = 1, DelayCreation = 2, IgnoreColorProfile = 4, IgnoreImageCache = 8 }

    public class BitmapSource : ImageSource
    {
        public int PixelWidth { get; protected init; }
        public int PixelHeight { get; protected init; }
        public byte[] Pixels { get; protected init; } = [];

        /// <summary>
        /// Copies the pixel array and ignores dpi, format, palette and stride, so the array must be
        /// a byte[] of tightly packed RGB rows, or the cast throws InvalidCastException.
        /// </summary>
        public static BitmapSource Create(int pixelWidth, int pixelHeight, double dpiX, double dpiY,
            PixelFormat pixelFormat, BitmapPalette? palette, Array pixels, int stride)
            => new() { PixelWidth = pixelWidth, PixelHeight = pixelHeight, Pixels = (byte[])pixels.Clone() };
    }

    public sealed class TransformedBitmap : BitmapSource
    {
        /// <summary>
        /// Only the size follows the rotation: 90 or 270 swaps width and height, and Pixels keeps
        /// its empty default.
        /// </summary>
        public TransformedBitmap(BitmapSource source, Transform transform)
        {
            bool turned = transform is RotateTransform { Angle: 90 or 270 };
            PixelWidth = turned ? source.PixelHeight : source.PixelWidth;
            PixelHeight = turned ? source.PixelWidth : source.PixelHeight;
        }
    }

    public sealed class BitmapImage : BitmapSource
    {
        public BitmapCacheOption CacheOption { get; set; }
        public BitmapCreateOptions CreateOptions { get; set; }
        public int DecodePixelWidth { get; set; }
        public Stream? StreamSource { get; set; }
        public void BeginInit() { }
        /// <summary>
        /// Any path that loads an image through BitmapImage fails with NotSupportedException in
        /// this run.
        /// </summary>
        public void EndInit() => throw new NotSupportedException("Only WPF decodes JPEG and PNG.");
    }

    public sealed class BitmapMetadata
    {
        /// <summary>
        /// Returns null for every query, so Exif lookups through WPF metadata find nothing.
        /// </summary>
        public object? GetQuery(string query) => null;
    }

    public sealed class BitmapFrame : BitmapSource
    {
        public BitmapMetadata? Metadata => null;

        /// <summary>
        /// Shares the source's pixel array rather than copying it.
        /// </summary>
        public static BitmapFrame Create(BitmapSource source)
            => new() { PixelWidth = source.PixelWidth, PixelHeight = source.PixelHeight, Pixels = source.Pixels };
    }

    public sealed class BitmapDecoder
    {
        public List<BitmapFrame> Frames { get; } = [];

        public static BitmapDecoder Create(Stream stream, BitmapCreateOptions createOptions, BitmapCacheOption cacheOption)
            => throw new NotSupportedException("Only WPF decodes JPEG and PNG.");
    }

    public abstract class BitmapEncoder
    {
        public List<BitmapFrame> Frames { get; } = [];
        public abstract void Save(Stream stream);
    }

    public sealed class JpegBitmapEncoder : BitmapEncoder
    {
        /// <summary>
        /// The default of 75 is passed to StbImageWriteSharp as the JPEG quality.
        /// </summary>
        public int QualityLevel { get; set; } = 75;

        /// <summary>
        /// Only the first frame is written, so Save throws if no frame was added, and the pixels
        /// are read as three bytes per pixel.
        /// </summary>
        public override void Save(Stream stream)
            => new ImageWriter().WriteJpg(Frames[0].Pixels, Frames[0].PixelWidth, Frames[0].PixelHeight,
                ColorComponents.RedGreenBlue, stream, QualityLevel);
    }

    public sealed class PngBitmapEncoder : BitmapEncoder
    {
        public override void Save(Stream stream)
            => new ImageWriter().WritePng(Frames[0].Pixels, Frames[0].PixelWidth, Frames[0].PixelHeight,
                ColorComponents.RedGreenBlue, stream);
    }

    public sealed class GifBitmapEncoder : BitmapEncoder
    {
        /// <summary>
        /// Converting to GIF cannot run under this shim.
        /// </summary>
        public override void Save(Stream stream) => throw new NotSupportedException("Only WPF writes GIF.");
    }
}
