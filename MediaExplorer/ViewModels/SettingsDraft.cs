/*
 * Holds an editable set of app defaults for the settings dialog. Capture builds one from
 * MainViewModel, replacing any out-of-range value with a default so every list-backed setting
 * starts on an offered choice. SizeStep and DefaultViewSize are two views of the same value, and
 * each change notifies the other. StepPage walks the page size through a fixed ladder, and the
 * read-only lists feed the dialog's pickers.
 */
using System.Collections.Concurrent;
using System.Drawing;
using System.Linq;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;

using MediaExplorer.Models;
using MediaExplorer.Services;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace MediaExplorer.ViewModels;

/// <summary>
/// The settings dialog's working copy. Everything in the dialog edits one of these
/// rather than the live view model - so it only reaches the app once it is saved,
/// and Cancel genuinely cancels.
/// </summary>
public partial class SettingsDraft : ObservableObject
{
    /// <summary>
    /// The three photo sizes as a 0-2 position for the size slider - the same three
    /// settings as the segmented control, just a slider's way of choosing one.
    /// </summary>
    public int SizeStep
    {
        // Small, and any value that is not Medium or Large, reads as slider position 0.
        get => DefaultViewSize switch
        {
            PhotoViewSize.Medium => 1,
            PhotoViewSize.Large => 2,
            _ => 0,
        };
        set
        {
            // Positions clamp rather than fail: 2 or more gives Large, and 0 or any negative gives
            // Small.
            PhotoViewSize size = value >= 2 ? PhotoViewSize.Large
                : value == 1 ? PhotoViewSize.Medium
                : PhotoViewSize.Small;
            // Assigning only on a real change lets OnDefaultViewSizeChanged raise the SizeStep
            // notification just once.
            if (DefaultViewSize != size) DefaultViewSize = size;
            // Notifying even when the size is unchanged makes a slider that sent an out-of-range
            // position, such as 5 while already Large, re-read the clamped 2.
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Each list-backed value is normalised: an unknown page size becomes 20, an unknown log level
    /// becomes "Normal", and an unknown retention becomes 30. A blank or whitespace folder falls
    /// back to LocalLibrary.BuiltInFolder(). MaxPrefetch and the other plain values are copied
    /// unchecked.
    /// </summary>
    public static SettingsDraft Capture(MainViewModel source) => new()
    {
        PlugInAction = source.PlugInAction,
        DefaultMediaFilter = source.DefaultMediaFilter,
        DefaultViewSize = source.DefaultViewSize is PhotoViewSize.Medium or PhotoViewSize.Large
            ? source.DefaultViewSize
            : PhotoViewSize.Small,
        DefaultPageSize = source.DefaultPageSize switch
        {
            10 or 20 or 50 or 100 or 200 => source.DefaultPageSize,
            _ => 20,
        },
        DefaultNewestFirst = source.DefaultNewestFirst,
        DefaultGroupByDate = source.DefaultGroupByDate,
        PlayVideoAutomatically = source.PlayVideoAutomatically,
        DefaultDateRange = source.DefaultDateRange,
        MaxPrefetch = source.MaxPrefetch,
        DefaultLocalFolder = string.IsNullOrWhiteSpace(source.DefaultLocalFolder)
                    ? LocalLibrary.BuiltInFolder() : source.DefaultLocalFolder,
        LogLevel = source.LogLevelSetting is "Error" or "Detailed" or "Normal"
                    ? source.LogLevelSetting : "Normal",
        LogRetentionDays = source.LogRetentionDaysSetting is 0 or 7 or 30 or 90
                    ? source.LogRetentionDaysSetting : 30,
    };

    /// <summary>Steps the page size the buttons make one step of, e.g. 20 -> 50.</summary>
    public void StepPage(int direction)
    {
        int[] sizes = { 10, 20, 50, 100, 200 };
        // A page size outside the ladder is treated as 20 before stepping. For example, 35 with
        // direction +1 gives index -1, then 1, then 2, which selects 50.
        int index = Array.IndexOf(sizes, DefaultPageSize);
        if (index < 0) index = 1;
        // Clamping keeps the ends fixed: 200 stepped up stays 200, and a direction of any size
        // moves at most to either end.
        index = Math.Clamp(index + direction, 0, sizes.Length - 1);
        DefaultPageSize = sizes[index];
    }

    /// <summary>The photo size choices offered in the dialog.</summary>
    public IReadOnlyList<ViewChoice> ViewChoices { get; } =
        [
            new(PhotoViewSize.Small, "Small"),
            new(PhotoViewSize.Medium, "Medium"),
            new(PhotoViewSize.Large, "Large"),
            ];
    public IReadOnlyList<MediaChoice> MediaChoices { get; } =
        [
            new(MediaTypeFilter.Both, "All"),
            new(MediaTypeFilter.Image, "Images"),
            new(MediaTypeFilter.Video, "Videos"),
        ];
    /// <summary>
    /// A prefetch limit of 0 is the "All" choice.
    /// </summary>
    public IReadOnlyList<PrefetchChoice> PrefetchChoices { get; } =
        [
            new(0, "All"),
            new(100, "100"),
            new(1000, "1000"),
            new(10000, "10000"),
        ];
    public IReadOnlyList<OrderChoice> OrderChoices { get; } =
        [
            new(true, "Newest"),
            new(false, "Oldest"),
        ];

    // General
    [ObservableProperty] private DevicePlugInAction _plugInAction;
    [ObservableProperty] private MediaTypeFilter _defaultMediaFilter;
    [ObservableProperty] private PhotoViewSize _defaultViewSize;
    [ObservableProperty] private int _defaultPageSize = 20;
    [ObservableProperty] private bool _defaultNewestFirst = true;
    [ObservableProperty] private bool _defaultGroupByDate = false;

    // Inspection
    [ObservableProperty] private bool _playVideoAutomatically = true;
    /// <summary>
    /// ThisWeek is the starting range for a draft made with new rather than Capture.
    /// </summary>
    [ObservableProperty] private DefaultDateRange _defaultDateRange = DefaultDateRange.ThisWeek;
    [ObservableProperty] private int _maxPrefetch = 100;

    public IReadOnlyList<DateRangeChoice> DateRangeChoices { get; } =
        [
            new(DefaultDateRange.All, "All"),
            new(DefaultDateRange.ThisWeek, "This week"),
            new(DefaultDateRange.ThisMonth, "This Month"),
            new(DefaultDateRange.Ytd, "YTD"),
        ];

    // Storage
    [ObservableProperty] private string _defaultLocalFolder = "";
    /// <summary>
    /// The log level is a plain string and must match one of the LogLevels entries exactly for the
    /// picker to show it.
    /// </summary>
    [ObservableProperty] private string _logLevel = "Normal";
    [ObservableProperty] private int _logRetentionDays = 30;

    public IReadOnlyList<string> LogLevels { get; } =
        ["Error", "Normal", "Detailed"];
    /// <summary>
    /// A retention of 0 days means logs are kept indefinitely ("Keep all").
    /// </summary>
    public IReadOnlyList<RetentionChoice> RetentionChoices { get; } =
        [
            new(7, "7 days"),
            new(30, "30 days"),
            new(90, "90 days"),
            new(0, "Keep all"),
        ];

    public IReadOnlyList<PlugInOption> PlugInOptions { get; } =
        [
            new(DevicePlugInAction.OpenInMediaExplorer, "Open in Media Explorer"),
            new(DevicePlugInAction.OpenInFileExplorer, "Open device to view files"),
            new(DevicePlugInAction.ImportWithPhotos, "Import photos and videos"),
            new(DevicePlugInAction.TakeNoAction, "Take no action"),
            new(DevicePlugInAction.AskWindows, "Ask each time"),
        ];

    /// <summary>
    /// Fires for any change of DefaultViewSize, including from the segmented control, so a slider
    /// bound to SizeStep follows it.
    /// </summary>
    partial void OnDefaultViewSizeChanged(PhotoViewSize value) => OnPropertyChanged(nameof(SizeStep));
}
