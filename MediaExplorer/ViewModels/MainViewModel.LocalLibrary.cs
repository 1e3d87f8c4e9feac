/*
 * Keeps each device's local library and sync settings in a LibraryMap, reads the chosen folder
 * into pages of filtered photos, tags selected photos and schedules sync passes. ApplyLibrary
 * takes edited settings from the UI and changes the map in one of two ways. On a folder change it
 * stores the old folder's settings in Places and restores the new folder's. Otherwise it copies
 * the incoming fields directly; either way it then saves, re-arms the timer and reloads or starts
 * a pass. LoadLocalLibraryAsync caches the disk scan in _localScan under the key _localFolder, so
 * a folder change must clear that cache. Overlapping loads are ordered by _loadVersion, and
 * _syncRun holds at most one running sync pass.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using MediaDevices;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MediaExplorer.Models;
using MediaExplorer.Services;

namespace MediaExplorer.ViewModels;

public partial class MainViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Entry point for saved library settings; works on the map of the selected device, creating
    /// one if none matches.
    /// </summary>
    public void ApplyLibrary(LibraryMap incoming)
    {
        var map = FindOrCreateMap();
        // Read before anything changes, so that the check at the end can tell a switch from off to
        // on apart from sync that was already on.
        var wasSyncing = map.SyncEnabled;
        // A different folder is a different library, not a settings change of
        // the same one: remember those settings under the old folder and put
        // back whatever the new folder used last time, rather than making one
        // book out of both.
        var changedFolder = !string.IsNullOrWhiteSpace(incoming.Folder) &&
                            !SameFolder(incoming.Folder, map.Folder);
        // On this path the incoming sync, media, range and clear settings are not used; the new
        // folder's stored settings replace them.
        if (changedFolder)
        {
            // The photos behind the password are decrypted on disk while
            // they are in use, so putting them away happens here, where the
            // folder actually changes, rather than on every settings save.
            FolderVault.Lock();
            // Must run while map.Folder still holds the old folder, so the current settings are
            // filed under it; ApplyPlace then overwrites Folder.
            RememberPlace(map);
            ApplyPlace(map, incoming.Folder!);
            // Sync always starts off in a newly chosen folder, even if its stored place had it on.
            map.SyncEnabled = false;
        }
        else
        {
            map.SyncEnabled = incoming.SyncEnabled;
            map.Frequency = incoming.Frequency;
            map.Media = incoming.Media;
            map.ClearBeforeSync = incoming.ClearBeforeSync;
            // Only the day is kept, so the range compares whole days, whatever time the picker
            // sent.
            map.RangeFrom = incoming.RangeFrom?.Date;
            map.RangeTo = incoming.RangeTo?.Date;
            // For example, From 10 March and To 2 March become From 2 March and To 10 March.
            if (map.RangeFrom is { } start && map.RangeTo is { } end &&
                start > end)
            {
                // A From day later than the To day is a reversed pair.
                (map.RangeFrom, map.RangeTo) =
                    (end, start); // flip the pair back
            }
        }
        // When SameFolder treats the two as one folder, the incoming spelling of the path still
        // replaces the stored one.
        if (!changedFolder && !string.IsNullOrWhiteSpace(incoming.Folder))
        {
            map.Folder = incoming.Folder;
        }
        map.ConvertHeicToJpeg = incoming.ConvertHeicToJpeg;
        // A map without a folder falls back to the default folder rather than leaving _localFolder
        // empty.
        _localFolder = string.IsNullOrWhiteSpace(map.Folder) ? InitialLocalFolder() : map.Folder;
        // Files the final settings under the current folder, so its Places entry matches the map
        // after either path.
        RememberPlace(map);
        if (changedFolder)
        {
            // Dropping the cached scan makes the next load read the new folder from disk instead
            // of reusing the old folder's list.
            _localScan = null;
            _localScanKey = null;
            OnPropertyChanged(nameof(IsVaultOn));
            ClearVaultSessionMessage();
        }
        OnPropertyChanged(nameof(LocalFolderLabel));
        OnPropertyChanged(nameof(IsSyncOn));
        PublishSyncCompleted();
        SaveSettings();
        ArmSyncTimer();
        // Only a visible local view is reloaded; otherwise the cleared cache makes the next load
        // read the disk anyway.
        if (changedFolder && IsLocalView)
        {
            // A protected folder that is still locked is unlocked with the session password first,
            // and CompleteVaultUnlockAsync takes over from there.
            if (FolderVault.IsEnabled(_localFolder) && !FolderVault.IsUnlocked(_localFolder) &&
                FolderVault.HasSessionPassword)
            {
                _ = _prompts.TrySessionUnlockVault(_localFolder, CompleteVaultUnlockAsync);
            }
            else
            {
                // Show the new folder rather than the old one.
                _ = LoadLocalLibraryAsync(showDialog: false);
            }
        }
        // Sync is off: ask a pass already running to stop at its next pause.
        if (!map.SyncEnabled)
        {
            // Returning here also skips the automatic first pass below.
            _syncStop = true;
            return;
        }
        // For example, sync going from off to Daily starts a pass at once; sync that was already
        // on waits for the timer.
        if (!wasSyncing && map.Frequency != SyncFrequency.Manual)
        {
            RunSyncAsync();
        }
    }

    /// <summary>
    /// The task is dropped here; RunSyncAsync returns at once when a pass is already running.
    /// </summary>
    public void RequestSync() => RunSyncAsync();

    /// <summary>How many photos on the device the sync has not copied yet.</summary>
    public async Task<int> CountNewSyncItemsAsync(LibraryMap map, CancellationToken cancellationToken)
        => (await ListNewSyncItemsAsync(map, cancellationToken)).Count;

    /// <summary>Lists what the sync has not copied yet.</summary>
    public async Task<IReadOnlyList<PhotoItem>> ListNewSyncItemsAsync(
        LibraryMap map, CancellationToken cancellationToken)
    {
        // Without a device nothing can be listed, so the count is 0.
        if (SelectedDevice is null)
        {
            return Array.Empty<PhotoItem>();
        }
        // Progress messages from reading the catalog are not shown here, so they are thrown away.
        var discard = new Progress<string>(_ => { });
        var catalog = await _camera.ListCatalogAsync(discard, cancellationToken);
        var window = new CaptureWindow(map.RangeFrom, map.RangeTo);
        // The same fallback as ApplyLibrary: a map without a folder checks against the current
        // local folder.
        var folder = string.IsNullOrWhiteSpace(map.Folder) ? _localFolder : map.Folder;
        // The local index is built once and reused by AlreadyLocal for every catalog photo.
        var localSizes = IndexLocalSizes(folder);
        // Newest capture first; photos with the same time sort by file name, ignoring case.
        return catalog
            .Where(photo => MatchesSync(photo, map.Media) &&
                            window.Contains(photo.CapturedAt) &&
                            !AlreadyLocal(localSizes, photo, map) &&
                            !IsExcludedFromSync(map, photo))
            .OrderByDescending(photo => photo.CapturedAt)
            .ThenBy(photo => photo.FileName, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Works out the folder for the current device's map and repairs the stored value if needed. It
    /// then publishes the folder and, on request, reloads it.
    /// </summary>
    private void UpdateLocalFolder(bool rescan)
    {
        var map = FindMap();
        var folder = map?.Folder;
        // An empty setting or a missing default from an earlier build is replaced by the current
        // default folder.
        if (string.IsNullOrWhiteSpace(folder) || IsUnusedLegacyFolder(folder))
        {
            folder = InitialLocalFolder();
        }
        // Only the default folder is created on demand; a chosen folder that is missing stays
        // missing, and the load reports it.
        if (SameFolder(folder, InitialLocalFolder()))
        {
            EnsureFolderExists(folder);
        }
        // The comparison ignores case, so a path that differs only in case does not trigger a
        // save; a repaired folder is saved once.
        if (map is not null && !string.Equals(map.Folder, folder, StringComparison.OrdinalIgnoreCase))
        {
            map.Folder = folder;
            SaveSettings();
        }
        var changed = !string.Equals(_localFolder, folder, StringComparison.OrdinalIgnoreCase);
        _localFolder = folder;
        OnPropertyChanged(nameof(LocalFolderLabel));
        OnPropertyChanged(nameof(IsSyncOn));
        // A changed folder ends the undo that belonged to the old one.
        if (changed && _initialized)
        {
            ExpireUndo();
        }
        else
        {
            RecoverRecentCommand.NotifyCanExecuteChanged();
        }
        PublishSyncCompleted();
        if (rescan)
        {
            _ = LoadLocalLibraryAsync(showDialog: false);
        }
    }

    /// <summary>
    /// The configured default wins when it normalizes to something; otherwise the library's
    /// built-in folder is used.
    /// </summary>
    private string InitialLocalFolder()
    {
        var folder = NormalizeFolder(_defaultLocalFolder);
        return string.IsNullOrWhiteSpace(folder) ? LocalLibrary.BuiltInFolder() : folder;
    }

    /// <summary>
    /// Expands environment variables, trims the text and makes it an absolute path. Empty input
    /// gives "", and a path that cannot be resolved comes back trimmed but otherwise unchanged.
    /// </summary>
    private static string NormalizeFolder(string? folder)
    {
        if (string.IsNullOrWhiteSpace(folder))
        {
            return "";
        }
        try
        {
            return Path.GetFullPath(Environment.ExpandEnvironmentVariables(folder.Trim()));
        }
        catch (Exception)
        {
            return folder.Trim();
        }
    }

    /// <summary>
    /// Failures are logged and swallowed, so callers go on with a folder that may still be missing.
    /// </summary>
    private static void EnsureFolderExists(string folder)
    {
        try
        {
            if (!Directory.Exists(folder))
            {
                Directory.CreateDirectory(folder);
            }
        }
        catch (Exception caught)
        {
            AppLog.Write($"Couldn't create {folder}: {caught.Message}");
        }
    }

    // Default folders of earlier builds that are not on disk. A folder that
    // exists is kept.
    private static bool IsUnusedLegacyFolder(string folder)
    {
        // Any error while checking paths keeps the folder, by answering false.
        try
        {
            var candidate = Path.GetFullPath(folder);
            var oldDefault = Path.GetFullPath(Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MediaExplorer"));
            // The old default counts as unused only when it is absent from disk; an existing one
            // keeps its photos in use.
            if (candidate.Equals(oldDefault, StringComparison.OrdinalIgnoreCase) &&
                !Directory.Exists(candidate))
            {
                return true;
            }
            // A missing subfolder of the built-in folder counts, but the built-in folder itself
            // never does; the added separator stops a sibling whose name merely starts with the
            // same text from matching.
            var newDefault = LocalLibrary.BuiltInFolder();
            // A missing folder below the built-in folder's root was a default
            // of an earlier build too.
            return !candidate.Equals(newDefault, StringComparison.OrdinalIgnoreCase) &&
                candidate.StartsWith(
                    newDefault.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar,
                    StringComparison.OrdinalIgnoreCase) &&
                !Directory.Exists(candidate);
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Copies the map's current settings into its Places entry for map.Folder; a map without a
    /// folder stores nothing.
    /// </summary>
    private static void RememberPlace(LibraryMap map)
    {
        if (string.IsNullOrWhiteSpace(map.Folder))
        {
            return;
        }
        // Store this map's settings under its current folder, keeping only
        // the most recent places.
        var place = (map.Places ??= new()).FirstOrDefault(item => SameFolder(item.Folder, map.Folder));
        if (place is null)
        {
            place = new FolderSync();
            // The cap is 40 entries: adding a 41st removes the one at index 0. Existing entries
            // are updated in place, not moved, so the oldest is the earliest added, not the least
            // recently used.
            map.Places.Add(place);
            if (map.Places.Count > 40)
            {
                map.Places.RemoveAt(0);
            }
        }
        place.Folder = map.Folder;
        place.SyncEnabled = map.SyncEnabled;
        place.ClearBeforeSync = map.ClearBeforeSync;
        place.LastSyncedUtc = map.LastSyncedUtc;
        place.SyncCompletedUtc = map.SyncCompletedUtc;
        place.Frequency = map.Frequency;
        place.Media = map.Media;
        place.RangeFrom = map.RangeFrom;
        place.RangeTo = map.RangeTo;
        // Copies of the lists are stored, so later edits to the map do not change the saved place.
        place.ExpandedFolders = map.ExpandedFolders?.ToList() ?? new();
        place.ExcludedFiles = map.ExcludedFiles?.ToList() ?? new();
    }

    /// <summary>
    /// Loads the stored settings of the given folder into the map. A folder seen for the first time
    /// gets defaults: manual sync, both media kinds, no range, no sync times and empty lists.
    /// </summary>
    private static void ApplyPlace(LibraryMap map, string folder)
    {
        var place = (map.Places ??= new()).FirstOrDefault(item => SameFolder(item.Folder, folder));
        map.Folder = folder;
        map.SyncEnabled = false;
        if (place is null)
        {
            map.Frequency = SyncFrequency.Manual;
            map.Media = MediaTypeFilter.Both;
            map.ClearBeforeSync = false;
            map.RangeFrom = null;
            map.RangeTo = null;
            map.LastSyncedUtc = null;
            map.SyncCompletedUtc = null;
            map.ExpandedFolders = new();
            map.ExcludedFiles = new();
            return;
        }
        map.Frequency = place.Frequency;
        map.Media = place.Media;
        map.ClearBeforeSync = place.ClearBeforeSync;
        map.RangeFrom = place.RangeFrom;
        map.RangeTo = place.RangeTo;
        map.LastSyncedUtc = place.LastSyncedUtc;
        map.SyncCompletedUtc = place.SyncCompletedUtc;
        // Copied again, so editing the map leaves the stored place as it was.
        map.ExpandedFolders = place.ExpandedFolders?.ToList() ?? new();
        map.ExcludedFiles = place.ExcludedFiles?.ToList() ?? new();
    }

    /// <summary>
    /// Looks up by device id first, then by device name. With no device name the first map is
    /// returned, and the result is null when there are no maps.
    /// </summary>
    private LibraryMap? FindMap()
    {
        var id = SelectedDevice?.Id;
        if (!string.IsNullOrWhiteSpace(id))
        {
            var byId = _libraries.FirstOrDefault(item =>
                string.Equals(item.DeviceId, id, StringComparison.OrdinalIgnoreCase));
            if (byId is not null)
            {
                return byId;
            }
        }
        var name = SelectedDevice?.Name;
        return string.IsNullOrWhiteSpace(name)
            ? _libraries.FirstOrDefault()
            : _libraries.FirstOrDefault(item =>
                string.Equals(item.DeviceName, name, StringComparison.OrdinalIgnoreCase));
    }

    private LibraryMap FindOrCreateMap()
    {
        var map = FindMap();
        if (map is not null)
        {
            // Rewrites the stored id and name to the current device, so the next lookup matches by
            // id.
            if (SelectedDevice is not null)
            {
                map.DeviceId = SelectedDevice.Id;
                map.DeviceName = SelectedDevice.Name;
            }
            if (string.IsNullOrWhiteSpace(map.Folder))
            {
                map.Folder = _localFolder;
            }
            return map;
        }
        // A new map is only added to _libraries here; the caller saves the settings.
        map = new LibraryMap
        {
            DeviceId = SelectedDevice?.Id ?? "",
            DeviceName = string.IsNullOrWhiteSpace(SelectedDevice?.Name) ? "iPhone" : SelectedDevice.Name,
            Folder = _localFolder
        };
        _libraries.Add(map);
        return map;
    }

    /// <summary>
    /// Reads the current folder, unless the cached scan already belongs to it, then filters, sorts
    /// and shows the current page.
    /// </summary>
    private async Task LoadLocalLibraryAsync(bool showDialog)
    {
        // Every call takes a new version number. An older call that finishes its read after a
        // newer one started returns without publishing, and its finally block changes nothing.
        var version = Interlocked.Increment(ref _loadVersion);
        // The token only stops a Task.Run that has not started yet; a read already under way is
        // discarded through the version check instead.
        _loadCancellation?.Cancel();
        _loadCancellation?.Dispose();
        _loadCancellation = new CancellationTokenSource();
        var cancellationToken = _loadCancellation.Token;
        var sameFolder = _localScan is not null &&
                         string.Equals(_localScanKey, _localFolder, StringComparison.OrdinalIgnoreCase);
        // The dialog appears only when asked for, and never on the quiet first load or on a timer
        // refresh.
        var statusDialog = showDialog && !_quietFirstLoad && !_suppressLoadDialog;
        // Without the dialog, the busy state still shows when a new folder fills an empty page.
        if (statusDialog || (!sameFolder && !_suppressLoadDialog &&
                             Photos.Count == 0 && !_quietFirstLoad))
        {
            IsLoading = true;
            ShowLoadDialog = statusDialog;
            LoadDetail = "Loading...";
            MessageTitle = "Reading local folder";
            MessageBody = _localFolder;
            if (statusDialog)
            {
                // Lets the dialog draw before the read blocks for a while.
                PresentLoading();
            }
        }
        else if (_suppressLoadDialog)
        {
            // A timer-driven refresh: keep the page in view while the folder
            // is re-read quietly.
            IsLoading = true;
            ShowLoadDialog = false;
        }
        try
        {
            if (!sameFolder)
            {
                // The folder is read on a pool thread, so the UI keeps responding.
                var scan = await Task.Run(() => LocalLibrary.List(_localFolder, true), cancellationToken);
                if (version != _loadVersion)
                {
                    return;
                }
                _localScan = scan;
                _localScanKey = _localFolder;
            }
            // The cache is set either by an earlier load for the same folder or just above.
            var matching = ArrangeLocal(_localScan!.Where(MatchesLocal));
            // Counts per group header are rebuilt from the filtered list, not from the whole scan.
            _folderCounts.Clear();
            foreach (var group in matching.GroupBy(photo => photo.GroupHeader))
            {
                _folderCounts[group.Key] = CountPhrase(group);
            }
            _catalogCount = matching.Count;
            _catalogComplete = true;
            // If PageSize were 100, 250 matches with page index 5 give index 500. That is past the
            // end, so the page becomes (249)/100 = 2, and photos 200 to 249 are shown.
            var index = Math.Max(0, _pageIndex) * PageSize;
            if (index >= matching.Count && matching.Count > 0)
            {
                _pageIndex = Math.Max(0, (matching.Count - 1) / PageSize);
                index = _pageIndex * PageSize;
            }
            ShowPhotoPage(matching.Skip(index).Take(PageSize).ToList());
            _hasNextPage = index + PageSize < matching.Count;
            _searchingRange = false;
            RebuildOrder();
            RebuildDayGroups();
            ClearSelection();
            QueueWarmOther();
            // An empty result is explained as either a folder that does not exist or filters that
            // hide everything.
            if (Photos.Count == 0)
            {
                if (!Directory.Exists(_localFolder))
                {
                    MessageTitle = "Local folder is not on this PC yet";
                    MessageBody = _localFolder;
                }
                else
                {
                    MessageTitle = "No content to display";
                    MessageBody = "Adjust filters or select a different folder.";
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception caught)
        {
            AppLog.Write(caught.ToString());
            MessageTitle = "Couldn't read the local folder";
            MessageBody = caught.Message;
        }
        finally
        {
            // Only the newest load resets the busy state and raises the change notices, so a stale
            // load cannot end a spinner that belongs to a newer one.
            if (version == _loadVersion)
            {
                IsLoading = false;
                ShowLoadDialog = false;
                _quietFirstLoad = false;
                NotifyPage();
                UpdateStatus();
                NotifyChrome();
                OnPropertyChanged(nameof(ShowFlatPhotos));
                OnPropertyChanged(nameof(ShowGroupedPhotos));
                OnPropertyChanged(nameof(ShowFolderActions));
            }
        }
    }

    /// <summary>
    /// Groups keep the order in which their first photo appears; only the photos inside each group
    /// are sorted by capture time.
    /// </summary>
    private List<PhotoItem> ArrangeLocal(IEnumerable<PhotoItem> photos)
    {
        var list = photos.ToList();
        if (!GroupByDate)
        {
            return OrderByCapture(list);
        }
        var result = new List<PhotoItem>(list.Count);
        foreach (var group in list.GroupBy(photo => photo.GroupHeader))
        {
            result.AddRange(OrderByCapture(group));
        }
        return result;
    }

    // Orders by capture time, oldest or newest first; photos with the same
    // time follow the number at the end of their file name.
    private List<PhotoItem> OrderByCapture(IEnumerable<PhotoItem> photos)
        => (_newestFirst
            ? photos.OrderByDescending(photo => photo.CapturedAt).ThenByDescending(ImageNumber)
            : photos.OrderBy(photo => photo.CapturedAt).ThenBy(ImageNumber)).ToList();

    // The number at the end of a photo's file name, or 0.
    private static int ImageNumber(PhotoItem photo)
    {
        // For example, "IMG_0042.HEIC" gives the stem "IMG_0042"; the loop stops after "0042",
        // which parses as 42. A name with no trailing digits, or with too many to fit an int,
        // gives 0.
        var stem = Path.GetFileNameWithoutExtension(photo.FileName);
        var cut = stem.Length;
        while (cut > 0 && char.IsDigit(stem[cut - 1]))
        {
            cut--;
        }
        return cut < stem.Length && int.TryParse(stem[cut..], out var number) ? number : 0;
    }

    /// <summary>
    /// The media filter Both lets either kind through; the date window and tag filter apply in
    /// every case.
    /// </summary>
    private bool MatchesLocal(PhotoItem photo)
    {
        if (MediaFilter == MediaTypeFilter.Image && photo.Kind != MediaKind.Image)
        {
            return false;
        }
        if (MediaFilter == MediaTypeFilter.Video && photo.Kind != MediaKind.Video)
        {
            return false;
        }
        if (!DateWindow.Contains(photo.CapturedAt))
        {
            return false;
        }
        return MatchesTag(photo);
    }

    // A tag narrows the local library to the photos that carry it, and does
    // nothing to a camera roll.
    private bool MatchesTag(PhotoItem photo)
        => !IsLocalView || string.IsNullOrWhiteSpace(TagFilter)
            || MediaTagStore.HasTag(photo.DevicePath, TagFilter);

    /// <summary>
    /// Called after tags change; the camera roll view ignores tags, so it returns early there.
    /// </summary>
    public void NotifyTagsChanged()
    {
        if (!IsLocalView)
        {
            return;
        }
        // Only the photos on the current page get their tag flags refreshed.
        RefreshTagFlags(Photos);
        // With a tag filter on, re-run the query so newly tagged photos show up.
        if (!string.IsNullOrWhiteSpace(TagFilter))
        {
            _ = LoadLocalLibraryAsync(showDialog: false);
        }
    }

    [RelayCommand]
    private void AddTag(string tag) => TagSelection(tag, MediaTagStore.AddTag);

    [RelayCommand]
    private void RemoveTag(string tag) => TagSelection(tag, MediaTagStore.RemoveTag);

    /// <summary>
    /// Applies the add or remove to every selected photo, then refreshes once rather than once per
    /// photo.
    /// </summary>
    private void TagSelection(string tag, Action<string, string> change)
    {
        foreach (var photo in _selected)
        {
            change(photo.DevicePath, tag);
        }
        NotifyTagsChanged();
    }

    private static void RefreshTagFlags(IEnumerable<PhotoItem> photos)
    {
        foreach (var photo in photos)
        {
            photo.HasTags = MediaTagStore.HasAnyTags(photo.DevicePath);
        }
    }

    // Lets one render pass run so the loading dialog is drawn before the read.
    private static void PresentLoading()
    {
        // Without an application dispatcher, or when called off the UI thread, it returns without
        // waiting.
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher is null || !dispatcher.CheckAccess())
        {
            return;
        }
        var frame = new System.Windows.Threading.DispatcherFrame();
        dispatcher.BeginInvoke(
            System.Windows.Threading.DispatcherPriority.Render,
            new System.Windows.Threading.DispatcherOperationCallback(state =>
            {
                ((System.Windows.Threading.DispatcherFrame)state).Continue = false;
                return null;
            }),
            frame);
        // Runs a nested message loop until the Render-priority callback ends the frame, so pending
        // drawing happens first.
        System.Windows.Threading.Dispatcher.PushFrame(frame);
    }

    /// <summary>
    /// Stopping the previous timer first leaves at most one timer ticking; Manual or disabled sync
    /// leaves none.
    /// </summary>
    private void ArmSyncTimer()
    {
        _syncTimer?.Stop();
        var map = FindMap();
        if (map is null || !map.SyncEnabled || map.Frequency == SyncFrequency.Manual)
        {
            return;
        }
        // Daily and any other frequency fall to one day.
        var interval = map.Frequency switch
        {
            SyncFrequency.Hourly => TimeSpan.FromHours(1),
            SyncFrequency.Weekly => TimeSpan.FromDays(7),
            _ => TimeSpan.FromDays(1)
        };
        _syncTimer = new System.Windows.Threading.DispatcherTimer { Interval = interval };
        // Each tick only asks for a pass; a pass still running from the last tick makes
        // RunSyncAsync skip it.
        _syncTimer.Tick += (_, _) => RunSyncAsync();
        _syncTimer.Start();
    }

    // Starts a sync pass unless one is already running.
    private async Task RunSyncAsync()
    {
        // A pass needs a license and no pass already under way.
        if (!IsLicensed || (_syncRun is { IsCompleted: false }))
        {
            return;
        }
        var map = FindMap();
        var device = SelectedDevice;
        if (map is null || !map.SyncEnabled || device is null || IsDownloading)
        {
            return;
        }
        // Clears any earlier request to stop, so the new pass is not halted right away.
        _syncStop = false;
        var run = SyncPassAsync(map, device);
        _syncRun = run;
        try
        {
            await run;
        }
        finally
        {
            // The field is cleared only if it still holds this pass, so a newer pass stored there
            // stays recorded.
            if (ReferenceEquals(_syncRun, run))
            {
                _syncRun = null;
            }
        }
    }
}
