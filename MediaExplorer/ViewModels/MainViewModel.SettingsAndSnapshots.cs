/*
 * Handles the shell's local-deletion Undo, sync exclusions, device labelling and disconnects,
 * settings changes, page snapshots and background warming of whichever side is not on show. Undo
 * is offered only while `_recoverable` has entries and `_recoverScope` still equals
 * `RecoverScope()`, so any change of folder, page or view hides it. Page snapshots in `_localView`
 * and `_deviceView` are keyed by `ViewKey` and reused by `RestoreView` only while that key still
 * matches. Warming tasks carry a `_warmVersion` stamp and stop at their next check once a newer
 * one starts. `_localScan` and `_localScanKey` cache one folder listing that both the warm path
 * and a reload can reuse.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MediaExplorer.Models;
using MediaExplorer.Services;

namespace MediaExplorer.ViewModels;

/// <summary>
/// State for the shell: the connected phone, its library, and the pages shown in the centre.
/// Only one page is ever on screen.
/// </summary>
public partial class MainViewModel : ObservableObject, IDisposable
{
    /// <summary>Restore the most recent deletions made from the local view from the Recycle Bin.</summary>
    [RelayCommand(CanExecute = nameof(CanRecoverRecent))]
    private async Task RecoverRecentAsync()
    {
        // Name the items that were listed; if none were, name every recoverable item once.
        if (!CanRecoverRecent()) return;
        // Listed entries are named first; for example, with three recoverable entries of which two
        // are Listed, the prompt names just those two. Only when none is listed does it fall back
        // to every name, with duplicates dropped ignoring case.
        var latest = _recoverable.Where(item => item.Listed).Select(item => item.Name).ToList();
        if (latest.Count == 0)
            latest = _recoverable.Select(item => item.Name).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

        // If the user declines, nothing is restored and the Undo offer stays as it was.
        if (!_prompts.ConfirmRecover(latest)) return;

        List<string> restored;
        // Every recoverable path is sent, not only the listed ones, and the returned list is taken
        // as the paths that actually came back.
        try { restored = RecycleBin.Restore(_recoverable.Select(item => item.Path).ToList()); }
        catch (Exception ex)
        {
            // On failure `_recoverable` is left untouched, so the Undo offer still stands; the
            // full exception is logged and only its message is shown.
            AppLog.Write(ex.ToString());
            _prompts.ShowError(ex.Message);
            return;
        }
        // Drop what came back, matched by path.
        var restoredSet = new HashSet<string>(restored, StringComparer.OrdinalIgnoreCase);
        // Entries that did not come back stay in the list, so a later Undo can try them again
        // while the scope still matches.
        _recoverable.RemoveAll(item => restoredSet.Contains(item.Path));
        // `CanRecoverRecent` reads the list's count, so the button must be re-evaluated after
        // entries are removed.
        RecoverRecentCommand.NotifyCanExecuteChanged();

        // When nothing came back, an error is shown and the folder is not re-read.
        if (restored.Count == 0)
        {
            _prompts.ShowError("Couldn't find those items in the Recycle Bin.");
            return;
        }
        // On a partial restore the leftovers are reported, but the reload below still runs for the
        // items that did return.
        if (_recoverable.Count > 0)
            _prompts.ShowError("Some items could not be recovered from the Recycle Bin.");

        // Re-read the folder so the restored items show again.
        _localScan = null;
        // Clearing the key as well as the scan stops the cached listing from being reused for this
        // folder.
        _localScanKey = null;
        await LoadLocalLibraryAsync(false);
    }

    /// <summary>The Undo button lives only as long as the view it was offered in.</summary>
    private void ExpireUndo()
    {
        // Returning early here avoids raising CanExecuteChanged when no offer was ever made.
        if (_recoverable.Count == 0 && _recoverScope.Length == 0) return;
        _recoverable.Clear();
        _recoverScope = "";
        RecoverRecentCommand.NotifyCanExecuteChanged();
    }

    /// <summary>Keys recorded under which the photo's sync tag might appear.</summary>
    private static IEnumerable<string> TagKeys(PhotoItem photo)
    {
        // The photo's own device path is always the first key.
        yield return photo.DevicePath;
        // Only a still image can have a paired video key.
        if (photo.Kind != MediaKind.Image) yield break;
        // For a device path ending in IMG_0001.HEIC, the second key is the same folder's
        // IMG_0001.MOV.
        var folder = Path.GetDirectoryName(photo.DevicePath);
        var baseName = Path.GetFileNameWithoutExtension(photo.DevicePath);
        if (!string.IsNullOrEmpty(folder) && !string.IsNullOrEmpty(baseName))
            yield return Path.Combine(folder, baseName + ".MOV");
    }

    /// <summary>
    /// The scope comparison hides Undo after a change of folder, page, filter, dates, tag or
    /// grouping, even though `_recoverable` may still hold entries.
    /// </summary>
    private bool CanRecoverRecent() =>
        IsLocalView && _recoverable.Count > 0 && !IsDeleting && !IsDownloading
        && string.Equals(_recoverScope, RecoverScope(), StringComparison.OrdinalIgnoreCase);

    /// <summary>Which folder, page and view the Undo offer was made in.</summary>
    private string RecoverScope() => string.Join("|",
        _localFolder, _pageIndex, MediaFilter, _dateFrom?.ToString("yyyyMMdd"),
        _dateTo?.ToString("yyyyMMdd"), TagFilter ?? "", GroupByDate ? "1" : "0");

    /// <summary>Keep the given photos out of the folder's sync; an image's live-photo video goes with it.</summary>
    private void ExcludeFromSync(IReadOnlyList<PhotoItem> photos)
    {
        // Without a map, nothing is recorded.
        var map = FindMap();
        if (map is null || photos.Count == 0) return;
        // The list may arrive null, and `RememberExclusion` dereferences it without checking, so
        // it is created here first.
        map.ExcludedFiles ??= [];
        foreach (var photo in photos)
        {
            // Exclusions are stored by file name; `IsExcludedFromSync` later matches them against
            // `FileName`, ignoring case.
            RememberExclusion(map, photo.FileName);
            if (photo.Kind == MediaKind.Image)
            {
                // Excluding IMG_0001.HEIC also records IMG_0001.MOV.
                var baseName = Path.GetFileNameWithoutExtension(photo.FileName);
                if (!string.IsNullOrEmpty(baseName)) RememberExclusion(map, baseName + ".MOV");
            }
        }
        // The map is recorded and settings are saved once for the whole batch, not once per photo.
        RememberPlace(map);
        SaveSettings();
    }

    /// <summary>
    /// Precondition: `ExcludedFiles` is non-null. Blank names and names already present (ignoring
    /// case) are skipped, so each name appears in the list only once.
    /// </summary>
    private static void RememberExclusion(LibraryMap map, string fileName)
    {
        if (string.IsNullOrWhiteSpace(fileName)) return;
        if (map.ExcludedFiles!.Any(name => string.Equals(name, fileName, StringComparison.OrdinalIgnoreCase))) return;
        map.ExcludedFiles.Add(fileName);
    }

    /// <summary>
    /// Matching ignores case, the same way `RememberExclusion` does.
    /// </summary>
    private static bool IsExcludedFromSync(LibraryMap map, PhotoItem photo)
    {
        // A null list is replaced with an empty one so the search below can run; the answer is
        // then false.
        map.ExcludedFiles ??= [];
        return map.ExcludedFiles.Any(name => string.Equals(name, photo.FileName, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Forget the listing and the cached copy of a deleted photo.</summary>
    private void RemovePhoto(PhotoItem photo)
    {
        // The photo's own path is always dropped, whatever its kind.
        Drop(photo.DevicePath);
        // A live photo is two files — drop the video half too.
        if (photo.Kind != MediaKind.Image) return;
        // The companion path trims any trailing backslash before adding one: a directory ending in
        // a backslash plus IMG_0002 gives one separator, then IMG_0002.MOV.
        var dir = Path.GetDirectoryName(photo.DevicePath);
        var name = Path.GetFileNameWithoutExtension(photo.DevicePath);
        // Without a directory or a base name there is no companion path to build, so only the
        // photo itself is dropped.
        if (string.IsNullOrEmpty(dir) || string.IsNullOrEmpty(name)) return;
        Drop(dir.TrimEnd('\\') + "\\" + name + ".MOV");
    }

    private void Drop(string devicePath)
    {
        _removedPaths.Add(devicePath);    // stale lists still being read keep out of the page
        _camera.DropCached(devicePath);   // and the paged list built from the old ones
        // The loop walks backwards so that RemoveAt does not skip the entry after a removed one,
        // and every match (ignoring case) is removed.
        for (var i = Photos.Count - 1; i >= 0; i--)
            if (string.Equals(Photos[i].DevicePath, devicePath, StringComparison.OrdinalIgnoreCase))
                Photos.RemoveAt(i);
    }

    /// <summary>Label the connected device once the phone has reported its name.</summary>
    private void ApplyDeviceLabel(ConnectedDevice device)
    {
        // An iPad is told by its name; otherwise the kind the camera service reports is used.
        _rollKind = device.Name.Contains("iPad", StringComparison.OrdinalIgnoreCase) ? "iPad" : _camera.ConnectedKind;
        // RollTitle depends on `_rollKind`, so it is refreshed as soon as the kind is set.
        OnPropertyChanged(nameof(RollTitle));
        // The camera service's label can differ from the name the device was listed under.
        var name = _camera.DeviceLabel;
        // With no label, or one equal to the current name, nothing else changes.
        if (string.IsNullOrWhiteSpace(name) || device.Name == name) return;

        device.Name = name;
        var map = FindMap();
        // Settings are written only when the stored name really differs (compared ordinally), so
        // repeated warms do not rewrite them.
        if (map is not null && !string.Equals(map.DeviceName, name, StringComparison.Ordinal))
        {
            map.DeviceName = name;
            SaveSettings();
        }
        // Raised only after both the device and its stored map carry the new name.
        DeviceLabelChanged?.Invoke(this, EventArgs.Empty);
        // The new label may name an iPad — settle the kind now it's known.
        if (name.Contains("iPad", StringComparison.OrdinalIgnoreCase))
        {
            // The iPad check above read the old name, so a label that reveals an iPad is applied
            // again here.
            _rollKind = "iPad";
            OnPropertyChanged(nameof(RollTitle));
        }
    }

    public void ApplySettings(SettingsDraft draft)
    {
        // Every difference is measured before any property is assigned, because the assignments
        // below overwrite the values being compared.
        var plugInChanged = PlugInAction != draft.PlugInAction;
        var sizeChanged = ViewSize != draft.DefaultViewSize;
        var filterChanged = MediaFilter != draft.DefaultMediaFilter;
        var pageChanged = PageSize != draft.DefaultPageSize;
        var groupingChanged = GroupByDate != draft.DefaultGroupByDate;
        var orderChanged = _newestFirst != draft.DefaultNewestFirst;
        var prefetchChanged = MaxPrefetch != draft.MaxPrefetch;
        var dateRangeChanged = DefaultDateRange != draft.DefaultDateRange;
        var previousDefaultFolder = _defaultLocalFolder;
        // A blank default folder falls back to the built-in folder, so the default is never empty.
        var newDefaultFolder = NormalizeFolder(draft.DefaultLocalFolder);
        if (string.IsNullOrWhiteSpace(newDefaultFolder))
            newDefaultFolder = LocalLibrary.BuiltInFolder();
        // The folder follow-up runs below only when the normalised default really moved.
        var localFolderChanged = !SameFolder(previousDefaultFolder, newDefaultFolder);

        // Applying a setting moves its own control, which would otherwise save and
        // reload the page for every field it touches.
        _suspendSettings = true;
        try
        {
            PlugInAction = draft.PlugInAction;
            DefaultViewSize = draft.DefaultViewSize;
            DefaultMediaFilter = draft.DefaultMediaFilter;
            DefaultPageSize = draft.DefaultPageSize;
            DefaultGroupByDate = draft.DefaultGroupByDate;
            DefaultNewestFirst = draft.DefaultNewestFirst;
            PlayVideoAutomatically = draft.PlayVideoAutomatically;
            DefaultDateRange = draft.DefaultDateRange;
            MaxPrefetch = draft.MaxPrefetch;
            // Any unrecognised log level becomes Normal.
            _logLevel = draft.LogLevel is "Error" or "Detailed" or "Normal" ? draft.LogLevel : "Normal";
            // Retention is held to 0, 7, 30 or 90 days; any other value becomes 30.
            _logRetentionDays = draft.LogRetentionDays is 0 or 7 or 30 or 90 ? draft.LogRetentionDays : 30;
            _defaultLocalFolder = newDefaultFolder;
            AppLog.Configure(_logLevel, _logRetentionDays);

            // Whenever the current view value differs from the new default, it is brought into
            // line with that default.
            if (sizeChanged) ViewSize = draft.DefaultViewSize;
            if (filterChanged) MediaFilter = draft.DefaultMediaFilter;
            if (pageChanged) PageSize = draft.DefaultPageSize;
            if (groupingChanged) GroupByDate = draft.DefaultGroupByDate;
            // A new order restarts at the first page and drops both snapshots, so a page cut in
            // the old order is never restored.
            if (orderChanged)
            {
                _newestFirst = draft.DefaultNewestFirst;
                OnPropertyChanged(nameof(NewestFirst));
                OnPropertyChanged(nameof(OrderLabel));
                OnPropertyChanged(nameof(OrderToolTip));
                _camera.UseNewestFirst(_newestFirst);
                _pageIndex = 0;
                DropViewCaches();
            }
        }
        finally
        {
            // Runs even if an assignment throws, so later control changes save normally again.
            _suspendSettings = false;
        }
        // Settings are saved once for the whole draft.
        SaveSettings();

        if (localFolderChanged)
        {
            var map = FindMap();
            // The current folder follows the new default only when it is unset, equals the old
            // default, or is an unused legacy folder; a folder the user picked is kept.
            if (map is null || string.IsNullOrWhiteSpace(map.Folder) || SameFolder(map.Folder, previousDefaultFolder) || IsUnusedLegacyFolder(map.Folder))
            {
                if (map is not null) map.Folder = _defaultLocalFolder;
                EnsureFolderExists(_defaultLocalFolder);
                UpdateLocalFolder(IsLocalView);
            }
        }
        // A size change tells listeners that the current thumbnails no longer fit.
        if (sizeChanged) ThumbnailsInvalidated?.Invoke(this, EventArgs.Empty);
        // Prefetch restarts with the new limit only while the catalogue is still incomplete and
        // nothing else is using the phone.
        if (prefetchChanged && SelectedDevice is not null && !_catalogComplete && !IsLoading && !IsDeleting)
            StartPrefetch(_loadVersion);

        if (plugInChanged)
        {
            // Reconnecting reloads the page itself, so the else-branches below never run alongside
            // it and the page is not loaded twice.
            ApplyPlugInChoice(reconnect: true);
        }
        else if (dateRangeChanged)
        {
            ApplyDefaultDateRange(reload: true);
        }
        else if (filterChanged || pageChanged || orderChanged)
        {
            // The visible side is reloaded without awaiting; it shows the load dialog.
            if (!IsLocalView) _ = LoadCameraRollAsync(showDialog: true);
            else _ = LoadLocalLibraryAsync(showDialog: true);
        }
    }

    /// <summary>
    /// On the local page a missing folder is created and read again; otherwise the
    /// camera roll is refreshed. Does nothing while unlicensed.
    /// </summary>
    [RelayCommand]
    private void EmptyAction()
    {
        // While unlicensed, the action does nothing at all.
        if (!IsLicensed)
        {
            return;
        }
        // On the local view, a missing folder is created before it is read.
        if (IsLocalView && !Directory.Exists(_localFolder))
        {
            try { Directory.CreateDirectory(_localFolder); }
            catch (Exception ex)
            {
                // Failure is logged and shown in the page's message area instead of loading.
                AppLog.Write("Couldn't create the local folder: " + ex.Message);
                MessageTitle = "Couldn't create the folder";
                MessageBody = ex.Message;
                NotifyChrome();
                return;
            }
            // The cached listing is dropped so the new, empty folder is listed fresh.
            _localScan = null;
            _localScanKey = null;
            _ = LoadLocalLibraryAsync(showDialog: true);
            return;
        }

        // In every other case the camera roll is refreshed without awaiting.
        _ = RefreshRollAsync();
    }

    /// <summary>Reveal the local folder in Explorer, creating it first if needed.</summary>
    public void OpenLocalFolder()
    {
        try
        {
            // CreateDirectory also succeeds when the folder already exists; shell execution then
            // hands the folder path to Windows to open.
            Directory.CreateDirectory(_localFolder);
            Process.Start(new ProcessStartInfo { FileName = _localFolder, UseShellExecute = true });
            NotifyChrome();
        }
        catch (Exception ex)
        {
            // Failures are only logged; the user gets no message.
            AppLog.Write("Couldn't open the local folder: " + ex.Message);
        }
    }

    /// <summary>Re-read the visible page, whichever folder it is.</summary>
    private void ReloadVisiblePage()
    {
        // A device reload needs a selected device, a roll already loaded for it, and no delete in
        // progress.
        if (IsLocalView) _ = LoadLocalLibraryAsync(false);
        else if (SelectedDevice is not null && _loadedForDeviceId is not null && !IsDeleting)
            _ = LoadCameraRollAsync();
    }

    private void OnDeviceDisconnected(object? sender, string deviceId)
    {
        // The event can arrive off the UI thread, so the work is queued to the dispatcher; with no
        // application running, it is dropped.
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher is null) return;
        dispatcher.BeginInvoke(() =>
        {
            // A disconnect from any device other than the selected one is ignored.
            if (!string.Equals(SelectedDevice?.Id, deviceId, StringComparison.OrdinalIgnoreCase)) return;

            AppLog.Write("Device removed: " + deviceId);
            _autoNotBeforeUtc = DateTime.UtcNow.AddSeconds(8);
            _presentId = null;
            _phonePresent = false;
            OnPropertyChanged(nameof(PhoneConnected));
            PublishSyncCompleted();
            // The release is not awaited.
            _ = _camera.ReleaseAsync();
            // With this cleared, `ReloadVisiblePage` no longer reloads the device side.
            _loadedForDeviceId = null;

            // On the local view, only the status changes; the folder's listing stays on screen.
            if (IsLocalView)
            {
                // Keep the folder on show — only the quick action and the tab reflect the phone.
                UpdateStatus();
                return;
            }

            // The device view is cleared, including removals remembered against the old listing,
            // before the connect prompt is shown.
            CancelLoad();
            IsLoading = false;
            _removedPaths.Clear();
            Photos.ReplaceAll([]);
            ShowConnect();
        });
    }

    /// <summary>Nothing is plugged in — say what to do and clear any leftover listing.</summary>
    private void ShowConnect()
    {
        IsLoading = false;
        MessageTitle = "Connect your iPhone";
        MessageBody = ConnectHelp;
        StatusText = "No device connected";
        // Nothing stays selected once the listing is gone.
        SetSelection([]);
    }

    /// <summary>The phone has arrived under a mode that keeps it away from this app.</summary>
    private void ShowArrivalMessage()
    {
        IsLoading = false;
        // OpenInMediaExplorer, like any other unlisted choice, falls back to the generic connect
        // help.
        var (title, body) = PlugInAction switch
        {
            DevicePlugInAction.OpenInFileExplorer =>
                ("Open the iPhone in File Explorer",
                 "Windows will open the phone's files when it is plugged in. Close that window before browsing here, or open Settings and choose Open in Media Explorer."),
            DevicePlugInAction.ImportWithPhotos =>
                ("Import with Photos",
                 "Unplug the iPhone and plug it in again so Photos can import. To browse the camera roll here instead, open Settings and choose Open in Media Explorer."),
            DevicePlugInAction.TakeNoAction =>
                ("Windows will leave the iPhone alone",
                 "Nothing else opens the phone, so it can stay connected. Open Settings and choose Open in Media Explorer, or tap Refresh to open the camera roll this time."),
            DevicePlugInAction.AskWindows =>
                ("Windows will ask what to do",
                 "Use the notification that says Choose what to do with this device. To skip that and show the camera roll here, open Settings and choose Open in Media Explorer."),
            _ => ("Connect your iPhone", ConnectHelp),
        };
        MessageTitle = title;
        MessageBody = body;
        // The status names the plugged-in device when one is selected.
        StatusText = SelectedDevice is null ? "No device connected" : $"{SelectedDevice.Name} is plugged in";
    }

    /// <summary>Write the plug-in choice back so it takes effect without a restart, and
    /// optionally re-open the phone under the new mode.</summary>
    private void ApplyPlugInChoice(bool reconnect)
    {
        // A failure to apply the choice is logged, and the rest still runs.
        try { PhoneAutoPlay.Apply(PlugInAction); }
        catch (Exception ex) { AppLog.Write(ex.ToString()); }
        OnPropertyChanged(nameof(SuppressAutoPlayPrompt));

        // Without reconnect, only the stored choice and the AutoPlay prompt flag change.
        if (!reconnect) return;
        // The running load, the phone session and the listing are dropped before the phone is
        // reopened under the new mode.
        CancelLoad();
        _ = _camera.ReleaseAsync();
        Photos.ReplaceAll([]);
        _loadedForDeviceId = null;
        switch (PlugInAction)
        {
            case DevicePlugInAction.OpenInMediaExplorer:
                // Without a selected device there is nothing to load, so the connect prompt is
                // shown instead.
                if (SelectedDevice is not null) _ = LoadCameraRollAsync(showDialog: false);
                else ShowConnect();
                break;
            case DevicePlugInAction.OpenInFileExplorer:
                PhoneFolder.TryOpenInExplorer();
                ShowArrivalMessage();
                break;
            default:
                ShowArrivalMessage();
                break;
        }
    }

    /// <summary>Every still photo and video on the phone, for the export window.</summary>
    public async Task<IReadOnlyList<PhotoItem>> ListCatalogAsync(
        IProgress<string>? progress, CancellationToken cancellationToken)
    {
        CancelPrefetch(); // the two must not read the same MTP connection
        // The finally block also runs on cancellation or failure, so the prefetch resumes in every
        // case.
        try { return await _camera.ListCatalogAsync(progress, cancellationToken); }
        finally
        {
            // Resume the prefetch if the catalogue is still incomplete.
            if (SelectedDevice is not null && !_catalogComplete && !IsDownloading && !IsDeleting && !IsLoading)
                StartPrefetch(_loadVersion);
        }
    }

    /// <summary>Remember the grid and page being left so coming back is instant.</summary>
    private void RememberView(bool local)
    {
        // A page still loading is not saved, so a half-built listing is never restored.
        if (IsLoading) return;
        var slot = local ? _localView : _deviceView;
        slot.Key = ViewKey(local);
        // A copy is taken, so later changes to Photos do not alter the snapshot.
        slot.Photos = [.. Photos];
        slot.PageIndex = _pageIndex;
        slot.HasNext = _hasNextPage;
        slot.CatalogCount = _catalogCount;
        slot.CatalogComplete = _catalogComplete;
    }

    /// <summary>
    /// Show a snapshot instead of reading the folder, reconnecting and loading the page
    /// over again, as long as nothing about the view has changed since it was taken.
    /// </summary>
    private bool RestoreView(bool local)
    {
        var slot = local ? _localView : _deviceView;
        // An empty snapshot, or one whose key no longer matches, returns false and the caller must
        // load normally.
        if (slot.Photos.Count == 0 || !string.Equals(slot.Key, ViewKey(local), StringComparison.OrdinalIgnoreCase))
            return false;

        _pageIndex = slot.PageIndex;
        _hasNextPage = slot.HasNext;
        _catalogCount = slot.CatalogCount;
        _catalogComplete = slot.CatalogComplete;
        // A restored page is complete, so any range search in progress is ended.
        _searchingRange = false;
        Photos.ReplaceAll(slot.Photos);
        // Order and day groups are rebuilt from the restored photos, and the old selection is
        // cleared because it belonged to another listing.
        RebuildOrder();
        RebuildDayGroups();
        ClearSelection();

        IsLoading = false;
        ShowLoadDialog = false;
        NotifyPage();
        UpdateStatus();
        NotifyChrome();
        OnPropertyChanged(nameof(ViewSideLabel));
        OnPropertyChanged(nameof(ShowFlatPhotos));
        OnPropertyChanged(nameof(ShowGroupedPhotos));
        OnPropertyChanged(nameof(ShowFolderActions));
        // Once this side is shown, the other side is warmed.
        QueueWarmOther();   // and the other side once this one has settled
        return true;
    }

    /// <summary>Names what a page snapshot was cut from — any change to which photos are in
    /// view since it was taken makes it unusable.</summary>
    private string ViewKey(bool local)
    {
        var order = _newestFirst ? "newest" : "oldest";
        // Missing dates format as empty segments; any change to dates, filter, order, page size,
        // folder or device gives a new key.
        var lens = $"{_dateFrom:yyyyMMdd}|{_dateTo:yyyyMMdd}|{MediaFilter}|{order}|{PageSize}";
        return local
            ? $"local|{_localFolder}|{lens}"
            : $"device|{SelectedDevice?.Id}|{lens}";
    }

    /// <summary>Forget both page snapshots so a stale page is never restored.</summary>
    private void DropViewCaches()
    {
        // Both keys are blanked as well as the photos being emptied, so `RestoreView` fails on
        // both checks.
        _deviceView.Key = "";
        _deviceView.Photos.Clear();
        _localView.Key = "";
        _localView.Photos.Clear();
    }

    /// <summary>
    /// Incrementing the version makes any earlier warm task stop at its next check.
    /// </summary>
    private void QueueWarmOther() => _ = WarmOtherAsync(IsLocalView, ++_warmVersion);

    /// <summary>Read the other side's first page and keep it, so the arrow between folders
    /// is instant too. Nothing is shown from it until the user looks that way.</summary>
    private async Task WarmOtherAsync(bool localNow, int version)
    {
        try
        {
            // Warm whichever side is not on show.
            if (localNow) await WarmDevicePageAsync(version);
            else await WarmLocalPageAsync(version);
        }
        catch (Exception ex) { AppLog.Detail("Pre-cache stopped: " + ex.Message); }
    }

    /// <summary>The local photos with their chosen sort and date range, first page only.</summary>
    private async Task WarmLocalPageAsync(int version)
    {
        // With no folder on disk, nothing is warmed.
        if (string.IsNullOrWhiteSpace(_localFolder) || !Directory.Exists(_localFolder)) return;
        // A snapshot that already matches needs no work.
        if (_localView.Photos.Count > 0 && string.Equals(_localView.Key, ViewKey(true), StringComparison.OrdinalIgnoreCase))
            return;

        var folder = _localFolder;
        // The cached listing is reused only when it was taken for this same folder.
        var all = _localScan is not null && string.Equals(_localScanKey, folder, StringComparison.OrdinalIgnoreCase)
            ? _localScan
            : null;
        if (all is null)
        {
            all = await Task.Run(() => LocalLibrary.List(folder, true));
            // After the await, the task stops if a newer warm has started or the user has moved to
            // the local side, where the visible load takes over.
            if (version != _warmVersion || IsLocalView) return;
            _localScan = all;
            _localScanKey = folder;
        }
        if (version != _warmVersion || IsLocalView) return;

        // The same filter and sort as the real page are used, and only the first PageSize photos
        // are kept.
        var ordered = ArrangeLocal(all.Where(MatchesLocal)).ToList();
        var first = ordered.Take(PageSize).ToList();
        if (first.Count == 0 || version != _warmVersion || IsLocalView) return;

        _localView.Key = ViewKey(true);
        _localView.Photos = first;
        _localView.PageIndex = 0;
        // HasNext is true only when photos remain past the first page; the catalogue counts as
        // complete because the whole folder was listed.
        _localView.HasNext = ordered.Count > first.Count;
        _localView.CatalogCount = ordered.Count;
        _localView.CatalogComplete = true;
        // Falls back to 160 pixels when ThumbnailPixels is not positive.
        var pixels = ThumbnailPixels > 0 ? ThumbnailPixels : 160;
        foreach (var photo in first)
        {
            if (version != _warmVersion || IsLocalView) return;
            // Thumbnails are requested one at a time, and the version is checked between them.
            await RequestThumbnailAsync(photo, pixels);
        }
    }

    /// <summary>
    /// The phone's first page of thumbnails, read in the background behind the page being
    /// looked at. Stops quietly if the phone is busy or the user isn't near it.
    /// </summary>
    private async Task WarmDevicePageAsync(int version)
    {
        var device = SelectedDevice;
        // Nothing is warmed when the phone is absent or already busy syncing, loading or
        // downloading.
        if (device is null || !_phonePresent || IsSyncing || IsLoading || IsDownloading) return;
        if (_deviceView.Photos.Count > 0 && string.Equals(_deviceView.Key, ViewKey(false), StringComparison.OrdinalIgnoreCase))
            return;

        // Progress is discarded and the call cannot be cancelled; staleness is checked only after
        // it returns.
        var page = await _camera.LoadCameraRollAsync(
            device.Id, 0, PageSize, MediaFilter, DateWindow,
            new Progress<string>(_ => { }), CancellationToken.None);
        // The page is discarded if it is stale, the user went back to the device, the phone is
        // locked or the page is empty.
        if (version != _warmVersion || !IsLocalView || page.PhoneLocked || page.Photos.Count == 0) return;

        var first = page.Photos.ToList();
        _deviceView.Key = ViewKey(false);
        _deviceView.Photos = first;
        _deviceView.PageIndex = 0;
        // Next stays possible while the catalogue is incomplete, since later pages may still turn
        // up.
        _deviceView.HasNext = page.HasMore || !page.CatalogComplete;
        _deviceView.CatalogCount = page.CachedCount;
        _deviceView.CatalogComplete = page.CatalogComplete;

        // Put the thumbnails into the shared cache, one at a time in screen order, so
        // coming back has no wait — and stop the moment the user leaves for the local side.
        var pixels = ThumbnailPixels > 0 ? ThumbnailPixels : 160;
        foreach (var photo in first)
        {
            if (version != _warmVersion || !IsLocalView) return;
            await RequestThumbnailAsync(photo, pixels);
        }
    }

    /// <summary>
    /// Describe the phone's USB link off the UI thread and keep the answer for the tooltip.
    /// </summary>
    private async Task ProbeLinkAsync()
    {
        string description;
        // The description is read on a pool thread; a failure leaves the tooltip as it was.
        try { description = await Task.Run(UsbLink.Describe); }
        catch (Exception ex) { AppLog.Detail("USB link check failed: " + ex.Message); return; }
        if (!_phonePresent) return;     // unplugged while it was asking
        // The tooltip text is stored, then its binding is refreshed.
        LinkToolTip = description;
        OnPropertyChanged(nameof(LinkToolTip));
    }

    /// <summary>Open the phone's session so the first thumbnail is instant. Harmless to miss —
    /// the thumbnail read opens it anyway.</summary>
    private async Task WarmDeviceAsync(ConnectedDevice device)
    {
        try
        {
            await _camera.WarmConnectionAsync(device.Id);
            // Warming can tell us the real name — "Apple iPhone".
            if (!string.Equals(SelectedDevice?.Id, device.Id, StringComparison.OrdinalIgnoreCase)) return;
            // The label is applied only if this device is still the selected one after the await.
            ApplyDeviceLabel(device);
        }
        catch (Exception ex)
        {
            // The thumbnail read will reconnect on its own, so this costs only the head start.
            AppLog.Write("Background connect failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Always shows the load dialog when a load starts.
    /// </summary>
    public void SetLocalFolder(string folder) => SwitchLocalFolder(folder, true);

    /// <summary>
    /// Move to <paramref name="folder"/>: lock the vault, remember the old place, apply the
    /// new one and load it when the local view is showing.
    /// </summary>
    public LibraryMap SwitchLocalFolder(string folder, bool showDialog = false)
    {
        // A blank folder changes nothing and returns a copy of the current place.
        if (string.IsNullOrWhiteSpace(folder)) return CurrentLibrary();
        // Surrounding spaces and quotes are removed, as on a pasted path that was wrapped in
        // quotes.
        folder = folder.Trim().Trim('"');
        var map = FindOrCreateMap();
        // Choosing the folder already in use does nothing beyond returning the copy.
        if (!SameFolder(folder, _localFolder))
        {
            // The vault is locked before the place changes; RememberPlace runs both before
            // ApplyPlace and after sync is switched off.
            FolderVault.Lock();
            RememberPlace(map);
            ApplyPlace(map, folder);
            map.SyncEnabled = false;
            RememberPlace(map);
            // `_localFolder` is taken from the map rather than from the argument.
            _localFolder = map.Folder;
            // The Undo scope includes the folder, so the offer expires here.
            ExpireUndo();
            _localScan = null;
            _localScanKey = null;
            _localView.Key = "";
            _syncStop = true;
            OnPropertyChanged(nameof(LocalFolderLabel));
            OnPropertyChanged(nameof(IsSyncOn));
            OnPropertyChanged(nameof(IsVaultOn));
            PublishSyncCompleted();
            SaveSettings();
            ArmSyncTimer();
            ClearVaultSessionMessage();
            // Try the session password first when the new folder is a locked vault.
            if (IsLocalView && FolderVault.IsEnabled(_localFolder) && !FolderVault.IsUnlocked(_localFolder) && FolderVault.HasSessionPassword)
                _prompts.TrySessionUnlockVault(_localFolder, CompleteVaultUnlockAsync);
            else if (IsLocalView) _ = LoadLocalLibraryAsync(showDialog);
        }
        // Returned as a copy built from the current map.
        return CurrentLibrary();
    }

    /// <summary>A copy of the current folder's place.</summary>
    public LibraryMap CurrentLibrary()
    {
        var map = FindOrCreateMap();
        // A new object is built, with a fresh copy of ExpandedFolders, so changes made by the
        // caller never reach the stored map; Folder comes from `_localFolder`.
        return new LibraryMap
        {
            DeviceId = map.DeviceId, DeviceName = map.DeviceName, Folder = _localFolder,
            SyncEnabled = map.SyncEnabled, Frequency = map.Frequency, Media = map.Media,
            RangeFrom = map.RangeFrom, RangeTo = map.RangeTo,
            ClearBeforeSync = map.ClearBeforeSync, ConvertHeicToJpeg = map.ConvertHeicToJpeg,
            LastSyncedUtc = map.LastSyncedUtc, SyncCompletedUtc = map.SyncCompletedUtc,
            ExpandedFolders = map.ExpandedFolders?.ToList() ?? [],
        };
    }
}
