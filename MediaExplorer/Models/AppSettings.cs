using System.Collections.Generic;

namespace MediaExplorer.Models;

/// <summary>
/// What the Settings screen reads and writes; every property keeps the default the
/// browser ships with.
/// </summary>
public sealed class AppSettings
{
    /// <summary>The defaults revision last applied.</summary>
    public int DefaultsVersion { get; set; }

    public PhotoViewSize ViewSize { get; set; }

    public MediaTypeFilter MediaFilter { get; set; }

    public bool NewestFirst { get; set; } = true;

    public bool GroupByDate { get; set; }

    public DevicePlugInAction PlugInAction { get; set; }

    public int PageSize { get; set; } = 20;

    public bool PlayVideoAutomatically { get; set; } = true;

    public DefaultDateRange DefaultDateRange { get; set; } = DefaultDateRange.ThisWeek;

    /// <summary>The most grid tiles the browser will prefetch thumbnails for.</summary>
    public int MaxPrefetch { get; set; } = 100;

    /// <summary>What the logs record.</summary>
    public string LogLevel { get; set; } = "Normal";

    /// <summary>The days each day's log is kept before deleting it.</summary>
    public int LogRetentionDays { get; set; } = 30;

    public string DefaultLocalFolder { get; set; } = "";

    public List<LibraryMap> Libraries { get; set; } = new();
}
