/*
 * Edits one device's sync rule (folder, on/off, frequency, media filter, date range, clear and
 * HEIC options) and hands it to delegates supplied by the caller. The window keeps its own copies
 * of the editable values. ReadMap builds a fresh LibraryMap from those copies plus the checkboxes
 * and date pickers each time the rule is passed out. Toggling sync, changing frequency, Sync now
 * and Close call _apply at once, while media, folder and date changes only repaint and refresh the
 * new-item count. Paint redraws every state-dependent visual from the fields, and a version
 * counter lets only the latest count reach the button.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using System.Windows.Shapes;
using MediaExplorer.Models;
using MediaExplorer.Services;

namespace MediaExplorer;

public partial class SyncWindow : Window
{
    /// <summary>
    /// Receives the rebuilt rule when sync is toggled, the frequency changes, Sync now is pressed
    /// or the window closes.
    /// </summary>
    private readonly Action<LibraryMap> _apply;
    private readonly Action _syncNow;
    private readonly Func<LibraryMap, CancellationToken, Task<int>> _countNew;
    private readonly Func<LibraryMap, CancellationToken, Task<IReadOnlyList<PhotoItem>>> _listNew;
    private readonly Func<string, LibraryMap> _switchFolder;
    /// <summary>
    /// The rule loaded at construction or by UseFolder. ReadMap copies the device id, name, last
    /// sync time and expanded folders from it; the editable values come from the fields below.
    /// </summary>
    private LibraryMap _map;
    private readonly bool _deviceConnected;
    /// <summary>
    /// Shared by the count and listing requests and cancelled only in Close. It is never reset, so
    /// any request started afterwards gets an already-cancelled token.
    /// </summary>
    private readonly CancellationTokenSource _countCancellation = new();

    private string _folder;
    private bool _enabled;
    private SyncFrequency _frequency;
    private MediaTypeFilter _media;
    /// <summary>
    /// Each RefreshCountAsync call increments this counter. A result is shown only if no newer call
    /// has started since, so a slow early count can't overwrite a later one.
    /// </summary>
    private int _countVersion;
    /// <summary>
    /// While false, ValueChanged ignores slider moves, so setting the slider from a loaded rule is
    /// not treated as a user edit.
    /// </summary>
    private bool _sliderReady;

    public SyncWindow(LibraryMap map, bool deviceConnected,
        Action<LibraryMap> apply, Action syncNow,
        Func<LibraryMap, CancellationToken, Task<int>> countNew,
        Func<LibraryMap, CancellationToken, Task<IReadOnlyList<PhotoItem>>> listNew,
        Func<string, LibraryMap> switchFolder)
    {
        _map = map;
        _apply = apply;
        _syncNow = syncNow;
        _countNew = countNew;
        _listNew = listNew;
        _switchFolder = switchFolder;
        _deviceConnected = deviceConnected;

        _folder = map.Folder;
        _enabled = map.SyncEnabled;
        _frequency = map.Frequency;
        _media = map.Media;
        InitializeComponent();

        DeviceText.Text = string.IsNullOrWhiteSpace(map.DeviceName) ? "No device connected" : map.DeviceName;
        FolderPath.SetPath(string.IsNullOrWhiteSpace(_folder) ? "" : _folder);
        FromPicker.SelectedDate = map.RangeFrom;
        ToPicker.SelectedDate = map.RangeTo;
        ClearBox.IsChecked = map.ClearBeforeSync;
        HeicBox.IsChecked = map.ConvertHeicToJpeg;

        // The slider is set before _sliderReady is raised, so the initial value reaches
        // ValueChanged as a no-op instead of an apply.
        SyncNowButton.IsEnabled = deviceConnected;
        SyncSlider.Value = _enabled ? 1 : 0;
        _sliderReady = true;
        Paint();
        // Not awaited; the count fills the button text when it arrives.
        _ = RefreshCountAsync();
    }

    private void TurnOff_Click(object sender, RoutedEventArgs e)
    {
        if (SyncSlider.Value > 0)
        {
            SyncSlider.Value = 0;
        }
    }

    private void TurnOn_Click(object sender, RoutedEventArgs e)
    {
        if (SyncSlider.Value < 1)
        {
            SyncSlider.Value = 1;
        }
    }

    // Releasing near an end commits that end.
    private void SyncSlider_EndClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (SyncSlider.ActualWidth <= 0)
        {
            return;
        }

        var x = e.GetPosition(SyncSlider).X;
        // The snap zone is 42% of the width, but at least 36 px. With width 200, snap is 84: a
        // release at x ≤ 84 sets 0, x ≥ 116 sets 1, and in between the dragged value stays. With
        // width 60, snap is 36, the two zones overlap, and the left test wins.
        var snap = Math.Max(36, SyncSlider.ActualWidth * 0.42);

        if (x <= snap)
        {
            SyncSlider.Value = 0;
        }
        else if (x >= SyncSlider.ActualWidth - snap)
        {
            SyncSlider.Value = 1;
        }
    }

    private void SyncSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (!_sliderReady)
        {
            return;
        }

        // Halfway is the threshold. Only crossing it updates _enabled, repaints and applies, so
        // moving within one half changes nothing.
        var on = SyncSlider.Value >= 0.5;
        if (on == _enabled)
        {
            return;
        }

        _enabled = on;
        Paint();
        _apply(ReadMap());
    }

    private void All_Click(object sender, RoutedEventArgs e) => ChooseMedia(MediaTypeFilter.Both);
    private void Photos_Click(object sender, RoutedEventArgs e) => ChooseMedia(MediaTypeFilter.Image);
    private void Videos_Click(object sender, RoutedEventArgs e) => ChooseMedia(MediaTypeFilter.Video);

    /// <summary>
    /// Media changes are not applied here. They reach _apply only with the next toggle, frequency
    /// change, Sync now or Close.
    /// </summary>
    private void ChooseMedia(MediaTypeFilter media)
    {
        _media = media;
        Paint();
        _ = RefreshCountAsync();
    }

    private void Hourly_Click(object sender, RoutedEventArgs e) => ChooseFrequency(SyncFrequency.Hourly);
    private void Daily_Click(object sender, RoutedEventArgs e) => ChooseFrequency(SyncFrequency.Daily);
    private void Weekly_Click(object sender, RoutedEventArgs e) => ChooseFrequency(SyncFrequency.Weekly);
    private void Manual_Click(object sender, RoutedEventArgs e) => ChooseFrequency(SyncFrequency.Manual);

    private void ChooseFrequency(SyncFrequency frequency)
    {
        _frequency = frequency;
        Paint();

        // Apply immediately so the background worker sees the new cadence without waiting for Close.
        _apply(ReadMap());
    }

    private void SyncNow_Click(object sender, RoutedEventArgs e)
    {
        // When sync is off, moving the slider to 1 fires ValueChanged, which enables and applies.
        // Either branch applies the rule before _syncNow runs.
        if (SyncSlider.Value < 0.5)
        {
            SyncSlider.Value = 1;
        }
        else
        {
            Paint();
            _apply(ReadMap());
        }

        _syncNow();
    }

    private async void SyncNow_RightClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Left button goes to the button's own Click. Right button lists what this rule will download.
        e.Handled = true;

        if (!_deviceConnected)
        {
            MessageBox.Show(this, "Connect the iPhone to see the items scheduled for sync.",
                "Sync now", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // Disabled while the list loads; the finally block restores it to the connection state.
        SyncNowButton.IsEnabled = false;
        try
        {
            var items = await _listNew(ReadMap(), _countCancellation.Token);
            // The window may have closed during the await, and then no dialog is opened.
            if (!IsLoaded)
            {
                return;
            }

            new PendingSyncWindow(items) { Owner = this }.ShowDialog();
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            // A cancellation from Close is swallowed above; other failures are logged and shown.
            AppLog.Write("Couldn't list items scheduled for sync: " + ex.Message);
            MessageBox.Show(this, ex.Message, "Sync now", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            if (IsLoaded)
            {
                SyncNowButton.IsEnabled = _deviceConnected;
            }
        }
    }

    // Right-click opens the folder in the shell instead of the picker, creating it first.
    private void PickFolder_RightClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        e.Handled = true;
        try
        {
            // Creation is skipped for an empty folder, yet FolderReveal.Open is still called with
            // it. If creation throws, the failure is logged and nothing is opened.
            if (!string.IsNullOrWhiteSpace(_folder))
            {
                System.IO.Directory.CreateDirectory(_folder);
            }
        }
        catch (Exception ex)
        {
            AppLog.Write("Couldn't open the folder: " + ex.Message);
            return;
        }

        FolderReveal.Open(_folder);
    }

    private void PickFolder_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFolderDialog
        {
            Title = "Choose the local folder for this device",
            Multiselect = false,
            InitialDirectory = System.IO.Directory.Exists(_folder) ? _folder : ""
        };

        // Cancelling or an empty choice leaves the current rule untouched.
        if (dialog.ShowDialog(this) != true || string.IsNullOrWhiteSpace(dialog.FolderName))
        {
            return;
        }

        UseFolder(dialog.FolderName);
    }

    // A typed path is used like a picked folder.
    private void FolderPath_Committed(object? sender, string path) => UseFolder(path);

    // Switching the folder loads the rule the device already has for that folder, so the window
    // shows it and later edits go to it.
    private void UseFolder(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return;
        }

        // The path is trimmed before lookup. If the returned rule has no folder, the trimmed path
        // is kept as the folder.
        var map = _switchFolder(path.Trim());
        _map = map;
        _folder = string.IsNullOrWhiteSpace(map.Folder) ? path.Trim() : map.Folder;
        _enabled = map.SyncEnabled;
        _frequency = map.Frequency;
        _media = map.Media;

        FolderPath.SetPath(_folder);
        FromPicker.SelectedDate = map.RangeFrom;
        ToPicker.SelectedDate = map.RangeTo;
        ClearBox.IsChecked = map.ClearBeforeSync;
        HeicBox.IsChecked = map.ConvertHeicToJpeg;

        // The guard is lowered so loading the rule's on/off state does not apply it back as an
        // edit.
        _sliderReady = false;
        SyncSlider.Value = _enabled ? 1 : 0;
        _sliderReady = true;

        Paint();
        _ = RefreshCountAsync();
    }

    // Ranges include the end day, so the last seven days start six days back.
    private void ThisWeek_Click(object sender, RoutedEventArgs e)
    {
        var today = DateTime.Today;
        FromPicker.SelectedDate = today.AddDays(-6);
        ToPicker.SelectedDate = today;
        _ = RefreshCountAsync();
    }

    private void ThisMonth_Click(object sender, RoutedEventArgs e)
    {
        var today = DateTime.Today;
        FromPicker.SelectedDate = new DateTime(today.Year, today.Month, 1);
        // The last day comes from DaysInMonth, so a 30-day month ends on the 30th.
        ToPicker.SelectedDate = new DateTime(today.Year, today.Month, DateTime.DaysInMonth(today.Year, today.Month));
        _ = RefreshCountAsync();
    }

    private void ThisYear_Click(object sender, RoutedEventArgs e)
    {
        var today = DateTime.Today;
        FromPicker.SelectedDate = new DateTime(today.Year, 1, 1);
        // Runs to today, not to the end of the year.
        ToPicker.SelectedDate = today;
        _ = RefreshCountAsync();
    }

    private void AllDates_Click(object sender, RoutedEventArgs e)
    {
        // Null on both ends leaves RangeFrom and RangeTo null in ReadMap. Like every date preset,
        // this only recounts; it is applied later.
        FromPicker.SelectedDate = null;
        ToPicker.SelectedDate = null;
        _ = RefreshCountAsync();
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        // Pending counts and listings are cancelled first, so no late result touches the closing
        // window.
        _countCancellation.Cancel();

        // The rule is saved as the window closes.
        _apply(ReadMap());
        DialogResult = true;
    }

    private void History_Click(object sender, RoutedEventArgs e)
    {
        // Shown modally, owned by this window.
        new SyncHistoryWindow(false) { Owner = this }.ShowDialog();
    }

    private async Task RefreshCountAsync()
    {
        // Captures this call's version; any later call makes it stale.
        var version = ++_countVersion;
        // Shows a placeholder while counting; with no device the plain label is shown and no
        // request is made.
        SyncNowButton.Content = _deviceConnected ? "Sync now (...)" : "Sync now";

        if (!_deviceConnected)
        {
            return;
        }

        try
        {
            var count = await _countNew(ReadMap(), _countCancellation.Token);
            // Drops results from a superseded call or one finishing after Close.
            if (version != _countVersion || _countCancellation.IsCancellationRequested)
            {
                return;
            }

            // The version is checked again inside the dispatched delegate, because another refresh
            // may start before the delegate runs.
            await Dispatcher.InvokeAsync(() =>
            {
                if (version == _countVersion)
                {
                    SyncNowButton.Content = $"Sync now ({count:N0} new items)";
                }
            });
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            AppLog.Write("Couldn't count new items: " + ex.Message);
            // The plain label is restored only if no newer refresh owns the button.
            if (version == _countVersion)
            {
                SyncNowButton.Content = "Sync now";
            }
        }
    }

    private LibraryMap ReadMap()
    {
        // The time of day is dropped from both ends. If the From date is later than the To date,
        // the two are swapped before use.
        var from = FromPicker.SelectedDate?.Date;
        var to = ToPicker.SelectedDate?.Date;
        if (from is { } start && to is { } end && start > end)
        {
            // Typed range backwards — swap instead of silently syncing nothing.
            (from, to) = (end, start);
        }

        // Builds a new object on each call. ExpandedFolders is copied into a new list, so the
        // result does not share it with _map, and null becomes empty.
        return new LibraryMap
        {
            DeviceId = _map.DeviceId,
            DeviceName = _map.DeviceName,
            Folder = _folder,
            SyncEnabled = _enabled,
            ClearBeforeSync = ClearBox.IsChecked == true,
            ConvertHeicToJpeg = HeicBox.IsChecked == true,
            Frequency = _frequency,
            Media = _media,
            RangeFrom = from,
            RangeTo = to,
            LastSyncedUtc = _map.LastSyncedUtc,
            ExpandedFolders = _map.ExpandedFolders?.ToList() ?? []
        };
    }

    // Paints every state-dependent part of the window in one place.
    private void Paint()
    {
        // The status dot and text follow the connection alone.
        bool active = _enabled && _deviceConnected;
        // The dot and status text depend on the connection, not on whether sync is enabled.
        StatusDot.Fill = _deviceConnected ? BrushOf(34, 197, 94) : BrushOf(176, 184, 196);
        StatusText.Text = _deviceConnected ? "Status: Connected" : "Status: Not connected";

        // Falls back to a generic name when the device has none.
        string name = (_map.DeviceName ?? "").Trim();
        // Without a device name, the disconnected message uses its own wording rather than the
        // "this iPhone" fallback.
        string named = name.Length == 0 ? "this iPhone" : name;
        SyncingText.Text = !_deviceConnected
            ? (name.Length == 0 ? "Connect an iPhone to sync." : $"Connect {named} to sync.")
            : $"{named} connected.";

        ScheduleText.Text = DescribeSchedule();
        NextSyncText.Text = DescribeNextSync();

        // The card, the On label and the button dot look active only when sync is enabled and a
        // device is connected.
        SyncCard.Background = BrushOf(active ? (243, 251, 246) : (247, 249, 252));
        SyncCard.BorderBrush = BrushOf(active ? (134, 212, 164) : (225, 231, 240));
        OnLabel.Foreground = BrushOf(active ? (22, 163, 74) : (138, 148, 166));

        // ApplyTemplate makes sure the template's named parts exist before FindName, including
        // when Paint runs from the constructor. If the dot isn't found, it is skipped.
        SyncNowButton.ApplyTemplate();
        if (SyncNowButton.Template.FindName("SyncNowDot", SyncNowButton) is Ellipse dot)
        {
            dot.Visibility = active ? Visibility.Visible : Visibility.Hidden;
        }

        PaintTile(AllTile, AllCheck, _media == MediaTypeFilter.Both);
        PaintTile(PhotosTile, PhotosCheck, _media == MediaTypeFilter.Image);
        PaintTile(VideosTile, VideosCheck, _media == MediaTypeFilter.Video);
        // Frequency tiles have no check mark, so null is passed.
        PaintTile(HourlyTile, null, _frequency == SyncFrequency.Hourly);
        PaintTile(DailyTile, null, _frequency == SyncFrequency.Daily);
        PaintTile(WeeklyTile, null, _frequency == SyncFrequency.Weekly);
        PaintTile(ManualTile, null, _frequency == SyncFrequency.Manual);
    }

    /// <summary>
    /// A selected tile gets a blue 2 px border and its check mark. Hidden, unlike Collapsed, keeps
    /// the mark's layout space, so tiles don't shift.
    /// </summary>
    private static void PaintTile(System.Windows.Controls.Button tile, System.Windows.Controls.Border? check, bool selected)
    {
        tile.Background = BrushOf(selected ? (234, 242, 252) : (247, 249, 252));
        tile.BorderBrush = BrushOf(selected ? (27, 111, 234) : (225, 231, 240));
        tile.BorderThickness = new Thickness(selected ? 2 : 1);
        if (check is not null)
        {
            check.Visibility = selected ? Visibility.Visible : Visibility.Hidden;
        }
    }

    /// <summary>
    /// Builds a new brush on each call; the int casts keep only the low 8 bits of each channel.
    /// </summary>
    private static SolidColorBrush BrushOf(int r, int g, int b) => new(Color.FromRgb((byte)r, (byte)g, (byte)b));

    /// <summary>
    /// Lets a single conditional pick a whole colour as a tuple.
    /// </summary>
    private static SolidColorBrush BrushOf((int R, int G, int B) rgb) => BrushOf(rgb.R, rgb.G, rgb.B);

    private string DescribeSchedule()
    {
        // "Active" needs sync enabled and a frequency other than Manual; the connection is not
        // considered.
        var auto = _enabled && _frequency != SyncFrequency.Manual
            ? "Automatic sync is active."
            : "Automatic sync is off.";

        if (_map.LastSyncedUtc is not { } last)
        {
            return "Last synchronized: not yet. " + auto;
        }

        // Sample ages: 30 seconds reads "just now", 90 minutes reads "1 hours ago", and 50 hours
        // reads "2 days ago". A last-sync time in the future gives a negative age, which also
        // reads "just now".
        var age = DateTime.UtcNow - last.ToUniversalTime();
        var text = age.TotalMinutes < 1 ? "just now"
            : age.TotalHours < 1 ? $"{Math.Max(1, (int)age.TotalMinutes)} minutes ago"
            : age.TotalDays < 1 ? $"{(int)age.TotalHours} hours ago"
            : $"{(int)age.TotalDays} days ago";

        return "Last synchronized: " + text + ". " + auto;
    }

    private string DescribeNextSync()
    {
        if (!_enabled || _frequency == SyncFrequency.Manual)
        {
            return "Automatic sync is off";
        }

        // Daily and any other unlisted value fall back to one day.
        var interval = _frequency switch
        {
            SyncFrequency.Hourly => TimeSpan.FromHours(1),
            SyncFrequency.Weekly => TimeSpan.FromDays(7),
            _ => TimeSpan.FromDays(1)
        };

        if (_map.LastSyncedUtc is not { } last)
        {
            return "Next auto-sync when the iPhone stays connected";
        }

        // Example: Hourly with a last sync 20 min 30 s ago leaves 39 min 30 s, shown as "in
        // 39:30".
        var remaining = last.ToUniversalTime().Add(interval) - DateTime.UtcNow;
        if (remaining <= TimeSpan.Zero)
        {
            return "Next auto-sync: due now";
        }

        if (remaining.TotalHours < 1)
        {
            return $"Next auto-sync in {(int)remaining.TotalMinutes}:{remaining.Seconds:00}";
        }

        if (remaining.TotalDays < 1)
        {
            // A remainder of 5.8 hours is truncated to "5 hours".
            return $"Next auto-sync in {Math.Max(1, (int)remaining.TotalHours)} hours";
        }

        // A remainder of 1.5 days is truncated to one day, which uses the singular wording.
        var days = Math.Max(1, (int)remaining.TotalDays);
        return days == 1 ? "Next auto-sync in 1 day" : $"Next auto-sync in {days} days";
    }
}
