/*
 * Reacts to the generated property-change hooks for grouping, sort order, prefetch limit, plug-in
 * action and the loading and view flags. Settings are saved only after initialization and while
 * settings are not suspended, so assignments made during setup never write back. A view switch
 * first remembers the view being left, then tries to restore the target view. Only when nothing is
 * restored does it clear the page and start a fresh load, or show a no-device message instead.
 * ResolveFileAsync picks a readable file for a photo, decrypting or copying it into a temporary
 * file that the caller must delete.
 */
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text.Json;
using System.Windows.Data;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MediaDevices;
using MediaExplorer.Models;
using MediaExplorer.Services;
using Microsoft.Win32;

namespace MediaExplorer.ViewModels;

/// <summary>
/// State behind the main window. It covers the device's camera roll and the
/// local folders. When you switch away from a view, that view is remembered.
/// It is restored when you switch back, so switching is instant when both
/// views are already loaded.
/// </summary>
public partial class MainViewModel : ObservableObject, IDisposable
{
    // Serializes CPU-heavy thumbnail decodes so loading doesn't peg the CPU.
    private static readonly SemaphoreSlim ThumbnailDecode = new(1, 1);
    // Brushes for the idle/active card outlines, built once rather than per item.
    private static readonly SolidColorBrush ActiveEdge = CreateEdge(27, 111, 234);
    private static readonly SolidColorBrush IdleEdge = CreateEdge(211, 222, 238);

    /// <summary>
    /// Clearing the group descriptions before adding one GroupHeader key means the list is either
    /// flat or grouped at one level, never grouped twice. Undo expires only after initialization
    /// and outside suspended settings.
    /// </summary>
    partial void OnGroupByDateChanged(bool value)
    {
        PhotoGroups.GroupDescriptions.Clear();
        if (value)
        {
            PhotoGroups.GroupDescriptions.Add(new PropertyGroupDescription("GroupHeader"));
        }
        OnPropertyChanged("ShowFlatDate");
        OnPropertyChanged("ShowFlatPhotos");
        OnPropertyChanged("ShowGroupedPhotos");
        OnPropertyChanged("ShowFolderActions");
        RebuildDayGroups();
        if (_initialized && !_suspendSettings)
        {
            ExpireUndo();
        }
    }

    partial void OnDefaultGroupByDateChanged(bool value)
    {
        if (!_initialized || _suspendSettings)
        {
            return;
        }
        // The live GroupByDate is changed only when it differs, so grouping is not rebuilt for
        // nothing. The setting is saved either way.
        if (GroupByDate != value)
        {
            GroupByDate = value;
        }
        SaveSettings();
    }

    partial void OnDefaultNewestFirstChanged(bool value)
    {
        if (!_initialized || _suspendSettings)
        {
            return;
        }
        // When the default order differs from the current one, the page resets to 0 and cached
        // view snapshots are dropped, because they hold the old order. Then the camera roll
        // reloads.
        if (_newestFirst != value)
        {
            _newestFirst = value;
            OnPropertyChanged("NewestFirst");
            OnPropertyChanged("OrderLabel");
            OnPropertyChanged("OrderToolTip");
            _camera.UseNewestFirst(value);
            _pageIndex = 0;
            DropViewCaches();
            _ = LoadCameraRollAsync(true);
        }
        SaveSettings();
    }

    partial void OnPlayVideoAutomaticallyChanged(bool value)
    {
        if (_initialized && !_suspendSettings)
        {
            SaveSettings();
        }
    }

    partial void OnDefaultDateRangeChanged(DefaultDateRange value)
    {
        if (_initialized && !_suspendSettings)
        {
            SaveSettings();
        }
    }

    partial void OnTagFilterChanged(string value)
    {
        if (!IsLocalView)
        {
            return;
        }
        _pageIndex = 0;
        ExpireUndo();
        if (!_initialized)
        {
            return;
        }
        _ = LoadLocalLibraryAsync(false);
    }

