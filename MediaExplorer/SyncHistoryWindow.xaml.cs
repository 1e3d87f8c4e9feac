using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using MediaExplorer.Helpers;
using MediaExplorer.Models;
using MediaExplorer.Services;

namespace MediaExplorer;

/// <summary>
/// The sync history table: date/time, device, how many images and videos were copied, the size
/// in GB, then the two notes. A second tab lists the files of the selected or running session.
/// </summary>
public partial class SyncHistoryWindow : Window
{
    private const int DetailPageSize = 200;

    private readonly List<SyncHistoryEntry> _entries;
    private readonly System.Windows.Threading.DispatcherTimer _live;
    /// <summary>How many lines of the expanded detail pane are actually built so far. The rest load in
    /// pages afterwards, so a long session doesn't wait on building every row.</summary>
    private int _detailShown;
    /// <summary>Increments per build so a page still draining an old detail set stops the moment a
    /// different one is selected.</summary>
    private int _detailToken;
    private readonly System.Collections.ObjectModel.ObservableCollection<LineRow> _detailRows = new();
    private List<SyncLogLine> _detailSource = new();

    /// <summary>Opens on the list; pass <paramref name="openDetail"/> to open the detail tab at once.</summary>
    public SyncHistoryWindow(bool openDetail = false)
    {
        InitializeComponent();

        DetailGrid.ItemsSource = _detailRows;

        _entries = SyncHistoryStore.Load().ToList();

        var rows = _entries.Select(entry => new HistoryRow(entry)).ToList();
        HistoryGrid.ItemsSource = rows;

        bool empty = _entries.Count == 0 && !SyncSessionLog.Running;
        EmptyText.Visibility = empty ? Visibility.Visible : Visibility.Collapsed;
        HistoryTabs.Visibility = empty ? Visibility.Collapsed : Visibility.Visible;

        // Changing the selection in the list resets the detail if it is open, so it always shows the
        // row that was clicked rather than the session that was open a moment earlier.
        HistoryGrid.SelectionChanged += (_, _) =>
        {
            if (HistoryTabs.SelectedIndex == 1)
                BeginDetail();
        };

        if (rows.Count > 0)
            HistoryGrid.SelectedIndex = 0;

        if (openDetail)
            HistoryTabs.SelectedIndex = 1;

        _live = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _live.Tick += (_, _) => AppendLive();
        _live.Start();
        Closed += (_, _) => _live.Stop();
    }

    /// <summary>Switching to the detail tab (index 1) rebuilds the detail for the selected row or the
    /// running session.</summary>
    private void HistoryTabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!ReferenceEquals(e.Source, HistoryTabs) || HistoryTabs.SelectedIndex != 1)
            return;

        BeginDetail();
    }

    /// <summary>Drops the current detail rows and starts a fresh build in pages.</summary>
    private void BeginDetail()
    {
        int token = ++_detailToken;
        _detailSource = CurrentLines();
        _detailShown = 0;
        _detailRows.Clear();
        DetailEmpty.Visibility = _detailSource.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        LoadNextPage(token);
    }

    /// <summary>Appends one page of detail rows, then asks the dispatcher to come back at background
    /// priority for the next one, so the window appears and fills in behind itself.</summary>
    private void LoadNextPage(int token)
    {
        if (token != _detailToken)
            return;

        int take = Math.Min(DetailPageSize, _detailSource.Count - _detailShown);
        for (int i = 0; i < take; i++)
            _detailRows.Add(LineRow.From(_detailSource[_detailShown + i]));
        _detailShown += take;

        if (_detailShown >= _detailSource.Count)
            return;

        Dispatcher.BeginInvoke(new Action(() => LoadNextPage(token)),
            System.Windows.Threading.DispatcherPriority.Background);
    }

    /// <summary>Keeps an open detail pane live: a running session appends newly logged lines as the
    /// buffer grows, so the window shows the sync happening instead of the table frozen at the moment
    /// it was opened. The list itself stays put - only the session being watched updates.
    /// Streams just the unbuilt tail so the UI never rebuilds every row in one message.</summary>
    private void AppendLive()
    {
        if (!SyncSessionLog.Running || HistoryTabs.SelectedIndex != 1)
            return;

        var all = SyncSessionLog.Snapshot();
        if (_detailSource.Count == 0 || all.Count < _detailShown)
        {
            BeginDetail();
            return;
        }

        if (all.Count == _detailSource.Count)
            return;

        _detailSource = all;
        int token = _detailToken;
        Dispatcher.BeginInvoke(new Action(() => LoadNextPage(token)),
            System.Windows.Threading.DispatcherPriority.Background);
    }

    private List<SyncLogLine> CurrentLines()
    {
        if (SyncSessionLog.Running)
            return SyncSessionLog.Snapshot();

        var selected = HistoryGrid.SelectedItem as HistoryRow ??
                       (HistoryGrid.Items.Count > 0 ? HistoryGrid.Items[0] as HistoryRow : null);
        return selected?.Entry.Lines ?? new List<SyncLogLine>();
    }

    private void Export_Click(object sender, RoutedEventArgs e)
    {
        // Excel 97-2003 so the file opens everywhere Excel does without a conversion step.
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = "Export sync history",
            Filter = "Excel workbook (*.xls)|*.xls",
            FileName = "MediaExplorer-sync-history.xls",
        };

        if (dialog.ShowDialog(this) != true || string.IsNullOrWhiteSpace(dialog.FileName))
            return;

        try
        {
            SyncHistoryStore.ExportExcel(_entries, dialog.FileName);
        }
        catch (Exception ex)
        {
            AppLog.Write("Couldn't export sync history: " + ex.Message);
            MessageBox.Show(this, ex.Message, "Export to Excel",
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private sealed class HistoryRow
    {
        public HistoryRow(SyncHistoryEntry entry)
        {
            Entry = entry;
            When = SyncHistoryStore.When(entry);
            Device = string.IsNullOrWhiteSpace(entry.DeviceName) ? "iPhone" : entry.DeviceName;
            Images = entry.Images;
            Videos = entry.Videos;
            Size = SyncHistoryStore.Gigabytes(entry);
            Details = string.IsNullOrWhiteSpace(entry.Details) ? "—" : entry.Details;
            Errors = string.IsNullOrWhiteSpace(entry.Errors) ? "—" : entry.Errors;
        }

        public SyncHistoryEntry Entry { get; }
        public string When { get; }
        public string Device { get; }
        public int Images { get; }
        public int Videos { get; }
        public string Size { get; }
        public string Details { get; }
        public string Errors { get; }
    }

    /// <summary>One row of the expanded per-file list. Carries the file's own timestamp rather than
    /// repeating the session time on every line.</summary>
    private sealed class LineRow
    {
        public static LineRow From(SyncLogLine line) => new()
        {
            When = line.Utc.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss"),
            FileName = line.FileName,
            Action = line.Action,
            Size = line.Bytes <= 0 ? "" : TextFormat.FileSize((ulong)line.Bytes),
            Note = line.Note,
        };

        public string When { get; init; } = "";
        public string FileName { get; init; } = "";
        public string Action { get; init; } = "";
        public string Size { get; init; } = "";
        public string Note { get; init; } = "";
    }
}
