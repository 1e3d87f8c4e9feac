/*
 * Holds the window's state and acts on it: which phone or computer folder is shown, the current
 * page of photos, how that page is grouped and which thumbnails stay in memory. Paging calls
 * ShowPhotoPage, which sets lock and tag flags, pins the thumbnails of the old and new pages, then
 * swaps Photos. A delayed background loop then pins and fetches the thumbnails of nearby pages.
 * Grouping reads Photos to build DayGroups, and folder expand state is written to the per-place
 * map and saved. Conversion runs file by file and reports totals at the end.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MediaExplorer.Models;
using MediaExplorer.Services;

namespace MediaExplorer.ViewModels;

/// <summary>Backs the whole window — device management, the photo list, paging, grouping, and filtering.</summary>
public partial class MainViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// MediaTypes.IsMedia decides by the file extension alone.
    /// </summary>
    private static bool IsLocalMedia(string extension) => MediaTypes.IsMedia(extension);

    // The capture time is written to the file's last-write date stamp. Times before 1980 are
    // not real capture times and are left alone.
    private static void StampCaptureTime(string path, DateTime captured)
    {
        // Anything before 1980 returns without touching the file.
        if (captured.Year < 1980) return;
        // A failure to set the date is logged and not rethrown, so one stubborn file does not stop
        // the caller.
        try { File.SetLastWriteTime(path, captured); }
        catch (Exception ex) { AppLog.Write("Couldn't keep the capture date for " + Path.GetFileName(path) + ": " + ex.Message); }
    }

    // Whether a photo passes the given media filter when syncing.
    private static bool MatchesSync(PhotoItem photo, MediaTypeFilter media) =>
        media switch { MediaTypeFilter.Image => photo.Kind == MediaKind.Image, MediaTypeFilter.Video => photo.Kind == MediaKind.Video, _ => true };

    // Only a file copied to the computer has a usable local path behind it.
    private static bool IsDiskFile(PhotoItem photo) => photo.DevicePath.Length > 2 && photo.DevicePath[1] == ':';

    /// <summary>
    /// Freezing makes the brush immutable, so WPF can share it across threads and skip change
    /// tracking for it.
    /// </summary>
    private static System.Windows.Media.SolidColorBrush CreateEdge(byte red, byte green, byte blue)
    {
        // The brush is fully opaque, because FromRgb takes no alpha.
        var brush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(red, green, blue));
        brush.Freeze();
        return brush;
    }

    /// <summary>Saves settings that are not kept per device or per folder — appearance and behavior
    /// defaults, the plugged-in action, logging, the default local folder, and the libraries.</summary>
    private void SaveSettings()
    {
        // Values are checked before saving. A page size outside 10, 20, 50, 100 or 200, such as
        // 30, is stored as 20.
        _settings.Save(new AppSettings
        {
            // The thumbnail view is no longer offered, so a Thumbnail default is saved as Small.
            DefaultsVersion = 2,
            ViewSize = DefaultViewSize == PhotoViewSize.Thumbnail ? PhotoViewSize.Small : DefaultViewSize,
            MediaFilter = DefaultMediaFilter,
            PageSize = DefaultPageSize is 10 or 20 or 50 or 100 or 200 ? DefaultPageSize : 20,
            GroupByDate = DefaultGroupByDate,
            NewestFirst = DefaultNewestFirst,
            PlayVideoAutomatically = PlayVideoAutomatically,
            DefaultDateRange = DefaultDateRange,
            MaxPrefetch = MaxPrefetch,
            LogLevel = _logLevel,
            LogRetentionDays = _logRetentionDays,
            PlugInAction = PlugInAction,
            DefaultLocalFolder = _defaultLocalFolder,
            Libraries = _libraries,
        });
    }
    /// <summary>
    /// With a device the text is its name, a spaced middle dot, then PageLabel. Without one it is
    /// the fixed "No device connected" message.
    /// </summary>
    private void UpdateStatus() => StatusText = SelectedDevice == null ? "No device connected" : SelectedDevice.Name + "  ·  " + PageLabel;

    // Properties of the sidebar/center that depend on more than one bound value.
    private void NotifyChrome()
    {
        // These bindings depend on several fields, so their changes are raised here by hand, not
        // by one property setter.
        OnPropertyChanged(nameof(ShowEmpty));
        OnPropertyChanged(nameof(ShowEmptyAction));
        OnPropertyChanged(nameof(EmptyActionLabel));
        OnPropertyChanged(nameof(LocalFolderMissing));
    }

    /// <summary>
    /// Three steps run in order: the load counter is bumped, the running load's token is cancelled,
    /// then prefetching stops.
    /// </summary>
    private void CancelLoad()
    {
        // The counter changes even when no load is running, so any load started before this call
        // carries an older number.
        _loadVersion++;
        _loadCancellation?.Cancel();
        CancelPrefetch();
    }

    /// <summary>
    /// Item size and thumbnail pixels always come from the same view size, so the two stay matched.
    /// </summary>
    private void ApplyMetrics(PhotoViewSize size)
    {
        ItemSize = PhotoViewMetrics.ItemSize(size);
        ThumbnailPixels = PhotoViewMetrics.ThumbPixels(size);
    }

    /// <summary>
    /// The lookup gives each DevicePath its index in Photos. If a path appears twice, the later
    /// index wins.
    /// </summary>
    private void RebuildOrder()
    {
        _order.Clear();
        for (int i = 0; i < Photos.Count; i++) _order[Photos[i].DevicePath] = i;
    }

    /// <summary>Drops the cached scan of this computer's photos so the next look at it reads the
    /// disk afresh — used once the vault state has changed.</summary>
    public void ReloadLocalAfterVault()
    {
        // Clearing both the scan and its key means the next local load cannot reuse either one.
        _localScan = null;
        _localScanKey = null;
        OnPropertyChanged(nameof(IsVaultOn));
        // Recompute the lock state of the page on screen.
        ApplyLockState(Photos);
        // Thumbnails the window still holds are fetched afresh.
        ThumbnailsInvalidated?.Invoke(this, EventArgs.Empty);
        // Only the computer view is reloaded. A phone view keeps its list, with the lock state set
        // above.
        if (IsLocalView) LoadLocalLibraryAsync(false);
    }

    /// <summary>Recomputes the last-sync line from the current library map, e.g.
    /// "Backup Phone last sync 7/20/2026 12:43 PM". Empty when sync is off or has never finished,
    /// and, outside the computer's files, while no phone is present.</summary>
    private void PublishSyncCompleted()
    {
        // The text is blank when there is no map, no completed time or sync is off. Outside the
        // local view it is also blank when no device is selected or the phone is absent. The &&
        // binds tighter than ||, so the device checks apply only outside the local view.
        var map = FindMap();
        if (map?.SyncCompletedUtc is not { } when || !map.SyncEnabled || !IsLocalView && (SelectedDevice == null || !_phonePresent))
            SyncCompletedText = "";
        else
        {
            // The name saved in the map comes first, then the selected device's name, then the
            // word "Device".
            string? who = !string.IsNullOrWhiteSpace(map!.DeviceName) ? map.DeviceName : SelectedDevice?.Name;
            if (string.IsNullOrWhiteSpace(who)) who = "Device";
            // The invariant culture keeps the AM/PM marker in English. The local time is printed
            // whatever the user's regional settings are.
            string date = when.ToLocalTime().ToString("M/d/yyyy h:mm tt", CultureInfo.InvariantCulture);
            SyncCompletedText = who + " last sync " + date;
        }
        OnPropertyChanged(nameof(SyncCompletedText));
        OnPropertyChanged(nameof(HasSyncCompleted));
        OnPropertyChanged(nameof(SyncToolTip));
        OnPropertyChanged(nameof(IsVaultOn));
    }

    /// <summary>Clears the vault message, raising change notifications only when one is showing.</summary>
    private void ClearVaultSessionMessage()
    {
        // An empty message returns early, so no change events are raised for nothing.
        if (VaultSessionMessage.Length == 0) return;
        VaultSessionMessage = "";
        OnPropertyChanged(nameof(VaultSessionMessage));
        OnPropertyChanged(nameof(HasVaultSessionMessage));
    }

    // A computer's file that is currently encrypted cannot be read, so it is shown as locked
    // while its folder is not unlocked. Only the given photos are checked, not the whole folder.
    private void ApplyLockState(IEnumerable<PhotoItem> photos)
    {
        // Whether the folder is unlocked is checked once for the whole batch. In the phone view it
        // is false and never queried.
        bool open = IsLocalView && FolderVault.IsUnlocked(_localFolder);
        foreach (var photo in photos)
        {
            // A file is locked only in the local view, only when it has a drive-letter path, only
            // while its folder is locked and only when the vault reports the file as encrypted. In
            // the phone view every item ends up unlocked.
            photo.IsLocked = IsLocalView && IsDiskFile(photo) && !open && FolderVault.IsEncrypted(photo.DevicePath);
            // The tag glyph is this computer's own tags, so nothing is checked for the phone.
            photo.HasTags = IsLocalView && MediaTagStore.HasAnyTags(photo.DevicePath);
        }
    }

    private void ShowPhotoPage(IReadOnlyList<PhotoItem> visible)
    {
        // The flags are set on the incoming items before they enter Photos, so the page appears
        // with its lock and tag state already in place.
        ApplyLockState(visible);

        // Pin both the page being left and the new page before the swap, so thumbnails shared by
        // both are not released, and the rest of the old page is let go.
        var pinned = new List<PhotoItem>(Photos.Count + visible.Count);
        pinned.AddRange(Photos);
        pinned.AddRange(visible);
        PinThumbnails(pinned);
        Photos.ReplaceAll(visible);
    }

    /// <summary>The thumbnail size the window is drawing at now. The pages either side are fetched at
    /// this size, and the loop is restarted as it changes.</summary>
    public void PrefetchNearbyThumbnails(int pixelWidth)
    {
        // Zero or negative widths are ignored and the last good size is kept.
        if (pixelWidth <= 0) return;
        _thumbPixels = pixelWidth;
        RestartThumbPrefetch();
    }

    /// <summary>Restarts the loop that fills in the pages either side, at the current thumbnail size.</summary>
    private void RestartThumbPrefetch()
    {
        // Until a positive width has been reported, no prefetch loop starts.
        if (_thumbPixels <= 0) return;
        // The old loop's token is cancelled before its source is disposed, so that loop sees
        // cancellation and stops.
        _thumbPrefetch?.Cancel();
        _thumbPrefetch?.Dispose();
        _thumbPrefetch = new CancellationTokenSource();
        var token = _thumbPrefetch.Token;
        // The width is copied so the running loop keeps its own size even if _thumbPixels changes
        // later.
        int pixelWidth = _thumbPixels;
        // The task is not awaited. PrefetchNearbyAsync catches its own exceptions.
        _ = PrefetchNearbyAsync(pixelWidth, token);
    }

    private async Task PrefetchNearbyAsync(int pixelWidth, CancellationToken token)
    {
        // Cancellation ends the loop without a log entry. Any other failure is logged at detail
        // level and the loop stops.
        try
        {
            // A short wait, so a burst of restarts does not spin up several loops.
            await Task.Delay(450, token);
            // The target list covers the page before the current one and up to three pages after
            // it.
            var targets = await NearbyPagesAsync(token);
            if (token.IsCancellationRequested) return;

            // Hold these pages too, so the bitmaps fetched below are not released straight away.
            var held = new List<PhotoItem>(Photos.Count + targets.Count);
            held.AddRange(Photos);
            held.AddRange(targets);
            // This call replaces the whole pinned set. Anything outside the current page and these
            // targets is released.
            PinThumbnails(held);

            foreach (var photo in targets)
            {
                token.ThrowIfCancellationRequested();
                // The loop stops while a sync, download or delete is underway, so thumbnail reads
                // do not compete with it.
                if (IsSyncing || IsDownloading || IsDeleting) return;
                await RequestThumbnailAsync(photo, pixelWidth);
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            AppLog.Detail("Page prefetch stopped: " + ex.Message);
        }
    }

    /// <summary>The photos on the page before the one shown and the pages after it.</summary>
    private async Task<List<PhotoItem>> NearbyPagesAsync(CancellationToken token)
    {
        // The list is empty when there is no cached local scan or no selected device.
        var targets = new List<PhotoItem>();
        if (IsLocalView)
        {
            if (_localScan == null) return targets;
            // The cached scan is filtered and arranged just as the visible page is, so the indices
            // line up with the page numbering.
            var arranged = ArrangeLocal(_localScan.Where(MatchesLocal));
            // Example: with PageSize 20 on page 2, start is 20 and stop is 120. Indices 40–59 are
            // the current page and are skipped, which leaves page 1 and pages 3 to 5. On page 0,
            // start is clamped to 0.
            int start = Math.Max(0, (_pageIndex - 1) * PageSize);
            int stop = Math.Min(arranged.Count, (_pageIndex + 1 + 3) * PageSize);
            for (int i = start; i < stop; i++)
            {
                // Math.Max guards against dividing by a zero page size.
                if (i / Math.Max(1, PageSize) == _pageIndex) continue;
                targets.Add(arranged[i]);
            }
            return targets;
        }

        if (SelectedDevice == null) return targets;
        // The phone path walks the same window of pages, −1 to +3 around the current one. It reads
        // from the device cache with the current filter and date window.
        for (int delta = -1; delta <= 3; delta++)
        {
            if (delta == 0) continue;
            int index = _pageIndex + delta;
            // Page −1 does not exist on the first page, so it is skipped.
            if (index < 0) continue;
            var page = await _camera.ReadCachedPageAsync(index * PageSize, PageSize, MediaFilter, DateWindow, token);
            targets.AddRange(page.Photos);
        }
        return targets;
    }

    /// <summary>
    /// Holds the given photos' thumbnails and lets go of every other pinned one.
    /// </summary>
    private void PinThumbnails(IEnumerable<PhotoItem> items)
    {
        // Duplicates are dropped by DevicePath, ignoring case, so each file is retained at most
        // once.
        var keep = new List<PhotoItem>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var photo in items)
        {
            if (seen.Add(photo.DevicePath)) keep.Add(photo);
        }

        // The dictionary is copied first because entries are removed while looping over it.
        foreach (var dropped in _pinnedThumbs.ToList())
        {
            if (seen.Contains(dropped.Key)) continue;
            // Every photo still held but not in the new set is released once and forgotten.
            dropped.Value.ReleaseUse();
            _pinnedThumbs.Remove(dropped.Key);
        }

        foreach (var photo in keep)
        {
            // A photo that is already held is not retained a second time.
            if (_pinnedThumbs.ContainsKey(photo.DevicePath)) continue;
            photo.Retain();
            _pinnedThumbs[photo.DevicePath] = photo;
        }
    }

    /// <summary>Switches a phone grid into months or years; choosing the current one again returns
    /// to days. Does nothing for the computer's folders or when grouping is off.</summary>
    public void SetDateBucket(string part)
    {
        if (IsLocalView || !GroupByDate) return;
        // A button toggles its own level. Pressing Month while on Month goes back to Day, and
        // pressing Year while on Month goes to Year. Any other text means Day.
        var bucket = part switch
        {
            "Year" => _dateBucket != DateBucket.Year ? DateBucket.Year : DateBucket.Day,
            "Month" => _dateBucket != DateBucket.Month ? DateBucket.Month : DateBucket.Day,
            _ => DateBucket.Day,
        };
        // No rebuild happens when the level does not change.
        if (bucket == _dateBucket) return;
        _dateBucket = bucket;
        RebuildDayGroups();
    }

    private void RebuildDayGroups()
    {
        // Groups are cleared first, so turning grouping off leaves the view with no groups.
        DayGroups.Clear();
        if (!GroupByDate) return;
        if (!IsLocalView)
        {
            // A phone library is grouped by the day, month, or year a photo was taken. Photos
            // with no capture time collect into the one undated group.
            foreach (var group in Photos.GroupBy(BucketKey))
            {
                // GroupBy keeps the order in which keys first appear, so groups follow the page
                // order. Each header is built from the group's first photo.
                var first = group.First();
                var parts = DateParts(first);
                DayGroups.Add(new PhotoDayGroup(parts.Header, group.ToList(), true, CountPhrase(group), parts.Year, parts.Month, parts.Day, parts.Hierarchical, parts.ShowDay, ""));
            }
            OnPropertyChanged(nameof(ShowFolderActions));
            OnPropertyChanged(nameof(FoldersExpanded));
            OnPropertyChanged(nameof(FolderExpandToolTip));
            return;
        }
        // A computer's folders keep their own name, in the order they appear on the page.
        var expanded = FindMap()?.ExpandedFolders ?? new List<string>();
        foreach (var group in Photos.GroupBy(photo => photo.GroupHeader))
        {
            bool open = expanded.Any(name => string.Equals(name, group.Key, StringComparison.OrdinalIgnoreCase));
            // A count cached for the folder is preferred. Otherwise only the photos on this page
            // are counted.
            string count = _folderCounts.TryGetValue(group.Key, out var cached) ? cached : CountPhrase(group);
            // The group's folder is the directory of its first file.
            string folder = Path.GetDirectoryName(group.First().DevicePath) ?? "";
            DayGroups.Add(new PhotoDayGroup(group.Key, group.ToList(), open, count, "", "", "", false, false, folder));
        }
        OnPropertyChanged(nameof(ShowFolderActions));
        OnPropertyChanged(nameof(FoldersExpanded));
        OnPropertyChanged(nameof(FolderExpandToolTip));
    }

    /// <summary>Which bucket a photo falls in at the current zoom — the day it was taken, or its month
    /// or year when the view is zoomed out. Photos with no capture time share one group.</summary>
    private string BucketKey(PhotoItem photo)
    {
        // Photos dated before 1980 all share the one "unknown" key.
        if (photo.CapturedAt.Year < 1980) return "unknown";
        return _dateBucket switch
        {
            DateBucket.Month => photo.CapturedAt.ToString("yyyy-MM"),
            DateBucket.Year => photo.CapturedAt.Year.ToString(),
            _ => photo.GroupHeader,
        };
    }

    // A date group is known by its year, month, and day, so the pieces are also kept whole —
    // the header strip lays them out beside one another on one line.
    private (string Header, string Year, string Month, string Day, bool Hierarchical, bool ShowDay) DateParts(PhotoItem photo)
    {
        // Undated photos get a plain header with no date parts, so the strip shows no year, month
        // or day pieces.
        if (photo.CapturedAt.Year < 1980) return ("Unknown date", "", "", "", false, false);
        string year = photo.CapturedAt.ToString("yyyy");
        string month = photo.CapturedAt.ToString("MMMM");
        // The month and weekday names follow the current culture.
        string day = $"{photo.CapturedAt.Day} {photo.CapturedAt:dddd}";
        return _dateBucket switch
        {
            // Zoomed out, a bucket holds a month or a year rather than a day, so the strip shows
            // that instead of a day and weekday that would describe only one photo.
            DateBucket.Month => (year + " > " + month, year, month, "", true, false),
            DateBucket.Year => (year, year, "", "", false, false),
            _ => ($"{year} > {month} > {day}", year, month, day, true, true),
        };
    }

    private static string CountPhrase(IEnumerable<PhotoItem> items)
    {
        // Anything that is not a video is counted as an image.
        int images = 0, videos = 0;
        foreach (var photo in items)
        {
            if (photo.Kind == MediaKind.Video) videos++; else images++;
        }

        // Singular and plural are chosen per count, for example "(1 image 3 videos)". N0 adds the
        // culture's thousands separators.
        return $"({images:N0} {(images == 1 ? "image" : "images")} {videos:N0} {(videos == 1 ? "video" : "videos")})";
    }

    private static bool SameFolder(string left, string right)
    {
        // Relative paths are made full before comparing, ignoring case. If that throws on a bad
        // path, the raw strings are compared instead.
        try { return string.Equals(Path.GetFullPath(left), Path.GetFullPath(right), StringComparison.OrdinalIgnoreCase); }
        catch (Exception) { return string.Equals(left, right, StringComparison.OrdinalIgnoreCase); }
    }

    [RelayCommand]
    private void ExpandAllFolders()
    {
        // Every header on screen is stored once, ignoring case, so the saved list matches the
        // groups shown.
        var map = FindOrCreateMap();
        map.ExpandedFolders = DayGroups.Select(group => group.Header).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        foreach (var group in DayGroups) group.IsExpanded = true;
        RememberPlace(map);
        // The state is saved at once, so it survives a restart.
        SaveSettings();
        OnPropertyChanged(nameof(FoldersExpanded));
        OnPropertyChanged(nameof(FolderExpandToolTip));
    }

    [RelayCommand]
    private void CollapseAllFolders()
    {
        var map = FindOrCreateMap();
        // An empty list means every folder starts collapsed next time.
        map.ExpandedFolders = new List<string>();
        foreach (var group in DayGroups) group.IsExpanded = false;
        RememberPlace(map);
        SaveSettings();
        OnPropertyChanged(nameof(FoldersExpanded));
        OnPropertyChanged(nameof(FolderExpandToolTip));
    }

    public void ToggleFolder(PhotoDayGroup group)
    {
        // Only computer folders can be toggled. Phone groups are ignored.
        if (!IsLocalView) return;
        group.IsExpanded = !group.IsExpanded;
        var map = FindOrCreateMap();
        map.ExpandedFolders ??= new List<string>();
        // Every copy of the name is removed, ignoring case, and it is added back once if expanded,
        // so the list never holds duplicates.
        map.ExpandedFolders.RemoveAll(name => string.Equals(name, group.Header, StringComparison.OrdinalIgnoreCase));
        if (group.IsExpanded) map.ExpandedFolders.Add(group.Header);
        RememberPlace(map);
        SaveSettings();
        OnPropertyChanged(nameof(FoldersExpanded));
        OnPropertyChanged(nameof(FolderExpandToolTip));
    }

    private async Task ConvertAsync(ConvertChoice choice)
    {
        // Prefetch is stopped, and IsDownloading makes any later prefetch loop quit while
        // conversion runs.
        CancelPrefetch();
        IsDownloading = true;
        var items = choice.Items.ToList();
        ulong totalBytes = items.Aggregate(0ul, (sum, item) => sum + item.SizeBytes);
        var session = _prompts.BeginConvert(items.Count, totalBytes);
        var started = DateTime.Now;
        int saved = 0, deleted = 0;
        long savedBytes = 0;
        var failed = new List<string>();
        var missed = new List<string>();
        var deleteFailed = new List<string>();
        bool canceled = false;
        try
        {
            Directory.CreateDirectory(choice.DestinationFolder);
            for (int i = 0; i < items.Count; i++)
            {
                // When a stop is requested, every remaining file name is recorded as missed and
                // the loop ends.
                if (session.StopRequested) { canceled = true; missed.AddRange(items.Skip(i).Select(photo => photo.FileName)); break; }
                var item = items[i];
                session.ReportItem(i + 1, items.Count, item.FileName);
                string? temp = null;
                try
                {
                    var (source, tempCopy) = await ResolveFileAsync(item, choice.SourceFolder);
                    // The temporary copy is kept so the finally block can delete it, whether the
                    // item succeeded, failed or was skipped.
                    temp = tempCopy;
                    if (source == null) { failed.Add(item.FileName + ": the source file was not found."); continue; }

                    // The original name's stem is kept, with a number added if that name is
                    // already taken.
                    string destination = UniqueConvertPath(choice.DestinationFolder, item.FileName, choice.DestinationExtension);
                    await Task.Run(() => ImageConvert.Convert(source, destination));
                    var result = new FileInfo(destination);
                    // A missing or zero-length result counts as a failure. The original is then
                    // left untouched.
                    if (!result.Exists || result.Length <= 0) { failed.Add(item.FileName + ": the converted file was empty."); continue; }

                    // A destination inside a protected folder is encrypted like the rest of it.
                    if (FolderVault.Protects(destination))
                        await Task.Run(() => FolderVault.EncryptFile(destination));

                    saved++;
                    savedBytes += result.Length;
                    session.ItemFinished(result.Length);

                    // The original is removed only when the user did not ask to keep it. Whether a
                    // temporary copy exists tells the removal that the source is on the phone.
                    if (choice.KeepOriginal || !await RemoveConvertSourceAsync(item, source, destination, temp != null))
                    {
                        // A failed removal is listed separately, because the converted file was
                        // still saved.
                        if (!choice.KeepOriginal) deleteFailed.Add(item.FileName);
                        continue;
                    }
                    deleted++;
                }
                catch (Exception ex)
                {
                    AppLog.Write("Convert failed for " + item.FileName + ": " + ex.Message);
                    failed.Add(item.FileName + ": " + ex.Message);
                }
                finally
                {
                    if (temp != null)
                    {
                        try { if (File.Exists(temp)) File.Delete(temp); }
                        catch (Exception cleanEx) { AppLog.Detail("Couldn't remove a temporary convert file: " + cleanEx.Message); }
                    }
                }
            }
        }
        finally
        {
            // Even if the loop throws, the busy flag is cleared and the local scan and view key
            // are reset, so the folder is read again.
            IsDownloading = false;
            // The converted files change the folder, so the cached scan is dropped.
            _localScan = null;
            _localScanKey = null;
            _localView.Key = "";
            if (IsLocalView) LoadLocalLibraryAsync(false);
        }

        var completed = DateTime.Now;
        // The summary lists saved, deleted, failed, missed and undeleted files, along with timing
        // and whether the run was cancelled.
        session.ShowResult(new DownloadResult
        {
            SavedCount = saved, SavedBytes = savedBytes, DeletedCount = deleted,
            Failed = failed, Missed = missed, DeleteFailed = deleteFailed,
            Started = started, Completed = completed, Elapsed = completed - started,
            Canceled = canceled, Folder = choice.DestinationFolder,
        });
    }

    /// <summary>
    /// Deletes the original of a converted photo — from the phone when it came from there, otherwise
    /// from disk — and returns whether it was removed.
    /// </summary>
    private async Task<bool> RemoveConvertSourceAsync(PhotoItem item, string sourcePath, string destination, bool fromDevice)
    {
        // When the converted file took the original's path, deleting the source would delete the result.
        if (string.Equals(sourcePath, destination, StringComparison.OrdinalIgnoreCase)) return false;
        try
        {
            // A phone original is deleted on the device and then removed from the list on screen.
            if (fromDevice)
            {
                await _camera.DeleteAsync(item.DevicePath, CancellationToken.None);
                RemovePhoto(item);
                return true;
            }

            // A local original that is already gone still counts as removed.
            if (File.Exists(sourcePath)) File.Delete(sourcePath);
            return true;
        }
        catch (Exception ex)
        {
            // Removal errors are logged and reported as false, so the convert loop can list the
            // file.
            AppLog.Write("Couldn't remove the original " + item.FileName + ": " + ex.Message);
            return false;
        }
    }

    private static string UniqueConvertPath(string folder, string fileName, string extension)
    {
        // Example: "IMG_1.heic" to ".jpg" tries "IMG_1.jpg", then "IMG_1 (2).jpg", "IMG_1 (3).jpg"
        // and so on until a free name is found.
        string stem = Path.GetFileNameWithoutExtension(fileName);
        string candidate = Path.Combine(folder, stem + extension);
        int n = 2;
        while (File.Exists(candidate)) candidate = Path.Combine(folder, stem + " (" + n++ + ")" + extension);
        return candidate;
    }

    private void RefreshCommandStates()
    {
        // Each command's CanExecute is checked again, so buttons follow the latest selection and
        // busy state.
        ViewSelectedCommand.NotifyCanExecuteChanged();
        ShowPropertiesCommand.NotifyCanExecuteChanged();
        DeleteSelectedCommand.NotifyCanExecuteChanged();
        DownloadSelectedCommand.NotifyCanExecuteChanged();
        CopySelectedCommand.NotifyCanExecuteChanged();
        ConvertSelectedCommand.NotifyCanExecuteChanged();
        ToggleOrderCommand.NotifyCanExecuteChanged();
        ShowMapCommand.NotifyCanExecuteChanged();
        RefreshRollCommand.NotifyCanExecuteChanged();
        RecoverRecentCommand.NotifyCanExecuteChanged();
    }
}
