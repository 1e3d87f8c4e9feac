/*
 * Records timestamped log lines in two copies, one under the user's local application data folder
 * and one beside the executable, and lets the user open or reveal the copy beside the executable.
 * Write, Detail and Error all go through one private writer, which filters by Minimum and appends
 * the same line to both files. Configure sets the filter and the retention period, and it is the
 * only caller of Trim, so old lines are pruned only when settings are applied. Every file
 * operation swallows its own failures, so logging never throws to its callers.
 */
using System.IO;

namespace MediaExplorer.Services;

static class AppLog
{
    static readonly string LogPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "MediaExplorer",
        "log.txt");

    /// <summary>Messages at this level or more severe are recorded. Normal is the default.</summary>
    public static LogLevel Minimum { get; set; } = LogLevel.Normal;

    /// <summary>Number of days to keep log lines. 0 keeps everything.</summary>
    public static int RetentionDays { get; set; } = 30;

    public static void OpenInNotepad()
    {
        string local = Path.Combine(AppContext.BaseDirectory, "MediaExplorer.log");
        try
        {
            // The empty file is created first so Notepad has an existing file to open. A failure
            // is logged rather than thrown.
            if (!File.Exists(local))
                File.WriteAllText(local, "");
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("notepad.exe", "\"" + local + "\"") { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            Write("Couldn't open the log: " + ex.Message);
        }
    }

    public static void Reveal()
    {
        string local = Path.Combine(AppContext.BaseDirectory, "MediaExplorer.log");
        try
        {
            if (!File.Exists(local))
                File.WriteAllText(local, "");
            // "/select," makes Explorer open the containing folder with the log file highlighted.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", "/select,\"" + local + "\"") { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            Write("Couldn't show the log: " + ex.Message);
        }
    }

    public static void Reset()
    {
        // Both copies are emptied. TryWrite recreates a missing folder so the empty file can still
        // be written.
        TryWrite(LogPath, "");
        TryWrite(Path.Combine(AppContext.BaseDirectory, "MediaExplorer.log"), "");
    }

    static void TryWrite(string path, string contents)
    {
        try
        {
            string folder = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(folder))
                Directory.CreateDirectory(folder);
            File.WriteAllText(path, contents);
        }
        catch { }
    }

    public static void Write(string message) => Write(LogLevel.Normal, message);

    public static void Detail(string message) => Write(LogLevel.Detailed, message);

    public static void Error(string message) => Write(LogLevel.Error, message);

    public static void Configure(string level, int retentionDays)
    {
        Minimum = level switch
        {
            "Error" => LogLevel.Error,
            "Detailed" => LogLevel.Detailed,
            _ => LogLevel.Normal,
        };
        // Only 0, 7, 30 or 90 days are accepted. Any other value, such as 14, falls back to 30,
        // and an unknown level name falls back to Normal.
        RetentionDays = retentionDays is 0 or 7 or 30 or 90 ? retentionDays : 30;
        Trim();
    }

    static void Write(LogLevel level, string message)
    {
        // A message is dropped when its level compares above Minimum, so the LogLevel ordering has
        // to run from most severe to most detailed.
        if (level > Minimum)
            return;
        // One formatted line is built and appended unchanged to both files.
        string line = $"{DateTimeOffset.Now:u}  {message}{Environment.NewLine}";
        TryAppend(LogPath, line);

        string local = Path.Combine(AppContext.BaseDirectory, "MediaExplorer.log");
        TryAppend(local, line);
    }

    static void Trim()
    {
        // A retention of 0 keeps everything, so neither file is read or rewritten.
        if (RetentionDays <= 0)
            return;
        TrimFile(LogPath);
        TrimFile(Path.Combine(AppContext.BaseDirectory, "MediaExplorer.log"));
    }

    static void TrimFile(string path)
    {
        try
        {
            if (!File.Exists(path))
                return;
            DateTimeOffset cutoff = DateTimeOffset.UtcNow.AddDays(-RetentionDays);
            var kept = new List<string>();
            foreach (string line in File.ReadLines(path))
            {
                // The 'u' stamp written by Write is 20 characters long, so the first 20 characters
                // are parsed. Short lines, lines without a parseable stamp and lines at or after
                // the cutoff are kept.
                if (line.Length < 20 || !DateTimeOffset.TryParse(line[..20], out DateTimeOffset stamp) || stamp >= cutoff)
                    kept.Add(line);
            }
            // The file is rewritten from the kept lines, and any read or write error is ignored.
            File.WriteAllLines(path, kept);
        }
        catch { }
    }

    static void TryAppend(string path, string line)
    {
        try
        {
            string folder = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(folder))
                Directory.CreateDirectory(folder);
            File.AppendAllText(path, line);
        }
        catch { }
    }
}
