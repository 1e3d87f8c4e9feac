/*
 * Open attaches to the first visible LicenseWindow and shows the message there. CancelRequested
 * reads that window's cancel flag, and DismissAsync hides the overlay. With no visible licence
 * window, every call does nothing and CancelRequested stays false.
 */
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using WpfApplication = System.Windows.Application;

namespace DALRIRIO.Licensing;

/// <summary>
/// Non-blocking "please wait" notice drawn on top of the licence window.
/// It is a panel inside the licence window rather than a separate window.
/// </summary>
public sealed class PleaseWaitWindow
{
    private readonly LicenseWindow? _host;
    private bool _dismissed;
    private readonly DateTime _shownUtc = DateTime.UtcNow;

    private PleaseWaitWindow(LicenseWindow? host) => _host = host;

    public bool CancelRequested => _host?.WaitCancelRequested ?? false;

    public static PleaseWaitWindow Open(string message)
    {
        var host = WpfApplication.Current?.Windows
            .OfType<LicenseWindow>()
            .FirstOrDefault(window => window.IsVisible);
        host?.ShowPleaseWait(message);

        return new PleaseWaitWindow(host);
    }

    public async Task DismissAsync()
    {
        if (_dismissed)
            return;

        // Keep the notice visible for a moment when the request resolved
        // faster than the eye can register it.
        var remaining = TimeSpan.FromMilliseconds(700) - (DateTime.UtcNow - _shownUtc);
        // Example: a dismissal 200 ms after opening waits 500 ms more, while one after 700 ms or
        // later does not wait.
        if (remaining > TimeSpan.Zero)
            await Task.Delay(remaining);

        _dismissed = true;
        _host?.HidePleaseWait();
    }
}