    partial void OnMaxPrefetchChanged(int value)
    {
        // Only 0, 100, 1000 and 10000 are accepted. Any other value, such as 250, is replaced with
        // 100. That assignment runs this hook again with a valid value, and the save happens in
        // that second call.
        if (value is not (0 or 100 or 1000 or 10000))
        {
            MaxPrefetch = 100;
            return;
        }
        if (!_initialized || _suspendSettings)
        {
            return;
        }
        SaveSettings();
        // Prefetch restarts only when a device is selected, its catalog is still incomplete, and
        // no load or delete is running. It is tagged with the current _loadVersion.
        if (SelectedDevice != null && !_catalogComplete && !IsLoading && !IsDeleting)
        {
            StartPrefetch(_loadVersion);
        }
    }

    partial void OnPlugInActionChanged(DevicePlugInAction value)
    {
        if (!_initialized || _suspendSettings)
        {
            return;
        }
        SaveSettings();
        ApplyPlugInChoice(true);
    }

    partial void OnIsLoadingChanged(bool value)
    {
        OnPropertyChanged("ShowLoading");
        NotifyChrome();
        RefreshCommandStates();
    }

    partial void OnIsLocalViewChanged(bool value)
    {
        OnPropertyChanged("DeviceSideOpacity");
        OnPropertyChanged("LocalSideOpacity");
        OnPropertyChanged("SwitchThumbAlignment");
        OnPropertyChanged("SwitchThumbMargin");
        OnPropertyChanged("ShowFlatPhotos");
        OnPropertyChanged("ShowGroupedPhotos");
        OnPropertyChanged("GroupToolTip");
        if (_initialized)
        {
            ExpireUndo();
        }
        OnPropertyChanged("ShowFolderActions");
        OnPropertyChanged("DeleteToolTip");
        OnPropertyChanged("DeviceBorderBrush");
        OnPropertyChanged("DeviceBorderThickness");
        OnPropertyChanged("LocalBorderBrush");
        OnPropertyChanged("LocalBorderThickness");
        OnPropertyChanged("ViewSideLabel");
        OnPropertyChanged("MapToolTip");
        PublishSyncCompleted();
        NotifyChrome();
        RefreshCommandStates();
        // Before initialization only the bindings above are refreshed. No snapshot is saved and no
        // load starts.
        if (!_initialized)
        {
            return;
        }
        // !value is the view being left: switching to the local view (value true) remembers the
        // device view. When RestoreView brings back the target view, the method stops here.
        RememberView(!value);
        if (RestoreView(value))
        {
            return;
        }
        _pageIndex = 0;
        Photos.ReplaceAll(Array.Empty<PhotoItem>());
        DayGroups.Clear();
        ClearSelection();
        // The device view with no phone present stops any prefetch and shows a message instead of
        // starting a load.
        if (!value && !_phonePresent)
        {
            CancelPrefetch();
            IsLoading = false;
            ShowLoadDialog = false;
            MessageTitle = "No device connected";
            MessageBody = SelectedDevice == null
                ? "Plug in the iPhone, then click Connect."
                : SelectedDevice.Name + " is not plugged in. Plug it in, then click Connect.";
            StatusText = "No device connected";
            OnPropertyChanged("HasPhotos");
            OnPropertyChanged("ShowFlatPhotos");
            OnPropertyChanged("ShowGroupedPhotos");
            NotifyChrome();
            return;
        }
        // The loading dialog is skipped during the quiet first load or while it is suppressed. The
        // load below still runs.
        if (!value && !_quietFirstLoad && !_suppressLoadDialog)
        {
            CancelPrefetch();
            IsLoading = true;
            ShowLoadDialog = true;
            LoadDetail = "Loading...";
            MessageTitle = "Reading camera roll";
            MessageBody = SelectedDevice == null ? "Connect your iPhone." : "Opening " + SelectedDevice.Name + "...";
            OnPropertyChanged("HasPhotos");
            OnPropertyChanged("ShowFlatPhotos");
            OnPropertyChanged("ShowGroupedPhotos");
            NotifyChrome();
            PresentLoading();
        }
        // Any path that reaches this point reloads, in either view.
        _ = LoadCameraRollAsync(true);
    }

