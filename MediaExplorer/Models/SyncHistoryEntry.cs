/*
 * Records one finished sync run: the device, folder, image and video counts, skipped items, byte
 * total, text details, errors and log lines.
 */
namespace MediaExplorer.Models;

/// <summary>One completed sync run, recorded for the Sync History panel.</summary>
public sealed class SyncHistoryEntry
{
    public DateTime StartedUtc { get; set; }
    public DateTime FinishedUtc { get; set; }
    /// <summary>
    /// Text fields start as empty strings, not null, so a new entry can be shown without null
    /// checks.
    /// </summary>
    public string DeviceName { get; set; } = "";
    public string Folder { get; set; } = "";
    public int Images { get; set; }
    public int Videos { get; set; }
    public int Skipped { get; set; }
    public long Bytes { get; set; }
    public string Details { get; set; } = "";
    public string Errors { get; set; } = "";
    /// <summary>The run's log lines.</summary>
    public List<SyncLogLine> Lines { get; set; } = [];
}
