/*
 * Mirrors the shared LmCallLog into a bindable collection. It loads a snapshot on construction and
 * reloads on every Changed event. After each reload it re-evaluates the Clear and Download
 * commands so they are enabled only while entries exist. Dispose must be called to drop the
 * subscription to the static event. Download writes a fresh snapshot, not the displayed list, to a
 * CSV file the user picks.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Win32;
using WpfApplication = System.Windows.Application;

namespace DALRIRIO.Licensing;

public sealed class LmCallLogViewModel : ObservableObject, IDisposable
{
    public ObservableCollection<LmCallLogEntry> Entries { get; } = new();
    public RelayCommand ClearCommand { get; }
    public RelayCommand DownloadCommand { get; }
    public RelayCommand RefreshCommand { get; }

    public LmCallLogViewModel()
    {
        ClearCommand = new RelayCommand(Clear, () => Entries.Count > 0);
        DownloadCommand = new RelayCommand(Download, () => Entries.Count > 0);
        RefreshCommand = new RelayCommand(Reload);
        Reload();
        LmCallLog.Changed += OnChanged;
    }

    public void Dispose()
    {
        LmCallLog.Changed -= OnChanged;
    }

    private void OnChanged()
    {
        var dispatcher = WpfApplication.Current?.Dispatcher;
        // With no application dispatcher, or when already on its thread, the reload runs inline;
        // otherwise it is queued so the bound collection is changed only on the UI thread.
        if (dispatcher is null || dispatcher.CheckAccess())
            Reload();
        else
            dispatcher.BeginInvoke(Reload);
    }

    private void Reload()
    {
        Entries.Clear();
        foreach (var entry in LmCallLog.Snapshot())
            Entries.Add(entry);
        ClearCommand.RaiseCanExecuteChanged();
        DownloadCommand.RaiseCanExecuteChanged();
    }

    private void Clear() => LmCallLog.Clear();

    private void Download()
    {
        var dialog = new SaveFileDialog
        {
            Title = "Download call log",
            FileName = "license-manager-call-log.csv",
            Filter = "Excel (*.csv)|*.csv|All files (*.*)|*.*",
            DefaultExt = ".csv",
            AddExtension = true,
        };
        if (dialog.ShowDialog() != true)
            return;

        var lines = new List<string> { "Date,Function,URL,Status,Info" };
        foreach (var entry in LmCallLog.Snapshot())
        {
            lines.Add(string.Join(",",
                Csv(entry.Timestamp.ToString("g")),
                Csv(entry.Function),
                Csv(entry.Url),
                Csv(entry.Status),
                Csv(entry.Detail)));
        }

        File.WriteAllText(dialog.FileName, string.Join("\r\n", lines), Encoding.UTF8);
    }

    /// <summary>
    /// Quotes a field only when it holds a comma, quote or newline, and doubles inner quotes, so
    /// a"b,c becomes "a""b,c". A null value becomes an empty field.
    /// </summary>
    private static string Csv(string value)
    {
        var s = value ?? string.Empty;
        if (!s.Contains(',') && !s.Contains('"') && !s.Contains('\n'))
            return s;
        return "\"" + s.Replace("\"", "\"\"") + "\"";
    }
}