    partial void OnIsSyncingChanged(bool value)
    {
        OnPropertyChanged("SyncToolTip");
        OnPropertyChanged("SyncStatus");
    }

    partial void OnIsDownloadingChanged(bool value)
    {
        RefreshCommandStates();
    }

    partial void OnIsDeletingChanged(bool value)
    {
        RefreshCommandStates();
    }

    // Saved page of one view, restored when switching back to it.
    private sealed class ViewSnapshot
    {
        public string Key { get; set; } = "";
        public List<PhotoItem> Photos { get; set; } = new();
        public int PageIndex { get; set; }
        public bool HasNext { get; set; }
        public int CatalogCount { get; set; }
        public bool CatalogComplete { get; set; }
    }

    private readonly record struct VisibleSync(int Copied, int Skipped, HashSet<string> HandledPaths);

    private sealed class RecoverableItem
    {
        public required string Path { get; init; }
        public required string Name { get; init; }
        public bool Listed { get; init; }
    }

    /// <summary>
    /// A reversed range is swapped first. For example, from 10 May and to 3 May becomes 3 May to 10
    /// May. Both bounds are then cut to whole days, the jump day is cleared and paging restarts at
    /// 0.
    /// </summary>
    public async Task ApplyDateFilterAsync(DateTime? from, DateTime? to)
    {
        if (from is DateTime start && to is DateTime end && start.Date > end.Date)
        {
            (from, to) = (end, start);
        }
        _dateFrom = from?.Date;
        _dateTo = to?.Date;
        _jumpDay = null;
        _pageIndex = 0;
        ExpireUndo();
        OnPropertyChanged("PageDateLabel");
        OnPropertyChanged("DateButtonLabel");
        OnPropertyChanged("HasDateFilter");
        // The dialog is raised here only for the local view and only when it is not being kept
        // quiet. The reload below runs in every case.
        if (IsLocalView && !_quietFirstLoad && !_suppressLoadDialog)
        {
            IsLoading = true;
            ShowLoadDialog = true;
            LoadDetail = "Loading...";
            PresentLoading();
        }
        await LoadCameraRollAsync(true);
    }

    // Finds a readable file for the item. The second value is a temporary copy
    // that the caller should delete afterwards, or null if there is none.
    private async Task<(string? Path, string? TempPath)> ResolveFileAsync(PhotoItem item, string? sourceFolder)
    {
        // A file on disk that is not encrypted is returned as it is, with no temporary copy. A
        // locked encrypted file throws. A readable encrypted file is materialized, and its plain
        // copy is returned as both the path and the temporary path, so the caller deletes it.
        if (IsDiskFile(item) && File.Exists(item.DevicePath))
        {
            if (!FolderVault.IsEncrypted(item.DevicePath))
            {
                return (item.DevicePath, null);
            }
            if (!FolderVault.CanRead(item.DevicePath))
            {
                throw new InvalidOperationException(item.FileName + " is locked. Unlock the folder in Folder Encryption before converting.");
            }
            var plainPath = FolderVault.Materialize(item.DevicePath);
            return (plainPath, plainPath);
        }
        // Next comes a file with the same name in sourceFolder. A null or blank folder gives "",
        // and its zero length skips the check.
        var localPath = string.IsNullOrWhiteSpace(sourceFolder) ? "" : Path.Combine(sourceFolder, item.FileName);
        if (localPath.Length > 0 && File.Exists(localPath))
        {
            return (localPath, null);
        }
        // A disk item that was not found has no device source to copy from, so nothing is
        // returned.
        if (IsDiskFile(item))
        {
            return (null, null);
        }
        // The device file is copied to a temporary name made from a new GUID, which keeps the
        // original extension. The copy cannot be cancelled.
        var tempPath = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + Path.GetExtension(item.FileName));
        await _camera.CopyFileAsync(item.DevicePath, tempPath, item.SizeBytes, null, CancellationToken.None);
        // A missing or empty copy gives (null, tempPath), so the caller still has the temporary
        // path to delete.
        return File.Exists(tempPath) && new FileInfo(tempPath).Length > 0
            ? (tempPath, tempPath)
            : (null, tempPath);
    }
}
