/*
 * A modal progress window for a batch transfer, reused for downloads and conversions, that any
 * thread can update while the work runs elsewhere. The caller announces each item with ReportItem,
 * streams partial byte counts through ReportBytes, closes each item with ItemFinished and ends
 * with ShowResult, which swaps the progress panel for a summary. Every update goes through
 * RunOnWindow to the dispatcher. Byte progress is coalesced so a fast stream of reports queues at
 * most one pending refresh. Cancel and close only raise StopRequested, which the caller polls, and
 * the window stays open until a result arrives.
 */
using MediaExplorer.Helpers;
using MediaExplorer.Services;
using System.IO;
using System.Windows;

namespace MediaExplorer;

public partial class DownloadProgressWindow : Window
{
    /// <summary>
    /// Started at construction, so elapsed time and the time-left estimate include any wait before
    /// the first item.
    /// </summary>
    private readonly System.Diagnostics.Stopwatch _clock = System.Diagnostics.Stopwatch.StartNew();
    private int _index;
    private int _total;
    private long _completedBytes;
    /// <summary>
    /// Zero means the total size is unknown, which switches the byte text to a plain count and the
    /// estimate to an item-based rate.
    /// </summary>
    private ulong _plannedBytes;
    private bool _finished;
    private bool _stopRequested;
    /// <summary>
    /// Starts at DateTime's default, so the first estimate is never held back by the one-second
    /// throttle.
    /// </summary>
    private DateTime _etaPosted;
    private string? _folder;
    private string _action = "Download";
    private long _pendingBytes;
    /// <summary>
    /// Set to 1 while a byte refresh is queued and not yet run; changed with Interlocked because
    /// ReportBytes may come from a worker thread.
    /// </summary>
    private int _bytesPosted;

    public DownloadProgressWindow(int total, ulong plannedBytes, string action = "Download")
    {
        InitializeComponent();
        // The transfer pipeline serves downloads and conversions — each
        // gets its own wording on the title bar, the heading and the
        // finished summary.
        _action = string.IsNullOrWhiteSpace(action) ? "Download" : action;
        ActionTitle.Text = _action == "Convert" ? "Converting" : "Downloading";
        Title = _action;
        // Kept at least 1 so the item-based estimate and the bar cap always have a positive total,
        // while the text and bar maximum show the raw value.
        _total = Math.Max(1, total);
        _plannedBytes = plannedBytes;
        CountText.Text = $"Item 0 of {total:N0}";
        Bar.Maximum = total;
    }

    public bool StopRequested => _stopRequested;

    public void ReportItem(int index, int total, string name) => RunOnWindow(() =>
    {
        _index = index;
        _total = Math.Max(1, total);
        Bar.Maximum = total;
        // The bar shows items finished, so announcing item 3 puts it at 2 and only ItemFinished
        // moves it to 3.
        Bar.Value = Math.Max(0, index - 1);
        FileText.Text = name;
        CountText.Text = $"Item {index:N0} of {total:N0}";
    });

    public void ReportBytes(long itemBytes)
    {
        _pendingBytes = itemBytes;
        // Only the first report since the last refresh posts work; later ones just overwrite
        // _pendingBytes, and that refresh reads the newest value.
        if (Interlocked.Exchange(ref _bytesPosted, 1) == 1)
            return;
        RunOnWindow(ApplyPendingBytes);
    }

    public void ItemFinished(long itemBytes) => RunOnWindow(() =>
    {
        // Finished items add into the running total that later byte reports build on, and negative
        // sizes count as zero.
        _completedBytes += Math.Max(0, itemBytes);
        Bar.Value = _index;
        ByteText.Text = _plannedBytes > 0
            ? $"{TextFormat.FileSize((ulong)_completedBytes)} of {TextFormat.FileSize(_plannedBytes)}"
            : TextFormat.FileSize((ulong)_completedBytes);
        UpdateEta(_completedBytes);
    });

