using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace MediaExplorer.Services;

/// <summary>
/// The Explorer thumbnail for a video, asked of the shell on its own STA thread. When the shell has
/// none, a poster packaged in the file or a frame decoded by WPF's MediaPlayer on a dedicated
/// dispatcher thread stands in.
/// </summary>
internal static class VideoThumbnail
{
    // Shell image flags: a thumbnail only, and an image bigger than the requested size is fine.
    private const int ThumbnailOnly = 0x8;
    private const int BiggerSizeOk = 0x1;

    private static readonly object FrameGate = new();
    private static Dispatcher? _frames;

    [StructLayout(LayoutKind.Sequential)]
    private struct SIZE
    {
        public int cx, cy;
        public SIZE(int width, int height) { cx = width; cy = height; }
    }

    [ComImport, Guid("bcc18b79-ba16-442f-80c4-8a59c30c463b"),
     InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IShellItemImageFactory
    {
        [PreserveSig]
        int GetImage(SIZE size, int flags, out IntPtr bitmap);
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHCreateItemFromParsingName(
        string path, IntPtr bindContext, ref Guid iid,
        [MarshalAs(UnmanagedType.Interface)] out IShellItemImageFactory factory);

    [DllImport("gdi32.dll")]
    private static extern bool DeleteObject(IntPtr handle);

    public static byte[]? Read(string path, int pixels)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return null;
        int sized = Math.Clamp(pixels, 96, 480);
        byte[]? bytes = null;
        Exception? error = null;
        // Shell COM objects are apartment-bound, so each lookup runs on its own STA thread and gets
        // eight seconds before the fallbacks take over.
        var worker = new Thread(() =>
        {
            try { bytes = ReadOnSta(path, sized); }
            catch (Exception failed) { error = failed; }
        });
        worker.SetApartmentState(ApartmentState.STA);
        worker.IsBackground = true;
        worker.Start();
        if (!worker.Join(TimeSpan.FromSeconds(8)))
            return VideoPoster.Read(path) ?? GrabFrame(path, sized);
        if (error is not null)
            AppLog.Detail("Video thumbnail failed for " + Path.GetFileName(path) + ": " + error.Message);
        return bytes ?? VideoPoster.Read(path) ?? GrabFrame(path, sized);
    }

    private static byte[]? ReadOnSta(string path, int pixels)
    {
        Guid iid = typeof(IShellItemImageFactory).GUID;
        if (SHCreateItemFromParsingName(path, IntPtr.Zero, ref iid, out IShellItemImageFactory factory) != 0
            || factory is null)
            return null;
        try
        {
            const int flags = ThumbnailOnly | BiggerSizeOk;
            if (factory.GetImage(new SIZE(pixels, pixels), flags, out IntPtr hbitmap) != 0
                || hbitmap == IntPtr.Zero)
                return null;
            try
            {
                using var image = Image.FromHbitmap(hbitmap);
                using var stream = new MemoryStream();
                image.Save(stream, ImageFormat.Jpeg);
                return stream.ToArray();
            }
            finally { DeleteObject(hbitmap); }
        }
        finally { Marshal.ReleaseComObject(factory); }
    }

    // The last fallback decodes a frame on the shared frame dispatcher; any failure means no thumbnail.
    private static byte[]? GrabFrame(string path, int pixels)
    {
        try { return FrameDispatcher().Invoke(() => GrabOnDispatcher(path, pixels)); }
        catch (Exception error)
        {
            AppLog.Detail("Video frame failed for " + Path.GetFileName(path) + ": " + error.Message);
            return null;
        }
    }

    private static Dispatcher FrameDispatcher()
    {
        lock (FrameGate)
        {
            if (_frames is not null) return _frames;
            // One dedicated background thread runs the dispatcher for every frame grab.
            Dispatcher? created = null;
            using var ready = new ManualResetEventSlim();
            var thread = new Thread(() =>
            {
                created = Dispatcher.CurrentDispatcher;
                ready.Set();
                Dispatcher.Run();
            })
            {
                IsBackground = true,
                Name = "Video thumbnails"
            };
            // WPF media and rendering need an STA thread.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            ready.Wait();
            return _frames = created ?? throw new InvalidOperationException("The video thumbnail thread did not start.");
        }
    }

    public static void Shutdown()
    {
        Dispatcher? frames;
        lock (FrameGate) { frames = _frames; _frames = null; }
        if (frames is null) return;
        try { frames.InvokeShutdown(); }
        catch (Exception error) { AppLog.Write("Couldn't stop video thumbnails: " + error.Message); }
    }

    // Opens the video muted, waits up to five seconds for it to open, and renders a frame early in.
    // Videos often start dark, so a mostly dark frame is rejected and one further in is tried.
    private static byte[]? GrabOnDispatcher(string path, int pixels)
    {
        var player = new MediaPlayer { IsMuted = true, ScrubbingEnabled = true, Volume = 0 };
        bool opened = false, failed = false;
        player.MediaOpened += (_, _) => opened = true;
        player.MediaFailed += (_, _) => failed = true;
        try
        {
            player.Open(new Uri(path));
            // The video must open before NaturalVideoWidth is valid.
            long deadline = Environment.TickCount64 + 5000;
            while (!opened && !failed && Environment.TickCount64 < deadline) Pump(40);
            if (!opened || failed || player.NaturalVideoWidth <= 0 || player.NaturalVideoHeight <= 0)
                return null;

            player.Pause();
            var length = player.NaturalDuration.HasTimeSpan
                ? player.NaturalDuration.TimeSpan
                : TimeSpan.FromSeconds(1);
            // About 8% in, at most 800 ms; if that frame is still dark, a later one stands in.
            player.Position = TimeSpan.FromMilliseconds(Math.Min(
                800, Math.Max(0, length.TotalMilliseconds * 0.08)));
            Pump(280);
            var image = Render(player, pixels);
            if (image is not null && !MostlyDark(image)) return Encode(image);

            player.Position = TimeSpan.FromMilliseconds(Math.Min(1500, length.TotalMilliseconds * 0.35));
            Pump(280);
            image = Render(player, pixels);
            return image is null || MostlyDark(image) ? null : Encode(image);
        }
        finally { player.Close(); }
    }

    private static void Pump(int milliseconds)
    {
        var frame = new DispatcherFrame();
        var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(milliseconds) };
        timer.Tick += (_, _) => { timer.Stop(); frame.Continue = false; };
        timer.Start();
        Dispatcher.PushFrame(frame);
    }

