/*
 * Loads the selected device's camera roll one page at a time into Photos, then reads device facts,
 * fills thumbnails and keeps a background catalog prefetch running, and also deletes items from
 * the device or from disk. Each device load increments _loadVersion and replaces
 * _loadCancellation, and the code checks the version again after every await, so when a newer load
 * or a device switch starts, older continuations stop without touching the UI. Once a page is
 * shown, BeginDeviceInfo reads device facts once per device and then StartPrefetch runs
 * PrefetchAsync. PrefetchAsync keeps growing the cached catalog, updates the page counters, and
 * refreshes a short current page from the cache. Deletion removes items one at a time, collects
 * the failures, and reloads the current page afterwards.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MediaExplorer.Helpers;
using MediaExplorer.Models;
using MediaExplorer.Services;

namespace MediaExplorer.ViewModels;

public partial class MainViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// The local view hands off to LoadLocalLibraryAsync, and having no device opens the connect
    /// prompt. Otherwise this cancels prefetch and any earlier load, loads the page at _pageIndex
    /// through _camera, and then handles the locked, empty and error cases.
    /// </summary>
    private async Task LoadCameraRollAsync(bool showDialog = false)
    {
        if (IsLocalView) { await LoadLocalLibraryAsync(showDialog); return; }
        ConnectedDevice? device = SelectedDevice;
        if (device is null) { ShowConnect(); return; }
        CancelPrefetch();
        // The version is captured by the closures below and compared after each await; a mismatch
        // means a newer load owns the UI.
        int version = ++_loadVersion;
        // The previous load's token is cancelled before its source is replaced, so its pending
        // awaits end with OperationCanceledException.
        _loadCancellation?.Cancel();
        _loadCancellation?.Dispose();
        _loadCancellation = new CancellationTokenSource();
        CancellationToken cancellation = _loadCancellation.Token;
        _loadedForDeviceId = device.Id;
        // Used in finally to keep the load dialog on screen for at least 450 ms.
        DateTime dialogShownAt = DateTime.UtcNow;
        if (showDialog && !_quietFirstLoad && !_suppressLoadDialog) { ShowLoadDialog = true; }
        // Device ids compare case-insensitively. A different device resets paging and the
        // removed-path set, and clears the grid so the old device's items never show under the new
        // one.
        if (!string.Equals(_pathsDeviceId, device.Id, StringComparison.OrdinalIgnoreCase))
        {
            _pageIndex = 0;
            _removedPaths.Clear();
            _pathsDeviceId = device.Id;
            Photos.ReplaceAll(Array.Empty<PhotoItem>());
        }

        // When nothing is on screen the load is blocking: progress goes into the centre message
        // instead of the status bar.
        bool blocking = Photos.Count == 0;
        try
        {
            if (showDialog || blocking)
            {
                IsLoading = true;
                if (blocking)
                {
                    MessageTitle = "Reading camera roll";
                    MessageBody = $"Opening {device.Name}...";
                }
            }
            else { StatusText = $"Refreshing {device.Name}..."; }

            var progress = new Progress<string>(text =>
            {
                // Progress reports that arrive from a superseded load are dropped.
                if (version != _loadVersion) { return; }
                LoadDetail = text;
                if (blocking) { MessageBody = text; }
                else { StatusText = text; }
            });

            // _jumpDay is used once. The index of the matching item picks the page: with found 250
            // and PageSize 100 the result is page index 2. A negative index falls back to page 0,
            // and Math.Max(1, PageSize) keeps the division away from zero.
            if (_jumpDay is { } day)
            {
                _jumpDay = null;
                int found = await _camera.FindMatchIndexAsync(device.Id, day, MediaFilter, progress, cancellation);
                if (version != _loadVersion) { return; }
                _pageIndex = Math.Max(0, found) / Math.Max(1, PageSize);
            }

            CameraPage page = await _camera.LoadCameraRollAsync(
                device.Id, _pageIndex * PageSize, PageSize, MediaFilter,
                DateWindow, progress, cancellation);
            if (version != _loadVersion) { return; }

            ApplyDeviceLabel(device);
            if (page.PhoneLocked)
            {
                // The phone is back but still locked. Give it a few seconds
                // before trying again so a passcode can be entered without a
                // failed attempt on every poll.
                _loadedForDeviceId = null;
                _autoNotBeforeUtc = DateTime.UtcNow.AddSeconds(3);
                // Clearing the next-page flag keeps the forward command disabled until a real page
                // loads.
                _hasNextPage = false;
                Photos.ReplaceAll(Array.Empty<PhotoItem>());
                MessageTitle = "Enter the iPhone passcode";
                MessageBody = "The phone is connected. Enter the passcode. The newest photos open as soon as it unlocks.";
                StatusText = $"{device.Name} is locked";
                return;
            }
            // Items removed in this session or rejected by the tag filter are hidden even if the
            // source still returns them.
            List<PhotoItem> visible = page.Photos
                .Where(photo => !_removedPaths.Contains(photo.DevicePath) && MatchesTag(photo))
                .ToList();
            // A next page is offered while the catalog is incomplete, because more items may still
            // be found.
            _hasNextPage = page.HasMore || !page.CatalogComplete;
            _catalogCount = page.CachedCount;
            _catalogComplete = page.CatalogComplete;
            // True only while the catalog is incomplete and a date or type filter narrows it, so
            // an empty page can still fill as the scan continues.
            _searchingRange = !page.CatalogComplete
                && (HasDateFilter || MediaFilter != MediaTypeFilter.Both);
            ShowPhotoPage(visible);
            ShowLoadDialog = false;
            UpdateStatus();
            NotifyChrome();
            // Thumbnails for the page come first. Cancellation inside throws
            // OperationCanceledException, which the catch below swallows.
            await ShowVisibleThumbnailsAsync(visible, cancellation);
            if (version != _loadVersion) { return; }

            BeginDeviceInfo(device, version);
            QueueWarmOther();
            // For an empty page the order matters: the still-searching message wins over the
            // date-range message, which wins over the generic empty roll text.
            if (visible.Count == 0 && _searchingRange)
            {
                MessageTitle = "Looking through the camera roll";
                MessageBody = "Matching items show up as they are found.";
            }
            else if (visible.Count == 0 && HasDateFilter)
            {
                MessageTitle = "No items in that date range";
                MessageBody = $"Nothing stored on the phone falls in {PageDateLabel}.";
            }
            else if (visible.Count == 0)
            {
                MessageTitle = MediaFilter == MediaTypeFilter.Video
                    ? "No videos in the camera roll"
                    : "No photos in the camera roll";
                MessageBody = MediaFilter switch
                {
                    MediaTypeFilter.Image => $"{device.Name} doesn't have JPEG, HEIC, or PNG photos in its camera roll. iCloud photos that aren't stored on the phone won't appear.",
                    MediaTypeFilter.Video => $"{device.Name} doesn't have videos stored on the phone for this page.",
                    _ => $"{device.Name} doesn't have photos or videos stored on the phone for this page. iCloud items that aren't on the phone won't appear."
                };
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            // Errors from a superseded load are ignored. The finally block still runs, but its
            // version check skips the reset.
            if (version != _loadVersion) { return; }
            AppLog.Write(ex.ToString());
            Photos.ReplaceAll(Array.Empty<PhotoItem>());
            if (DeviceErrors.IsAccessDenied(ex))
            {
                AppLog.Write("Left the iPhone alone. Click Connect after you tap Allow.");
            }
            MessageTitle = "Couldn't read the camera roll";
            // InvalidOperationException messages are shown as written; other exceptions are turned
            // into text by DeviceErrors.Describe.
            MessageBody = ex is InvalidOperationException ? ex.Message : DeviceErrors.Describe(ex);
            StatusText = "Camera roll unavailable";
        }
        finally
        {
            // Only the load that is still current resets the shared loading flags.
            if (version == _loadVersion)
            {
                if (showDialog && !cancellation.IsCancellationRequested)
                {
                    // If the load finished after 200 ms, this waits 250 ms more so the dialog does
                    // not flash.
                    double remaining = 450 - (DateTime.UtcNow - dialogShownAt).TotalMilliseconds;
                    if (remaining > 0) { await Task.Delay(TimeSpan.FromMilliseconds(remaining)); }
                }
                ShowLoadDialog = false;
                IsLoading = false;
                LoadDetail = "";
                // After the first completed load, later loads with showDialog can show the dialog.
                _quietFirstLoad = false;
                NotifyPage();
            }
        }
    }

    /// <summary>
    /// Clears any date range so the jump searches the whole roll. It stores the day for the next
    /// load to turn into a page index, and raises the label notifications before that load starts.
    /// </summary>
    public Task GoToDateAsync(DateTime day)
    {
        _dateFrom = null;
        _dateTo = null;
        _jumpDay = day.Date;
        OnPropertyChanged(nameof(PageDateLabel));
        OnPropertyChanged(nameof(DateButtonLabel));
        OnPropertyChanged(nameof(HasDateFilter));
        return LoadCameraRollAsync(showDialog: true);
    }

    private CaptureWindow DateWindow => new(_dateFrom, _dateTo);

    /// <summary>
    /// One day gives a single formatted day, two days give a span, and one bound gives a from or
    /// through phrase. At least one bound must be set, since to!.Value throws when both are null.
    /// </summary>
    private static string FormatDateSpan(DateTime? from, DateTime? to)
    {
        if (from is { } start && to is { } end)
        {
            return start.Date == end.Date
                ? $"{PhotoItem.FormatDay(start)}"
                : $"{PhotoItem.FormatDay(start)}  –  {PhotoItem.FormatDay(end)}";
        }
        return from is not null ? $"from {PhotoItem.FormatDay(from.Value)}" : $"through {PhotoItem.FormatDay(to!.Value)}";
    }

    /// <summary>
    /// Same rules as FormatDateSpan with month-day text. A span within one year prints the year
    /// only once, after the end day.
    /// </summary>
    private static string FormatShortRange(DateTime? from, DateTime? to)
    {
        if (from is { } start && to is { } end)
        {
            if (start.Date == end.Date) { return start.ToString("MMM d, yyyy"); }
            if (start.Year == end.Year) { return $"{start:MMM d} – {end:MMM d, yyyy}"; }
            return $"{start:MMM d, yyyy} – {end:MMM d, yyyy}";
        }
        return from is not null ? $"From {from.Value:MMM d, yyyy}" : $"Through {to!.Value:MMM d, yyyy}";
    }

    /// <summary>
    /// If facts for this device are already cached, the read is skipped and only prefetch restarts,
    /// unless the catalog is complete or a delete is running. Otherwise a single warm-up task is
    /// shared through _factsWarmup.
    /// </summary>
    private void BeginDeviceInfo(ConnectedDevice device, int version)
    {
        if (_cachedFacts is not null && string.Equals(_factsDeviceId, device.Id, StringComparison.OrdinalIgnoreCase))
        {
            if (!_catalogComplete && !IsDeleting) { StartPrefetch(version); }
            return;
        }
        if (_factsWarmup is not null)
        {
            // The running warm-up prefetches only for the load that began it; this load begins again once it ends.
            _ = _factsWarmup.ContinueWith(_ => { if (version == _loadVersion) { BeginDeviceInfo(device, version); } }, TaskScheduler.FromCurrentSynchronizationContext());
            return;
        }
        // WarmDeviceInfoAsync clears _factsWarmup in its finally, so a later call can start a new
        // read.
        _factsWarmup = WarmDeviceInfoAsync(device, version);
    }

    /// <summary>
    /// Reads facts and starts media counting without awaiting it. The prefetch start sits in
    /// finally, so it runs even when reading facts fails.
    /// </summary>
    private async Task WarmDeviceInfoAsync(ConnectedDevice device, int version)
    {
        try
        {
            await LoadFactsAsync(device);
            _ = EnsureMediaCountsAsync();
        }
        catch (Exception ex)
        {
            AppLog.Write("Device info could not be read: " + ex.Message);
        }
        finally
        {
            _factsWarmup = null;
            // Prefetch starts only for the load that is still current, with a device selected, an
            // incomplete catalog and no delete in progress.
            if (version == _loadVersion && SelectedDevice is not null && !_catalogComplete && !IsDeleting)
            {
                StartPrefetch(version);
            }
        }
    }

    private async Task<DeviceFacts?> LoadFactsAsync(ConnectedDevice device)
    {
        var facts = await _camera.ReadFactsAsync(device, CancellationToken.None);
        // If the selection changed during the read, the facts are returned but not cached, so they
        // are never attributed to the new device.
        if (!string.Equals(SelectedDevice?.Id, device.Id, StringComparison.OrdinalIgnoreCase))
        {
            return facts;
        }
        _cachedFacts = facts;
        _factsDeviceId = device.Id;
        _rollKind = facts.Kind;
        OnPropertyChanged(nameof(RollTitle));
        DeviceFactsUpdated?.Invoke(this, facts);
        return facts;
    }

    /// <summary>
    /// Concurrent callers share the running count task instead of starting a second one.
    /// </summary>
    public Task EnsureMediaCountsAsync()
    {
        if (SelectedDevice is null) { return Task.CompletedTask; }
        if (_countTask is { IsCompleted: false }) { return _countTask; }
        var device = SelectedDevice;
        _countTask = EnsureDeviceCountedAsync(device);
        return _countTask;
    }

    private Task RefreshIndexCountsAsync() => PublishIndexCountsAsync(requireComplete: false);

    /// <summary>
    /// With requireComplete set, counts from an index that is still being built are discarded.
    /// </summary>
    private async Task PublishIndexCountsAsync(bool requireComplete)
    {
        if (_cachedFacts is null || SelectedDevice is null) { return; }
        try
        {
            (int photos, int videos, bool complete) counts = await _camera.ReadIndexCountsAsync(CancellationToken.None);
            // The catalog may have been reset while this was reading the cache.
            // Writing the counts back then would undo the reset.
            if (_cachedFacts is null) { return; }
            if (requireComplete && !counts.complete) { return; }
            // All-zero counts from an incomplete index are skipped, so earlier numbers are not
            // replaced by 0 and 0.
            if (counts.photos == 0 && counts.videos == 0 && !counts.complete) { return; }
            // The with expression copies every other fact and replaces only the two counts.
            DeviceFacts updated = _cachedFacts with
            {
                PhotoCount = counts.photos,
                VideoCount = counts.videos
            };
            _cachedFacts = updated;
            DeviceFactsUpdated?.Invoke(this, updated);
        }
        catch (Exception ex)
        {
            AppLog.Write("Couldn't count photos and videos: " + ex.Message);
        }
    }

    /// <summary>
    /// Only drops the references; a running warm-up or count task keeps running to its end.
    /// </summary>
    private void ClearDeviceFacts()
    {
        _cachedFacts = null;
        _factsDeviceId = null;
        _factsWarmup = null;
        _countTask = null;
    }

    private async Task ShowVisibleThumbnailsAsync(IReadOnlyList<PhotoItem> visible, CancellationToken cancellation)
    {
        if (visible.Count == 0) { return; }
        // An explicit ThumbnailPixels wins; otherwise the size is derived from ViewSize. Requests
        // run one after another and stop at cancellation.
        int pixels = ThumbnailPixels > 0 ? ThumbnailPixels : PhotoViewMetrics.ThumbPixels(ViewSize);
        foreach (PhotoItem photo in visible)
        {
            cancellation.ThrowIfCancellationRequested();
            if (photo.NeedsThumbnail(pixels)) { await RequestThumbnailAsync(photo, pixels); }
        }
    }

    /// <summary>
    /// Any earlier prefetch is cancelled first, so at most one runs at a time.
    /// _prefetchCancellation owns the new token.
    /// </summary>
    private void StartPrefetch(int loadVersion)
    {
        CancelPrefetch();
        if (SelectedDevice is null || IsDeleting) { return; }
        // A date range needs no bounds of its own.
        int max = HasDateFilter ? 0 : MaxPrefetch;
        // Without a date filter, prefetch does not start once the cache holds MaxPrefetch items or
        // more. For example, if MaxPrefetch were 500 and 500 items were cached, it would not
        // start.
        if (max > 0 && _catalogCount >= max) { return; }
        _prefetchCancellation = new CancellationTokenSource();
        CancellationToken token = _prefetchCancellation.Token;
        // Runs without being awaited; PrefetchAsync reports its own errors to the log.
        _ = PrefetchAsync(SelectedDevice.Id, loadVersion, max, token);
    }

    /// <summary>
    /// Re-reads the current page from the cache. The grid is rebuilt only when the visible path
    /// sequence differs from what is shown, so an unchanged page is left alone.
    /// </summary>
    private async Task ShowCachedPageAsync(string deviceId)
    {
        CameraPage cached = await _camera.ReadCachedPageAsync(
            _pageIndex * PageSize, PageSize, MediaFilter, DateWindow, CancellationToken.None);
        if (!string.Equals(SelectedDevice?.Id, deviceId, StringComparison.OrdinalIgnoreCase)) { return; }
        List<PhotoItem> visible = cached.Photos
            .Where(photo => !_removedPaths.Contains(photo.DevicePath) && MatchesTag(photo)).ToList();
        if (visible.Count != Photos.Count
            || !visible.Select(photo => photo.DevicePath).SequenceEqual(Photos.Select(photo => photo.DevicePath)))
        {
            ShowPhotoPage(visible);
            UpdateStatus();
        }
        _catalogCount = cached.CachedCount;
        _catalogComplete = cached.CatalogComplete;
        _searchingRange = !cached.CatalogComplete
            && (HasDateFilter || MediaFilter != MediaTypeFilter.Both);
        _hasNextPage = cached.HasMore || !cached.CatalogComplete;
    }

    /// <summary>
    /// Each pass fills missing thumbnails on the current page, then asks _camera for one more step.
    /// The loop stops when the catalog finishes, the token is cancelled, or a newer load begins.
    /// </summary>
    private async Task PrefetchAsync(string deviceId, int loadVersion, int maxItems, CancellationToken token)
    {
        try
        {
            var progress = new Progress<string>(text => { if (loadVersion == _loadVersion && !token.IsCancellationRequested) { PrefetchText = text; } });
            while (!token.IsCancellationRequested && loadVersion == _loadVersion)
            {
                if (_thumbPixels > 0)
                {
                    // The list is copied because Photos can change while each thumbnail request is
                    // awaited.
                    foreach (PhotoItem photo in Photos.Where(photo => photo.NeedsThumbnail(_thumbPixels)).ToList())
                    {
                        token.ThrowIfCancellationRequested();
                        await RequestThumbnailAsync(photo, _thumbPixels);
                    }
                }
                PrefetchStep step = await _camera.PrefetchNextPageAsync(
                    deviceId, PageSize, MediaFilter, DateWindow, maxItems, progress, token);
                if (token.IsCancellationRequested || loadVersion != _loadVersion) { return; }
                _catalogCount = step.CachedItems;
                // A known page total or a finished step marks the catalog complete, and it stays
                // complete for the rest of this loop.
                if (step.TotalPages is not null || step.Finished)
                {
                    _catalogComplete = true;
                }
                _searchingRange = !_catalogComplete
                    && (HasDateFilter || MediaFilter != MediaTypeFilter.Both);
                // With 250 cached items and PageSize 100 there are 3 pages, so page index 1 still
                // has a next page (2 < 3).
                _hasNextPage = !_catalogComplete || _pageIndex + 1 < PageCount(_catalogCount, PageSize);
                // A page that is not yet full is refilled from the cache as new items arrive.
                if (Photos.Count < PageSize) { await ShowCachedPageAsync(deviceId); }
                NotifyChrome();
                NotifyPage();
                if (_thumbPixels > 0) { RestartThumbPrefetch(); }
                if (step.Finished)
                {
                    // Once the whole catalog is read, the photo and video counts in the device
                    // facts are refreshed.
                    await RefreshIndexCountsAsync();
                    return;
                }
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { AppLog.Write("Prefetch stopped: " + ex.Message); }
        finally { if (loadVersion == _loadVersion) { PrefetchText = ""; } }
    }

    /// <summary>
    /// Ceiling division: 201 items at 100 per page give 3. Zero items or a bad page size still
    /// count as one page.
    /// </summary>
    private static int PageCount(int items, int pageSize)
    {
        if (items <= 0 || pageSize <= 0) { return 1; }
        return (items + pageSize - 1) / pageSize;
    }
    /// <summary>
    /// Also clears the prefetch progress text, so no stale message stays visible.
    /// </summary>
    private void CancelPrefetch()
    {
        _prefetchCancellation?.Cancel();
        _prefetchCancellation?.Dispose();
        _prefetchCancellation = null;
        PrefetchText = "";
    }

    private bool CanGoBack() => HasPreviousPage;
    private bool CanGoForward() => HasNextPage;

    /// <summary>
    /// Raises every page-related binding and re-queries the commands whose enablement depends on
    /// paging or recoverable items.
    /// </summary>
    private void NotifyPage()
    {
        OnPropertyChanged(nameof(PageLabel));
        OnPropertyChanged(nameof(PageDateLabel));
        OnPropertyChanged(nameof(DateButtonLabel));
        OnPropertyChanged(nameof(HasDateFilter));
        OnPropertyChanged(nameof(ItemRangeLabel));
        OnPropertyChanged(nameof(FooterDetail));
        OnPropertyChanged(nameof(HasPreviousPage));
        OnPropertyChanged(nameof(HasNextPage));
        PreviousPageCommand.NotifyCanExecuteChanged();
        NextPageCommand.NotifyCanExecuteChanged();
        RecoverRecentCommand.NotifyCanExecuteChanged();
    }

    private async Task<int> DeleteInternalAsync(IReadOnlyList<PhotoItem> photos)
    {
        // A selection is one kind or the other. Mixing the two would send some
        // to the recycle bin and others to the slow device method.
        bool local = photos.All(IsDiskFile);
        // A mixed selection deletes nothing and returns 0.
        if (!local && photos.Any(IsDiskFile)) { return 0; }
        IsDeleting = true;
        int deleted = 0;
        var failed = new List<string>();
        try
        {
            // Each item is deleted separately. A failure is logged and its file name collected,
            // and the loop goes on with the rest.
            for (int index = 0; index < photos.Count; index++)
            {
                PhotoItem photo = photos[index];
                StatusText = local
                    ? photos.Count == 1 ? "Deleting file from this PC..." : $"Deleting {index + 1} of {photos.Count} from this PC..."
                    : photos.Count == 1 ? "Deleting photo from the device..." : $"Deleting {index + 1} of {photos.Count} from the device...";
                try
                {
                    if (local) { DeleteLocalFile(photo); }
                    else { await _camera.DeleteAsync(photo.DevicePath, CancellationToken.None); }
                    // Tags are forgotten only after the delete succeeded.
                    MediaTagStore.ForgetFiles(TagKeys(photo));
                    RemovePhoto(photo);
                    deleted++;
                }
                catch (Exception ex)
                {
                    AppLog.Write(ex.ToString());
                    failed.Add(photo.FileName);
                }
            }
        }
        finally
        {
            // Runs even on an unexpected exception, so the deleting flag never stays set.
            IsDeleting = false;
            UpdateStatus();
            if (local) { RebuildDayGroups(); }
        }
        if (failed.Count > 0)
        {
            // With 8 failures, the first five names are listed followed by " and 3 more".
            string names = string.Join(", ", failed.Take(5));
            string more = failed.Count > 5 ? $" and {failed.Count - 5} more" : "";
            string where = local ? "this PC" : "the device";
            _prompts.ShowError(deleted == 0
                ? $"Couldn't delete {names}{more} from {where}."
                : $"Deleted {TextFormat.PhotoCount(deleted)}. Couldn't delete {names}{more}.");
        }
        // Only a successful delete triggers a refill of the page.
        if (deleted > 0) { await RefillPageAfterDeleteAsync(); }
        return deleted;
    }

    /// <summary>
    /// For the local view the page is rebuilt from the scan held in memory. For a device, the
    /// current page is loaded again and steps back one page if deletion emptied it.
    /// </summary>
    private async Task RefillPageAfterDeleteAsync()
    {
        if (IsLocalView)
        {
            if (_localScan is null) { return; }
            var all = ArrangeLocal(_localScan.Where(MatchesLocal));
            _catalogCount = all.Count;
            _catalogComplete = true;
            int start = Math.Max(0, _pageIndex) * PageSize;
            // A page past the end is clamped to the last page: 250 items at PageSize 100 from
            // index 3 give index 2, start 200.
            if (start >= all.Count && all.Count > 0)
            {
                _pageIndex = Math.Max(0, (all.Count - 1) / PageSize);
                start = _pageIndex * PageSize;
            }
            ShowPhotoPage(all.Skip(start).Take(PageSize).ToList());
            _hasNextPage = start + PageSize < all.Count;
            _searchingRange = false;
            RebuildOrder();
            RebuildDayGroups();
            NotifyPage();
            NotifyChrome();
            UpdateStatus();
            _ = ShowVisibleThumbnailsAsync(Photos.ToList(), CancellationToken.None);
            return;
        }
        ConnectedDevice? device = SelectedDevice;
        if (device is null) { return; }
        StatusText = "Updating the list...";
        // Progress from this refill is discarded; only StatusText shows the update.
        var progress = new Progress<string>(_ => { });
        CameraPage page = await _camera.LoadCameraRollAsync(device.Id, _pageIndex * PageSize, PageSize,
            MediaFilter, DateWindow, progress, CancellationToken.None);
        var visible = page.Photos.Where(photo => !_removedPaths.Contains(photo.DevicePath) && MatchesTag(photo)).ToList();
        // Removing the last item of a full page leaves a "Page 2" that cannot
        // open. Step back to a page that still has something on it.
        if (visible.Count == 0 && _pageIndex > 0 && !page.HasMore && page.CatalogComplete)
        {
            // Steps back by one page only, once.
            _pageIndex--;
            page = await _camera.LoadCameraRollAsync(device.Id, _pageIndex * PageSize, PageSize,
                MediaFilter, DateWindow, progress, CancellationToken.None);
            visible = page.Photos.Where(photo => !_removedPaths.Contains(photo.DevicePath) && MatchesTag(photo)).ToList();
        }
        _hasNextPage = page.HasMore || !page.CatalogComplete;
        _catalogCount = page.CachedCount;
        _catalogComplete = page.CatalogComplete;
        ShowPhotoPage(visible);
        NotifyPage();
        NotifyChrome();
        UpdateStatus();
        _ = ShowVisibleThumbnailsAsync(visible, CancellationToken.None);
    }

    /// <summary>
    /// Sends the file to the recycle bin. For an image, a .MOV with the same folder and stem is
    /// also recycled, unlisted. Both paths leave the local scan, and the recover scope is
    /// recomputed.
    /// </summary>
    private void DeleteLocalFile(PhotoItem photo)
    {
        RecycleLocal(photo.DevicePath, photo.FileName, listed: true);
        if (photo.Kind == MediaKind.Image)
        {
            string? folder = Path.GetDirectoryName(photo.DevicePath);
            string stem = Path.GetFileNameWithoutExtension(photo.DevicePath);
            if (!string.IsNullOrEmpty(folder) && !string.IsNullOrEmpty(stem))
            {
                string clip = Path.Combine(folder, stem + ".MOV");
                RecycleLocal(clip, Path.GetFileName(clip), listed: false);
                _localScan?.RemoveAll(item => string.Equals(item.DevicePath, clip, StringComparison.OrdinalIgnoreCase));
            }
        }
        _localScan?.RemoveAll(item => string.Equals(item.DevicePath, photo.DevicePath, StringComparison.OrdinalIgnoreCase));
        _recoverScope = RecoverScope();
        RecoverRecentCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// A missing file is skipped. Each path is recorded once (case-insensitively) in _recoverable,
    /// and listed marks whether it was a shown item.
    /// </summary>
    private void RecycleLocal(string path, string name, bool listed)
    {
        if (!File.Exists(path)) { return; }
        RecycleBin.Send(path);
        if (_recoverable.Any(item => string.Equals(item.Path, path, StringComparison.OrdinalIgnoreCase))) { return; }
        _recoverable.Add(new RecoverableItem { Path = path, Name = name, Listed = listed });
    }
}
