/*
 * Hosts the licence dialog over a LicenseViewModel. It starts the view model's live countdown once
 * loaded and stops it on every way out. It re-centres itself on its owner or the work area
 * whenever the view model switches between status and request views. It also provides a
 * please-wait overlay whose cancel flag callers read back, a bring-to-front helper, and mail links
 * opened through the shell. Its close button sets a dialog result that depends on whether an
 * expired licence may be dismissed.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using WpfApplication = System.Windows.Application;

namespace DALRIRIO.Licensing;

public partial class LicenseWindow : Window
{
    private readonly LicenseViewModel _viewModel;
    private bool _recenterPending;

    public LicenseWindow(LicenseViewModel viewModel)
    {
        _viewModel = viewModel;
        InitializeComponent();
        DataContext = viewModel;
        // Caps the window a little inside the work area but never below 640x400; on a 1920x1040
        // work area the limits come to 1896x1016.
        var work = SystemParameters.WorkArea;
        MaxWidth = Math.Max(640, work.Width - 24);
        MaxHeight = Math.Max(400, work.Height - 24);
        Loaded += (_, _) =>
        {
            _viewModel.StartLiveCountdown();
            RecenterOnOwner();
        };
        Closed += (_, _) => _viewModel.StopLiveCountdown();
        _viewModel.PropertyChanged += (_, args) =>
        {
            // A view switch changes the content size. The deferred call at Loaded priority runs
            // after layout, and the pending flag also catches the SizeChanged that may follow.
            if (args.PropertyName is nameof(LicenseViewModel.IsStatusView) or nameof(LicenseViewModel.IsRequestView))
            {
                _recenterPending = true;
                Dispatcher.BeginInvoke(new Action(RecenterOnOwner), DispatcherPriority.Loaded);
            }
        };
    }

    private void OnLicensingFaqClick(object sender, RoutedEventArgs e)
    {
        LicensingFaqWindow.Show(this);
    }

    private void OnDalririoIconClick(object sender, MouseButtonEventArgs e)
    {
        if ((Keyboard.Modifiers & ModifierKeys.Control) != ModifierKeys.Control)
            return;

        _viewModel.ToggleHiddenMenu();
        e.Handled = true;
    }

    private void OnWindowSizeChanged(object sender, SizeChangedEventArgs e)
    {
        // A previous height below 1 means this is the first real sizing, so the window centres
        // once it has content.
        if (_recenterPending || e.PreviousSize.Height < 1.0)
        {
            RecenterOnOwner();
            _recenterPending = false;
        }
    }

    /// <summary>
    /// Centres over the owner when the owner is visible and at least as large as this window,
    /// otherwise over the work area, then clamps into the work area. Example: an 800x600 window, a
    /// hidden owner and a 1920x1040 work area at 0,0 give Left 560 and Top 220. An owner at Left
    /// 1500 that is 1000 wide gives 1600, which is clamped to 1120.
    /// </summary>
    private void RecenterOnOwner()
    {
        UpdateLayout();
        var work = SystemParameters.WorkArea;
        var w = ActualWidth > 1 ? ActualWidth : Width;
        var h = ActualHeight > 1 ? ActualHeight : Height;

        double left;
        double top;
        var owner = Owner;
        if (owner is not null &&
            owner.IsVisible &&
            owner.ActualWidth >= w &&
            owner.ActualHeight >= h)
        {
            left = owner.Left + (owner.ActualWidth - w) / 2;
            top = owner.Top + (owner.ActualHeight - h) / 2;
        }
        else
        {
            left = work.Left + (work.Width - w) / 2;
            top = work.Top + (work.Height - h) / 2;
        }

        // When the window is larger than the work area, the maximum equals the minimum, which pins
        // the window to the work area's top-left edge.
        var maxLeft = work.Left + Math.Max(0, work.Width - w);
        var maxTop = work.Top + Math.Max(0, work.Height - h);
        Left = Math.Clamp(left, work.Left, maxLeft);
        Top = Math.Clamp(top, work.Top, maxTop);
    }

    public bool WaitCancelRequested { get; private set; }

    public void ShowPleaseWait(string message)
    {
        WaitCancelRequested = false;
        WaitMessage.Text = message;
        WaitScrim.Visibility = Visibility.Visible;
    }

    public void HidePleaseWait()
    {
        WaitScrim.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Cancel only hides the overlay and records the request; nothing already running is stopped
    /// here, so callers must check the flag.
    /// </summary>
    private void OnWaitCancelClick(object sender, RoutedEventArgs e)
    {
        WaitCancelRequested = true;
        HidePleaseWait();
    }

    public void BringToFront()
    {
        if (WindowState == WindowState.Minimized)
            WindowState = WindowState.Normal;
        Show();
        Activate();
        // Turning Topmost on and off lifts the window above others without leaving it pinned on
        // top.
        Topmost = true;
        Topmost = false;
        Focus();
    }

    private void OnHeaderDrag(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton == MouseButton.Left)
            DragMove();
    }

    private void OnSupportEmailClick(object sender, RoutedEventArgs e)
    {
        _viewModel.EnsureSupportMailto();
        if (!string.IsNullOrWhiteSpace(_viewModel.SupportMailtoUri))
            OpenUri(_viewModel.SupportMailtoUri);
    }

    private void OnMailtoClick(object sender, RoutedEventArgs e)
    {
        if (!string.IsNullOrWhiteSpace(_viewModel.MailtoUri))
            OpenUri(_viewModel.MailtoUri);
    }

    private static void OpenUri(string uri)
    {
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = uri,
                UseShellExecute = true,
            });
        }
        catch
        {
            // default mail handler unavailable
        }
    }

    private void OnCloseClick(object sender, RoutedEventArgs e)
    {
        _viewModel.ClearActionNotice();
        _viewModel.RefreshFromService();
        // Refreshing first means this check uses the current licence state. An expired licence
        // that may not be dismissed closes with false and everything else closes with true.
        // Setting DialogResult throws InvalidOperationException when the window was not opened
        // with ShowDialog, and a plain Close handles that case.
        if (_viewModel.IsExpiredBlocking && !_viewModel.CanDismissWithoutValidLicense)
        {
            _viewModel.StopLiveCountdown();
            try
            {
                DialogResult = false;
            }
            catch (InvalidOperationException)
            {
                Close();
            }
            return;
        }

        _viewModel.StopLiveCountdown();
        try
        {
            DialogResult = true;
        }
        catch (InvalidOperationException)
        {
            Close();
        }
    }
}
