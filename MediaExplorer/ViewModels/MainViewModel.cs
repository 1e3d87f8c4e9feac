/*
 * Holds the main window's state: the photos on display, the connected devices, the switch between
 * the device side and the local PC side, the view preferences and the license gate. The
 * constructor reads stored settings and keeps each one only if it is in its accepted set. It
 * copies most of them into both the session value and its default, then marks the model
 * initialized and saves when anything had to be filled in. Every change to Photos calls
 * RebuildOrder and RebuildDayGroups and re-raises the properties derived from the list, so the
 * computed bindings below stay in step with it. Camera events arrive through CameraRollService,
 * and a label change is pushed onto the UI dispatcher, while SetLicensed switches work off and on.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using MediaExplorer.Collections;
using MediaExplorer.Models;
using MediaExplorer.Services;

namespace MediaExplorer.ViewModels;

public partial class MainViewModel : ObservableObject, IDisposable
{
  /// <summary>
  /// The first empty-state body, shown before any device is connected; SetLicensed replaces it when
  /// the license is missing.
  /// </summary>
  private const string ConnectHelp =
    "Plug in the iPhone, then click Connect. Unlock the phone and tap Allow if it asks.";

  private readonly IUserPrompts _prompts;
  private readonly CameraRollService _camera;
  private readonly SettingsStore _settings;
  /// <summary>
  /// Keys compare case-insensitively, so keys that differ only in letter case share one entry; the
  /// folder counts, removed paths and pinned thumbnails below use the same comparer.
  /// </summary>
  private readonly Dictionary<string, int> _order = new(StringComparer.OrdinalIgnoreCase);
  private readonly List<LibraryMap> _libraries = new();
  private readonly Dictionary<string, string> _folderCounts = new(StringComparer.OrdinalIgnoreCase);
  private readonly ViewSnapshot _deviceView = new();
  private readonly ViewSnapshot _localView = new();
  private string _localFolder = "";
  /// <summary>
  /// Seeded in the constructor from the stored folder, or from LocalLibrary.BuiltInFolder when the
  /// stored one normalizes to blank.
  /// </summary>
  private string _defaultLocalFolder = "";
  private string _syncDetail = "";
  private readonly List<RecoverableItem> _recoverable = new();
  private string _recoverScope = "";
  private readonly HashSet<string> _removedPaths = new(StringComparer.OrdinalIgnoreCase);
  private List<PhotoItem>? _localScan;
  private string? _localScanKey;
  private bool _syncStop;
  private Task? _syncRun;
  private readonly CancellationTokenSource _thumbnailCancellation = new();
  private List<PhotoItem> _selected = new();
  private DispatcherTimer? _syncTimer;
  private bool _userDisconnected;
  private DeviceFacts? _cachedFacts;
  private string? _factsDeviceId;
  private Task? _factsWarmup;
  private Task? _countTask;
  private CancellationTokenSource? _loadCancellation;
  private int _loadVersion;
  private string? _loadedForDeviceId;
  private string? _pathsDeviceId;
  /// <summary>
  /// Turns true only as the constructor's last step before the optional save, so everything
  /// assigned during construction happens while it is still false.
  /// </summary>
  private bool _initialized;
  private bool _phonePresent;
  private int _warmVersion;
  private bool _suspendSettings;
  private string? _presentId;
  private DateTime _presentSinceUtc;
  private DateTime _autoNotBeforeUtc;
  private int _pageIndex;
  private DateBucket _dateBucket;
  private CancellationTokenSource? _thumbPrefetch;
  private int _thumbPixels;
  private int _catalogCount;
  private bool _catalogComplete;
  private bool _searchingRange;
  private DateTime? _dateFrom;
  private DateTime? _dateTo;
  private DateTime? _jumpDay;
  private CancellationTokenSource? _prefetchCancellation;
  /// <summary>
  /// These are the fallbacks the constructor keeps when the stored log level is not Error, Detailed
  /// or Normal, or when the stored retention is not 0, 7, 30 or 90 days.
  /// </summary>
  private string _logLevel = "Normal";
  private int _logRetentionDays = 30;
  private string? _lastDeviceLog;
  private bool _quietFirstLoad;
  private bool _suppressLoadDialog;
  private readonly Dictionary<string, PhotoItem> _pinnedThumbs = new(StringComparer.OrdinalIgnoreCase);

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
  /// These five sizes are the only ones the constructor accepts from storage; any other stored size
  /// becomes 20.
  /// </summary>
  public IReadOnlyList<PageSizeChoice> PageSizeChoices { get; } =
    [
      new(10, "10"),
      new(20, "20"),
      new(50, "50"),
      new(100, "100"),
      new(200, "200"),
    ];

  /// <summary>
  /// 0 is listed as All; the constructor keeps only these four values for MaxPrefetch, so a stored
  /// 500 becomes 100.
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

  public IReadOnlyList<PlugInOption> PlugInOptions { get; } =
    [
      new(DevicePlugInAction.OpenInMediaExplorer, "Open in Media Explorer"),
      new(DevicePlugInAction.OpenInFileExplorer, "Open device to view files"),
      new(DevicePlugInAction.ImportWithPhotos, "Import photos and videos"),
      new(DevicePlugInAction.TakeNoAction, "Take no action"),
      new(DevicePlugInAction.AskWindows, "Ask each time"),
    ];

  public RangeObservableCollection<PhotoItem> Photos { get; } = new();
  public ObservableCollection<PhotoDayGroup> DayGroups { get; } = new();
  public ObservableCollection<ConnectedDevice> Devices { get; } = new();
  public ListCollectionView? PhotoGroups { get; }
  /// <summary>Fires when the decode width changes, so the view drops its stale thumbnails.</summary>
  public event EventHandler? ThumbnailsInvalidated;
  public event EventHandler? DeviceLabelChanged;
  public bool ShowFlatDate => !GroupByDate;
  /// <summary>
  /// With no selected device the title is "Camera roll"; otherwise only an exact "iPad" roll kind
  /// gives the iPad title, and any other value, such as the default "iPhone", gives the iPhone one.
  /// </summary>
  public string RollTitle =>
    SelectedDevice is null ? "Camera roll" :
      _rollKind == "iPad" ? "iPad camera roll" : "iPhone camera roll";
  [ObservableProperty] private ConnectedDevice? _selectedDevice;
  public bool HasDevices => Devices.Count > 0;
  public bool IsSourceConnected => SelectedDevice is not null;
  [ObservableProperty] private PhotoViewSize _viewSize;
  /// <summary>App preference for new and reset sessions.</summary>
  [ObservableProperty] private PhotoViewSize _defaultViewSize;
  [ObservableProperty] private MediaTypeFilter _mediaFilter;
  [ObservableProperty] private MediaTypeFilter _defaultMediaFilter;
  /// <summary>Rows loaded per page.</summary>
  [ObservableProperty] private int _pageSize = 20;
  [ObservableProperty] private int _defaultPageSize = 20;
  [ObservableProperty] private bool _groupByDate;
  [ObservableProperty] private bool _defaultGroupByDate;
  [ObservableProperty] private bool _defaultNewestFirst = true;
  [ObservableProperty] private bool _playVideoAutomatically = true;
  [ObservableProperty] private DefaultDateRange _defaultDateRange = DefaultDateRange.ThisWeek;
  [ObservableProperty] private string _tagFilter = "";
  private string _rollKind = "iPhone";
  [ObservableProperty] private int _maxPrefetch = 100;
  [ObservableProperty] private string _prefetchText = "";
  [ObservableProperty] private DevicePlugInAction _plugInAction;
  [ObservableProperty] private Size _itemSize;
  [ObservableProperty] private int _thumbnailPixels;
  /// <summary>True while the current location is enumerating — drives the loading spinner.</summary>
  [ObservableProperty] private bool _isLoading;
  [ObservableProperty] private string _loadDetail = "";
  /// <summary>True when the body is showing the local library instead of the camera roll.</summary>
  [ObservableProperty] private bool _isLocalView;
  [ObservableProperty] private bool _isSyncing;
  public string LinkToolTip { get; private set; } = "USB connection";
  public string SyncCompletedText { get; private set; } = "";
  public string VaultSessionMessage { get; private set; } = "";
  [ObservableProperty] private bool _isDownloading;
  [ObservableProperty] private bool _showLoadDialog;
  [ObservableProperty] private bool _isDeleting;
  [ObservableProperty] private bool _hasSelection;
  private bool _hasNextPage;
  [ObservableProperty] private int _selectionCount;
  [ObservableProperty] private string _statusText = "No device connected";
  [ObservableProperty] private string _messageTitle = "Connect your iPhone";
  [ObservableProperty] private string _messageBody = ConnectHelp;
  [ObservableProperty] private string _selectionSummary = "Click a photo, or Ctrl+click to select more";

  public MainViewModel(IUserPrompts prompts, CameraRollService camera, SettingsStore settings)
  {
    _prompts = prompts;
    _camera = camera;
    _settings = settings;
    _camera.Disconnected += OnDeviceDisconnected;
    _camera.LabelChanged += (_, _) =>
    {
      // Reads the selection when the event fires and hands that device to ApplyDeviceLabel on the
      // UI thread; with nothing selected, or no running Application, the event is dropped.
      var device = SelectedDevice;
      if (device is null) return;
      System.Windows.Application.Current?.Dispatcher.BeginInvoke(() => ApplyDeviceLabel(device));
    };

    // Runs once per notification, so adding items one at a time reruns both rebuilds and every
    // property notice for each item.
    Photos.CollectionChanged += (_, _) =>
    {
      RebuildOrder();
      RebuildDayGroups();
      OnPropertyChanged(nameof(HasPhotos));
      OnPropertyChanged(nameof(ShowFlatPhotos));
      OnPropertyChanged(nameof(ShowGroupedPhotos));
      NotifyChrome();
      OnPropertyChanged(nameof(ShowLoading));
      OnPropertyChanged(nameof(PageDateLabel));
      OnPropertyChanged(nameof(AllOnDisplaySelected));
    };

    var stored = _settings.Load();
    // First run under defaults version 2: start Small with pages of 20.
    var firstMigration = stored.DefaultsVersion < 2;
    // A stored size outside Small, Medium and Large falls back to default(PhotoViewSize), the
    // enum's zero value; on first migration the next line overrides either result with Small.
    _viewSize = stored.ViewSize is PhotoViewSize.Small or PhotoViewSize.Medium or PhotoViewSize.Large
      ? stored.ViewSize : default;
    _viewSize = firstMigration ? PhotoViewSize.Small : _viewSize;
    _defaultViewSize = _viewSize;
    _mediaFilter = stored.MediaFilter;
    _defaultMediaFilter = stored.MediaFilter;
    // Worked example: a stored 30 is not offered and becomes 20; under first migration even a
    // valid stored 50 is replaced by 20.
    _pageSize = stored.PageSize is 10 or 20 or 50 or 100 or 200 ? stored.PageSize : 20;
    _pageSize = firstMigration ? 20 : _pageSize;
    _defaultPageSize = _pageSize;
    // MaxPrefetch falls back to 100 and, unlike page size, has no default counterpart to copy
    // into.
    _maxPrefetch = stored.MaxPrefetch is 0 or 100 or 1000 or 10000 ? stored.MaxPrefetch : 100;
    _plugInAction = stored.PlugInAction;
    _groupByDate = stored.GroupByDate;
    _defaultGroupByDate = stored.GroupByDate;
    _newestFirst = stored.NewestFirst;
    _defaultNewestFirst = stored.NewestFirst;
    _playVideoAutomatically = stored.PlayVideoAutomatically;
    _defaultDateRange = stored.DefaultDateRange;
    _logLevel = stored.LogLevel is "Error" or "Detailed" or "Normal"
      ? stored.LogLevel : "Normal";
    _logRetentionDays = stored.LogRetentionDays is 0 or 7 or 30 or 90
      ? stored.LogRetentionDays : 30;
    _defaultLocalFolder = NormalizeFolder(stored.DefaultLocalFolder);
    if (string.IsNullOrWhiteSpace(_defaultLocalFolder))
      _defaultLocalFolder = LocalLibrary.BuiltInFolder();
    // Runs after both log settings have been narrowed to their accepted values, so the logger gets
    // only those.
    AppLog.Configure(_logLevel, _logRetentionDays);
    if (stored.Libraries is not null) _libraries.AddRange(stored.Libraries);
    _camera.UseNewestFirst(_newestFirst);
    ApplyMetrics(_viewSize);
    // The cast relies on WPF handing back a ListCollectionView for a list source; because this is
    // the shared default view, the grouping added next also reaches every binding to Photos.
    PhotoGroups = (ListCollectionView)System.Windows.Data.CollectionViewSource.GetDefaultView(Photos);
    if (_groupByDate) PhotoGroups.GroupDescriptions.Add(new PropertyGroupDescription("GroupHeader"));
    UpdateLocalFolder(false);
    _initialized = true;
    // Saves only when values were filled in: on the first run under defaults version 2, or when no
    // default folder was stored and the built-in one was chosen.
    if (firstMigration || string.IsNullOrWhiteSpace(stored.DefaultLocalFolder)) SaveSettings();
  }

  public bool HasPhotos => Photos.Count > 0;
  public bool ShowFlatPhotos => HasPhotos && !GroupByDate;
  public bool ShowGroupedPhotos => HasPhotos && GroupByDate;
  public string GroupToolTip => IsLocalView ? "Group by folder" : "Group by date";
  public bool ShowFolderActions => IsLocalView && GroupByDate;
  /// <summary>
  /// The Count check matters because All is true for an empty sequence, which would report folders
  /// as expanded when there are none.
  /// </summary>
  public bool FoldersExpanded =>
    IsLocalView && DayGroups.Count > 0 && DayGroups.All(group => group.IsExpanded);
  public string FolderExpandToolTip => FoldersExpanded ? "Collapse folders" : "Expand folders";
  public string DeleteToolTip => IsLocalView ? "Delete from this PC" : "Delete from device";
  public string SyncStatus => IsSyncing ? _syncDetail : "";
  public double DeviceSideOpacity => IsLocalView ? 0.4 : 1;
  public double LocalSideOpacity => IsLocalView ? 1 : 0.4;
  public HorizontalAlignment SwitchThumbAlignment =>
    IsLocalView ? HorizontalAlignment.Right : HorizontalAlignment.Left;
  public Thickness SwitchThumbMargin => IsLocalView ? new Thickness(0, 0, 2, 0) : new Thickness(2, 0, 0, 0);
  public Brush DeviceBorderBrush => IsLocalView ? IdleEdge : ActiveEdge;
  public Thickness DeviceBorderThickness => IsLocalView ? new Thickness(1) : new Thickness(2);
  public Brush LocalBorderBrush => IsLocalView ? ActiveEdge : IdleEdge;
  public Thickness LocalBorderThickness => IsLocalView ? new Thickness(2) : new Thickness(1);
  public string ViewSideLabel => IsLocalView ? "Local PC" : "Device";
  public bool PhoneConnected => _phonePresent;
  public string LocalFolderLabel => _localFolder;
  public string DefaultLocalFolder => _defaultLocalFolder;
  public string LogLevelSetting => _logLevel;
  public int LogRetentionDaysSetting => _logRetentionDays;
  /// <summary>
  /// Asks the file system on every read, so its value is refreshed only when some property notice
  /// makes bindings read it again.
  /// </summary>
  public bool LocalFolderMissing => IsLocalView && !Directory.Exists(_localFolder);
  public bool IsLicensed { get; private set; }
  /// <summary>
  /// Example: when licensed, the device side gives a Connect button; on the local side the button
  /// shows only when the folder is missing, labelled Create Folder.
  /// </summary>
  public bool ShowEmptyAction => IsLicensed && (!IsLocalView || LocalFolderMissing);
  public string EmptyActionLabel => IsLocalView && LocalFolderMissing ? "Create Folder" : "Connect";

  public void SetLicensed(bool licensed)
  {
    IsLicensed = licensed;
    OnPropertyChanged(nameof(IsLicensed));
    OnPropertyChanged(nameof(ShowEmptyAction));
    // Losing the license stops the current load, hides the spinner and load dialog and stops the
    // sync timer before swapping the empty-state texts; the licensed branch only re-arms the timer
    // and restores none of these texts.
    if (!licensed)
    {
      CancelLoad();
      IsLoading = false;
      ShowLoadDialog = false;
      _syncTimer?.Stop();
      MessageTitle = "A license is required";
      MessageBody = "Click the key to activate Media Explorer.";
      StatusText = "License required";
      NotifyChrome();
    }
    else
    {
      ArmSyncTimer();
    }
    RefreshCommandStates();
  }

  /// <summary>
  /// False when FindMap returns null, as well as when the map has sync turned off.
  /// </summary>
  public bool IsSyncOn => FindMap()?.SyncEnabled ?? false;
  public bool IsVaultOn => FolderVault.IsEnabled(_localFolder);
  public bool HasSyncCompleted => SyncCompletedText.Length > 0;
  public bool HasVaultSessionMessage => VaultSessionMessage.Length > 0;

  public string SyncToolTip
  {
    get
    {
      // While syncing, the first line is _syncDetail; otherwise it is "Sync is on" or "Device
      // synchronization". SyncCompletedText follows on its own line only when non-empty.
      var completed = SyncCompletedText;
      if (IsSyncing)
        return string.IsNullOrEmpty(completed) ? _syncDetail : _syncDetail + Environment.NewLine + completed;
      var state = IsSyncOn ? "Sync is on" : "Device synchronization";
      return string.IsNullOrEmpty(completed) ? state : state + Environment.NewLine + completed;
    }
  }

  /// <summary>
  /// Both need an empty list; while a range search runs with nothing loading, neither the spinner
  /// nor the empty message shows.
  /// </summary>
  public bool ShowLoading => IsLoading && Photos.Count == 0;
  public bool ShowEmpty => !IsLoading && Photos.Count == 0 && !_searchingRange;

  public string ActionsLabel => HasSelection ? $"Actions ({SelectionCount})" : "Actions";
  /// <summary>
  /// Setting false does nothing, so unchecking one option leaves ViewSize as it is until another
  /// option is set to true.
  /// </summary>
  public bool IsSmallView { get => ViewSize == PhotoViewSize.Small; set { if (value) ViewSize = PhotoViewSize.Small; } }
  public bool IsMediumView { get => ViewSize == PhotoViewSize.Medium; set { if (value) ViewSize = PhotoViewSize.Medium; } }
  public bool IsLargeView { get => ViewSize == PhotoViewSize.Large; set { if (value) ViewSize = PhotoViewSize.Large; } }
  public bool IsAllType { get => MediaFilter == MediaTypeFilter.Both; set { if (value) MediaFilter = MediaTypeFilter.Both; } }
  public bool IsImagesType { get => MediaFilter == MediaTypeFilter.Image; set { if (value) MediaFilter = MediaTypeFilter.Image; } }
  public bool IsVideosType { get => MediaFilter == MediaTypeFilter.Video; set { if (value) MediaFilter = MediaTypeFilter.Video; } }

  public bool NewestFirst => _newestFirst;
  /// <summary>
  /// Starts true but is overwritten in the constructor from the stored order.
  /// </summary>
  private bool _newestFirst = true;
  public string OrderLabel => _newestFirst ? "Newest" : "Oldest";
  /// <summary>
  /// The tooltip names the order opposite to the current one.
  /// </summary>
  public string OrderToolTip => _newestFirst ? "Order by oldest" : "Order by newest";
  public string DateButtonLabel
  {
    get
    {
      // A jump day wins over a range when both are set; a range with only one end set still
      // reaches FormatShortRange, with the other end null.
      if (_jumpDay is { } day) return day.ToString("MMM d, yyyy");
      if (_dateFrom.HasValue || _dateTo.HasValue) return FormatShortRange(_dateFrom, _dateTo);
      return "Date Range";
    }
  }
}