    public void ShowResult(Models.DownloadResult result) => RunOnWindow(() =>
    {
        _finished = true;
        ProgressPanel.Visibility = Visibility.Collapsed;
        ResultPanel.Visibility = Visibility.Visible;
        ResultTitle.Text = result.Canceled ? $"{_action} canceled" : $"{_action} complete";
        ResultGlyph.Text = result.Canceled ? "\uE711" : "\uE73E";
        ResultGlyph.Foreground = result.Canceled
            ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(192, 57, 43))
            : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(31, 157, 85));
        ResultBody.Text = Describe(result);
        // Only offer "show in folder" when something was really saved.
        _folder = result.SavedCount > 0 && !string.IsNullOrWhiteSpace(result.Folder)
                  && Directory.Exists(result.Folder) ? result.Folder : null;
        OpenFolderButton.Visibility = _folder is null ? Visibility.Collapsed : Visibility.Visible;
    });

    private void OpenFolder_Click(object sender, RoutedEventArgs e)
    {
        // Also guards against a click before any result has set the folder.
        if (string.IsNullOrWhiteSpace(_folder)) return;
        try
        {
            // Shell execute hands the folder path to the system so it opens in the file browser;
            // any failure is only logged.
            System.Diagnostics.Process.Start(
                new System.Diagnostics.ProcessStartInfo { FileName = _folder, UseShellExecute = true });
        }
        catch (Exception ex) { AppLog.Write($"Couldn't open the download folder: {ex.Message}"); }
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => RequestStop();

    private void RequestStop()
    {
        // Runs once: repeated clicks or closes, or a stop after the result is shown, change
        // nothing.
        if (_stopRequested || _finished) return;
        _stopRequested = true;
        CancelButton.IsEnabled = false;
        CancelButton.Content = "Finishing this item...";
        TimeLeftText.Text = "Finishing the current item...";
    }

    private void ApplyPendingBytes()
    {
        // The flag is cleared before reading the value, so a report arriving during this refresh
        // queues another one instead of being lost.
        Interlocked.Exchange(ref _bytesPosted, 0);
        long itemBytes = _pendingBytes;
        long transferred = _completedBytes + Math.Max(0, itemBytes);
        ByteText.Text = _plannedBytes > 0
            ? $"{TextFormat.FileSize((ulong)transferred)} of {TextFormat.FileSize(_plannedBytes)}"
            : TextFormat.FileSize((ulong)transferred);
        if (_plannedBytes > 0 && _total > 0)
        {
            // Example: index 3, 50 bytes of this item, 200 planned bytes gives 0.25, so the bar
            // sits at 2.25, capped at _total.
            double itemProgress = Math.Clamp((double)itemBytes / Math.Max(1UL, _plannedBytes), 0, 1);
            Bar.Value = Math.Min(_total, _index - 1 + itemProgress);
        }
        UpdateEta(transferred);
    }

    private void UpdateEta(long transferred)
    {
        if (_stopRequested) { TimeLeftText.Text = "Finishing the current item..."; return; }
        // Updates at most once a second, except when the text is still empty.
        if ((DateTime.UtcNow - _etaPosted).TotalMilliseconds < 1000 && TimeLeftText.Text.Length > 0)
            return;
        _etaPosted = DateTime.UtcNow;
        var elapsed = _clock.Elapsed.TotalSeconds;
        if (elapsed < 1 || transferred <= 0) { TimeLeftText.Text = "Calculating time..."; return; }
        // When the total size is known the estimate follows the byte rate;
        // otherwise it is scaled by the fraction of items finished.
        double remaining;
        if (_plannedBytes > 0)
        {
            // Once the planned size is reached or passed the estimate would be zero or negative,
            // so a fixed message is shown instead.
            if ((ulong)Math.Max(0, transferred) >= _plannedBytes)
            { TimeLeftText.Text = "Finishing..."; return; }
            // Example: 250 of 1000 bytes after 5 seconds is 50 bytes a second, so 750 bytes left
            // gives 15 seconds.
            remaining = ((long)_plannedBytes - transferred) / (transferred / elapsed);
        }
        else if (_index > 0)
        {
            // Example: item 4 of 10 after 20 seconds is 5 seconds an item, so 6 items left gives
            // 30 seconds.
            remaining = Math.Max(0, _total - _index) * (elapsed / _index);
        }
        else { TimeLeftText.Text = "Calculating time..."; return; }
        TimeLeftText.Text = $"About {FormatRemaining(TimeSpan.FromSeconds(remaining))} left";
    }

    /// <summary>Marshals a UI update onto the window's dispatcher thread, so
    /// these are safe to call from any thread.</summary>
    private void RunOnWindow(Action action)
    {
        // On the UI thread the update runs at once; otherwise it is queued at Background priority,
        // behind input and rendering.
        if (Dispatcher.CheckAccess()) action();
        else Dispatcher.BeginInvoke(action, System.Windows.Threading.DispatcherPriority.Background);
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    private void Header_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (e.ButtonState == System.Windows.Input.MouseButtonState.Pressed) DragMove();
    }

    private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
    {
        // Before that, a close becomes a stop request and the window stays open.
        if (_finished) return; // the result summary is showing — closing is fine
        RequestStop();
        e.Cancel = true;
    }

    /// <summary>Plain-English overview of the finished transfer — downloads
    /// and conversions alike.</summary>
    private string Describe(Models.DownloadResult result)
    {
        bool converting = _action == "Convert";
        // The line's byte total treats a negative SavedBytes as zero.
        string saved = result.SavedCount == 1
            ? $"Complete: 1 item"
            : $"Complete: {result.SavedCount:N0} items";
        var lines = new List<string>
        {
            $"{saved} ({TextFormat.FileSize((ulong)Math.Max(0, result.SavedBytes))}).",
            $"Started {FormatClock(result.Started)}",
            $"Completed {FormatClock(result.Completed)}",
            $"Duration {FormatDuration(result.Elapsed)}."
        };
        // The wording depends on the action: conversions remove source files, downloads delete
        // items from the device.
        if (result.DeletedCount > 0)
            lines.Add(converting
                ? result.DeletedCount == 1
                    ? "Removed 1 original source file."
                    : $"Removed {result.DeletedCount:N0} original source files."
                : result.DeletedCount == 1
                    ? "Deleted 1 item from the device after it was saved."
                    : $"Deleted {result.DeletedCount:N0} items from the device after they were saved.");
        if (result.DeleteFailed.Count > 0)
        {
            lines.Add(converting
                ? result.DeleteFailed.Count == 1
                    ? "1 original source file could not be removed."
                    : $"{result.DeleteFailed.Count:N0} original source files could not be removed."
                : result.DeleteFailed.Count == 1
                    ? "1 saved item could not be deleted from the device."
                    : $"{result.DeleteFailed.Count:N0} saved items could not be deleted from the device.");
            // Names of failed deletes are joined on one line with commas, at most eight shown.
            lines.Add(string.Join(", ", result.DeleteFailed.Take(8)));
        }
        if (result.Failed.Count > 0)
        {
            // The past tense is built by appending "ed" to the lower-cased action, giving
            // "downloaded" or "converted".
            lines.Add(result.Failed.Count == 1
                ? "1 item was not " + _action.ToLowerInvariant() + "ed."
                : $"{result.Failed.Count:N0} items were not {_action.ToLowerInvariant()}ed.");
            // Failed names go one per line, at most eight and with no count of the rest.
            lines.Add(string.Join(Environment.NewLine, result.Failed.Take(8)));
        }
        else if (!result.Canceled)
            lines.Add(converting ? "Every selected item was converted." : "Every selected item was saved.");
        // Only the missed list reports how many were left out beyond the eight shown.
        if (result.Missed.Count > 0)
        {
            lines.Add(converting
                ? result.Missed.Count == 1
                    ? "Missed: 1 item. It was not converted."
                    : $"Missed: {result.Missed.Count:N0} items. They were not converted."
                : result.Missed.Count == 1
                    ? "Missed: 1 item. It was left on the device."
                    : $"Missed: {result.Missed.Count:N0} items. They were left on the device.");
            lines.Add(string.Join(Environment.NewLine, result.Missed.Take(8)));
            if (result.Missed.Count > 8) lines.Add($"and {result.Missed.Count - 8:N0} more.");
        }
        else if (result.Canceled)
            lines.Add(converting
                ? "Missed: the rest of the selection was not converted."
                : "Missed: the rest of the selection was left on the device.");
        return string.Join(Environment.NewLine, lines);
    }

    /// <summary>
    /// Times from today show only the clock; other days get the month and day before it.
    /// </summary>
    private static string FormatClock(DateTime time) =>
        time.ToString(time.Date == DateTime.Now.Date ? "h:mm:ss tt" : "MMM d, h:mm:ss tt");

    private static string FormatRemaining(TimeSpan remaining)
    {
        // Under a minute and under an hour each round to whole units, never showing less than 1,
        // so 130 seconds reads "2 min".
        if (remaining.TotalSeconds < 60)
            return $"{Math.Max(1, (int)Math.Round(remaining.TotalSeconds))} sec";
        if (remaining.TotalHours < 1)
            return $"{Math.Max(1, (int)Math.Round(remaining.TotalMinutes))} min";
        // Hours are truncated and minutes dropped when zero, so exactly three hours reads "3 hr".
        int hours = (int)remaining.TotalHours, minutes = remaining.Minutes;
        return minutes == 0 ? $"{hours} hr" : $"{hours} hr {minutes} min";
    }

    /// <summary>
    /// Over an hour reads h:mm:ss, over a minute m:ss such as 75 seconds as "1:15", and shorter
    /// spans as seconds with one decimal.
    /// </summary>
    private static string FormatDuration(TimeSpan elapsed) => elapsed.TotalHours >= 1
        ? $"{(int)elapsed.TotalHours}:{elapsed.Minutes:00}:{elapsed.Seconds:00}"
        : elapsed.TotalMinutes >= 1
            ? $"{(int)elapsed.TotalMinutes}:{elapsed.Seconds:00}"
            : $"{elapsed.TotalSeconds:0.0} seconds";
}
