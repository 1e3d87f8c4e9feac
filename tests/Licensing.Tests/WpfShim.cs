// SHIM of the WPF types that LicenseViewModel names, for a net10.0 test run where WPF doesn't exist.
// No application runs here: Application.Current is null, and windows, dialogs and the clipboard do
// nothing.
namespace System.Windows
{
    public class Application
    {
        /// <summary>
        /// Current always returns null, so code that checks it sees no running application and
        /// skips anything that needs one.
        /// </summary>
        public static Application? Current => null;
        public Threading.Dispatcher Dispatcher { get; } = new();
        public IEnumerable<Window> Windows { get; } = [];
    }

    public class Window
    {
        public object? DataContext { get; set; }
        public Window? Owner { get; set; }
        public bool IsVisible { get; private set; }
        /// <summary>
        /// Show only sets IsVisible, and Activate returns that flag, so Activate reports true only
        /// for a window that was shown.
        /// </summary>
        public void Show() => IsVisible = true;
        public bool Activate() => IsVisible;
    }

    public static class Clipboard
    {
        /// <summary>
        /// The text is discarded.
        /// </summary>
        public static void SetText(string text) { }
    }
}

namespace System.Windows.Media
{
    public abstract class Brush { public void Freeze() { } }
    public sealed class SolidColorBrush(Color color) : Brush { public Color Color { get; } = color; }
    public readonly record struct Color(byte R, byte G, byte B)
    {
        public static Color FromRgb(byte r, byte g, byte b) => new(r, g, b);
    }
}

namespace System.Windows.Threading
{
    public enum DispatcherPriority { Render }

    public sealed class Dispatcher
    {
        /// <summary>
        /// The action runs at once on the caller's thread, so queued UI work is finished when
        /// BeginInvoke returns. Yield returns a completed task, so awaiting it continues
        /// immediately.
        /// </summary>
        public void BeginInvoke(Action action) => action();
        public static Task Yield(DispatcherPriority priority) => Task.CompletedTask;
    }

    /// <summary>
    /// Start and Stop do nothing and Tick is never raised, so timer-driven updates never fire here.
    /// </summary>
    public sealed class DispatcherTimer
    {
        public TimeSpan Interval { get; set; }
        public event EventHandler? Tick;
        public void Start() { }
        public void Stop() { }
    }
}

namespace Microsoft.Win32
{
    public sealed class SaveFileDialog
    {
        public string Title { get; set; } = "";
        public string FileName { get; set; } = "";
        public string Filter { get; set; } = "";
        public string DefaultExt { get; set; } = "";
        public bool AddExtension { get; set; }
        /// <summary>
        /// Always returns false, the result of a cancelled dialog, so no file is saved.
        /// </summary>
        public bool? ShowDialog(System.Windows.Window? owner = null) => false;
    }
}

namespace DALRIRIO.Licensing
{
    public sealed class LmCallLogWindow : System.Windows.Window { }

    public sealed class LicenseWindow : System.Windows.Window
    {
        public void BringToFront() { }
    }

    public sealed class AppNoticeWindow
    {
        public static void Show(string title, string message, System.Windows.Window? owner) { }
    }

    public sealed class PleaseWaitWindow
    {
        /// <summary>
        /// CancelRequested is always false. Open returns an instance that shows nothing, and
        /// DismissAsync completes immediately.
        /// </summary>
        public bool CancelRequested => false;
        public static PleaseWaitWindow Open(string message) => new();
        public Task DismissAsync() => Task.CompletedTask;
    }
}
