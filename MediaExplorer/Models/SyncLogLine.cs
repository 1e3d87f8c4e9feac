namespace MediaExplorer.Models;

/// <summary>One file handled during a sync run: when, what was done, its size and a note.</summary>
public sealed class SyncLogLine
{
    public DateTime Utc { get; set; }
    public string FileName { get; set; } = "";
    public string Action { get; set; } = "";
    public long Bytes { get; set; }
    public string Note { get; set; } = "";
}