    private static BitmapSource? Render(MediaPlayer player, int pixels)
    {
        int width = player.NaturalVideoWidth, height = player.NaturalVideoHeight;
        if (width <= 0 || height <= 0) return null;
        double scale = Math.Min((double)pixels / width, (double)pixels / height);
        int destinationWidth = Math.Max(1, (int)Math.Round(width * scale));
        int destinationHeight = Math.Max(1, (int)Math.Round(height * scale));
        var visual = new DrawingVisual();
        using (DrawingContext context = visual.RenderOpen())
            context.DrawVideo(player, new Rect(0, 0, destinationWidth, destinationHeight));
        var bitmap = new RenderTargetBitmap(
            destinationWidth, destinationHeight, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(visual);
        bitmap.Freeze();
        return bitmap;
    }

    // A dark mean says this moment is almost all black, which makes a poor thumbnail. Sampled sparsely,
    // about 3,000 pixels, since only the verdict matters.
    private static bool MostlyDark(BitmapSource bitmap)
    {
        int width = bitmap.PixelWidth, height = bitmap.PixelHeight;
        if (width <= 0 || height <= 0) return true;
        int stride = width * 4;
        var pixels = new byte[stride * height];
        bitmap.CopyPixels(pixels, stride, 0);
        long sum = 0;
        int samples = 0, step = Math.Max(4, pixels.Length / 3000 / 4 * 4);
        for (int i = 0; i + 2 < pixels.Length; i += step, samples++)
            sum += pixels[i] + pixels[i + 1] + pixels[i + 2];
        return samples == 0 || sum / samples < 18;
    }

    private static byte[] Encode(BitmapSource bitmap)
    {
        var encoder = new JpegBitmapEncoder { QualityLevel = 82 };
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using var stream = new MemoryStream();
        encoder.Save(stream);
        return stream.ToArray();
    }
}
