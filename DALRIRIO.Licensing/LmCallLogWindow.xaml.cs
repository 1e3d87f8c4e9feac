/*
 * Displays the call log through its own LmCallLogViewModel, which is disposed when the window
 * closes. It offers actions on the selected entry: copy its URL, open it in the default browser,
 * or open it in a private browser window. Private opening reads the user's default https handler
 * from the registry and picks a private-mode switch from the executable's file name. It falls back
 * to a fixed list of install paths and then to the default browser. Failures are reported in a
 * warning box.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;

namespace DALRIRIO.Licensing;

public partial class LmCallLogWindow : Window
{
    private readonly LmCallLogViewModel _viewModel;

    public LmCallLogWindow()
    {
        _viewModel = new LmCallLogViewModel();
        InitializeComponent();
        DataContext = _viewModel;
        Closed += (_, _) => _viewModel.Dispose();
    }

    private void OnHeaderDrag(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton == MouseButton.Left)
            DragMove();
    }

    private void OnCloseClick(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// Walks up the visual tree from child and returns the nearest ancestor of type T, or null.
    /// </summary>
    public static T? FindParent<T>(System.Windows.DependencyObject? child) where T : System.Windows.DependencyObject
    {
        while (child is not null and not T)
            child = child is System.Windows.Media.Visual or System.Windows.Media.Media3D.Visual3D
                ? System.Windows.Media.VisualTreeHelper.GetParent(child)
                : LogicalTreeHelper.GetParent(child);
        return child as T;
    }

    /// <summary>
    /// Without this, a right-click would open the menu for whichever row was selected before.
    /// </summary>
    private void OnCallLogRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        var row = FindParent<DataGridRow>(e.OriginalSource as System.Windows.DependencyObject);
        if (row?.Item is not LmCallLogEntry)
            return;

        CallLogGrid.SelectedItem = row.Item;
        row.IsSelected = true;
        row.Focus();
    }

    /// <summary>
    /// Returns null when nothing is selected or the entry's URL is blank, and every menu action
    /// then does nothing.
    /// </summary>
    private string? SelectedUrl()
    {
        var entry = CallLogGrid.SelectedItem as LmCallLogEntry;
        return entry is not null && !string.IsNullOrWhiteSpace(entry.Url)
            ? entry.Url
            : null;
    }

    private void OnCopyUrlClick(object sender, RoutedEventArgs e)
    {
        var url = SelectedUrl();
        if (url is null)
            return;
        try
        {
            Clipboard.SetText(url);
        }
        catch (Exception ex)
        {
            ShowCallLogWarning("Could not copy the URL: " + ex.Message);
        }
    }

    private void OnOpenInBrowserClick(object sender, RoutedEventArgs e)
    {
        var url = SelectedUrl();
        if (url is null)
            return;
        try
        {
            Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
        }
        catch (Exception ex)
        {
            ShowCallLogWarning("Could not open the URL: " + ex.Message);
        }
    }

    private void OnOpenInIncognitoClick(object sender, RoutedEventArgs e)
    {
        var url = SelectedUrl();
        if (url is null)
            return;
        try
        {
            // TryOpenIncognito returns false when no usable executable was found; launch errors
            // still reach the catch below.
            if (!TryOpenIncognito(url))
            {
                // No private-mode browser found: fall back to the default browser.
                Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
            }
        }
        catch (Exception ex)
        {
            ShowCallLogWarning("Could not open the URL in a private window: " + ex.Message);
        }
    }

    private void ShowCallLogWarning(string message)
    {
        MessageBox.Show(this, message, "License Manager call log",
            MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    /// <summary>
    /// Starts the browser directly rather than through the shell, passing the private switch and
    /// the URL as separate arguments so that ArgumentList quotes them.
    /// </summary>
    private static bool TryOpenIncognito(string url)
    {
        var (exe, flag) = ResolvePrivateBrowser();
        if (string.IsNullOrWhiteSpace(exe) || !File.Exists(exe))
            return false;

        Process.Start(new ProcessStartInfo
        {
            FileName = exe,
            UseShellExecute = false,
            ArgumentList = { flag, url },
        });
        return true;
    }

    /// <summary>
    /// The install-path list is used only when no default browser could be read. A default browser
    /// that was read but no longer exists makes TryOpenIncognito return false instead.
    /// </summary>
    private static (string exe, string flag) ResolvePrivateBrowser()
    {
        var exe = ReadDefaultBrowserExe();
        if (string.IsNullOrWhiteSpace(exe))
        {
            foreach (var known in KnownBrowsers())
            {
                if (File.Exists(known.exe))
                    return known;
            }
            return ("", "");
        }

        return (exe, PrivateFlagForExe(exe));
    }

    private static string ReadDefaultBrowserExe()
    {
        try
        {
            using var userChoice = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\Windows\Shell\Associations\UrlAssociations\https\UserChoice");
            // The ProgId names the https handler the user chose, and the default value of its
            // shell\open\command key holds the launch command line.
            if (userChoice?.GetValue("ProgId") is not string progId ||
                string.IsNullOrWhiteSpace(progId))
            {
                return "";
            }

            using var command = Microsoft.Win32.Registry.ClassesRoot.OpenSubKey(
                progId + @"\shell\open\command");
            return ExtractExePath(command?.GetValue(null) as string);
        }
        catch
        {
            // Any registry failure is treated as having no default browser.
            return "";
        }
    }

    /// <summary>
    /// Prefers a quoted path ending in .exe, so paths with spaces stay whole. Otherwise it takes
    /// the first space-free token ending in .exe, and anything else gives an empty string.
    /// </summary>
    private static string ExtractExePath(string? command)
    {
        if (string.IsNullOrWhiteSpace(command))
            return "";
        // e.g. "C:\Program Files\Google\Chrome\chrome.exe" -- "%1"
        var m = Regex.Match(command, "\"([^\"]+\\.exe)\"", RegexOptions.IgnoreCase);
        if (m.Success)
            return m.Groups[1].Value;
        m = Regex.Match(command, @"([^\s]+\.exe)", RegexOptions.IgnoreCase);
        return m.Success ? m.Groups[1].Value : "";
    }

    /// <summary>
    /// Unknown executables get --incognito, which is also the switch the fallback list uses for
    /// chrome.exe and brave.exe.
    /// </summary>
    private static string PrivateFlagForExe(string exe)
    {
        var name = Path.GetFileName(exe).ToLowerInvariant();
        return name switch
        {
            "msedge.exe" => "--inprivate",
            "firefox.exe" => "-private-window",
            "opera.exe" => "--private",
            _ => "--incognito",
        };
    }

    private static IEnumerable<(string exe, string flag)> KnownBrowsers()
    {
        yield return (@"C:\Program Files\Google\Chrome\Application\chrome.exe", "--incognito");
        yield return (@"C:\Program Files (x86)\Google\Chrome\Application\chrome.exe", "--incognito");
        yield return (@"C:\Program Files\Microsoft\Edge\Application\msedge.exe", "--inprivate");
        yield return (@"C:\Program Files (x86)\Microsoft\Edge\Application\msedge.exe", "--inprivate");
        yield return (@"C:\Program Files\Mozilla Firefox\firefox.exe", "-private-window");
        yield return (@"C:\Program Files\BraveSoftware\Brave-Browser\Application\brave.exe", "--incognito");
    }
}
