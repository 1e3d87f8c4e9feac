/*
 * Defines the option sets for media kind, type filtering, grid size, plug-in behavior, sync
 * cadence and default date range.
 */
namespace MediaExplorer.Models;

/// <summary>The kind of file a handle refers to.</summary>
public enum MediaKind
{
    Image,
    Video
}

/// <summary>Which kinds of media are shown while browsing or searching.</summary>
public enum MediaTypeFilter
{
    Both,
    Image,
    Video
}

/// <summary>
/// The four thumbnail sizes of the result grid.
/// </summary>
public enum PhotoViewSize
{
    Small,
    Medium,
    /// <summary>
    /// PhotoViewMetrics also uses the Thumbnail dimensions for any size it does not match, so this
    /// is the grid's default look.
    /// </summary>
    Thumbnail,
    Large
}

/// <summary>
/// What happens when a device is plugged in.
/// </summary>
public enum DevicePlugInAction
{
    OpenInMediaExplorer,
    OpenInFileExplorer,
    ImportWithPhotos,
    TakeNoAction,
    AskWindows
}

/// <summary>Scheduled-sync cadence.</summary>
public enum SyncFrequency
{
    Manual,
    Hourly,
    Daily,
    Weekly
}

/// <summary>Default date filter applied to new sessions.</summary>
public enum DefaultDateRange
{
    All,
    ThisWeek,
    ThisMonth,
    Ytd
}
