/*
 * Copies media from the connected device into the local folder in two phases. The first phase
 * covers the items in the on-screen date window. The second walks the device's full indexed
 * catalog, filtered by the map's own media kind and date range. A name-to-sizes index of the local
 * folder is built once per pass and grown as files are copied; both phases use it to decide what
 * is already on this PC. In the catalog phase, a checkpoint holding the ordered item list and the
 * next index is saved after each item, and every outcome goes to the session log. The pass then
 * always appends a history entry, drops the cached local scan when the copy loop is reached, and
 * may restart prefetch.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using MediaExplorer.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using MediaExplorer.Models;

namespace MediaExplorer.ViewModels;

public partial class MainViewModel : ObservableObject, IDisposable
{
    /// <summary>One sync window for this device, cycling through the saved ones.</summary>
    private async Task SyncPassAsync(LibraryMap map, ConnectedDevice device)
    {
        // Prefetch is stopped for the whole pass. The finally block restarts it only when a device
        // view is showing an incomplete catalog and nothing is loading, downloading or deleting.
        CancelPrefetch();
        IsSyncing = true;
        SetSyncDetail(DateWindow.HasBounds
            ? "Syncing items in the current date range..."
            : "Reading the camera roll...");
        // The counters, error list and stopped flag are declared outside the try. This lets the
        // finally block report whatever was reached, even after an early return or an exception.
        var started = DateTime.UtcNow;
        int images = 0, videos = 0, skipped = 0;
        long bytes = 0;
        int copied = 0;
        var sessionErrors = new List<string>();
        bool stopped = false;
        // Begin is paired with End in the finally block. Snapshot is taken before End, so the
        // history entry receives this pass's per-file lines.
        SyncSessionLog.Begin();
        try
        {
            // These three strings identify the checkpoint's settings. A date becomes eight digits
            // (year, month, day), and a missing bound becomes an empty string.
            var mediaKey = map.Media.ToString();
            var fromKey = map.RangeFrom?.ToString("yyyyMMdd") ?? "";
            var toKey = map.RangeTo?.ToString("yyyyMMdd") ?? "";

            // After a clear, the index starts empty instead of scanning the folder. Anything left
            // that is not a media file is then never treated as an existing copy.
            if (map.ClearBeforeSync)
            {
                SetSyncDetail("Clearing previously synced items...");
                ClearSyncedFiles(_localFolder);
            }

            // Any earlier checkpoint is discarded here. A new one is only written once the catalog
            // list is known, so a pass that ends during the visible phase leaves none.
            SyncCheckpointStore.Clear();
            var localSizes = map.ClearBeforeSync
                ? new Dictionary<string, List<long>>(StringComparer.OrdinalIgnoreCase)
                : IndexLocalSizes(_localFolder);
            Directory.CreateDirectory(_localFolder);

            // The dates on screen come first; the rest of the catalog follows.
            var visible = await CopyVisibleWindowAsync(map, device, localSizes, sessionErrors);
            copied += visible.Copied;
            skipped += visible.Skipped;
            // Stopping, disabling sync or switching devices during the visible phase skips the
            // catalog phase entirely. The return still runs the finally block, which records a
            // "Stopped" history entry, but LastSyncedUtc is not updated.
            if (_syncStop || !map.SyncEnabled ||
                !string.Equals(SelectedDevice?.Id, device.Id, StringComparison.OrdinalIgnoreCase))
            {
                stopped = true;
                return;
            }

            var progress = new Progress<string>(SetSyncDetail);
            SetSyncDetail(DateWindow.HasBounds
                ? "Continuing sync of items outside the current date range..."
                : "Reading the camera roll...");
            // With CancellationToken.None, indexing runs to completion. Only the device check
            // below and the stop flag in the loop can end the pass after it.
            var all = await _camera.EnsureIndexedAsync(progress, CancellationToken.None);
            // Indexing is awaited and can take long, so the selected device is checked again
            // before anything is copied from it.
            if (!string.Equals(SelectedDevice?.Id, device.Id, StringComparison.OrdinalIgnoreCase))
            {
                stopped = true;
                return;
            }

            SetSyncDetail("Checking files already on this PC...");
            // This window comes from the map's saved range, which is separate from the DateWindow
            // shown on screen.
            var window = new CaptureWindow(map.RangeFrom, map.RangeTo);
            var sourceItems = new List<PhotoItem>();
            var outsideCurrentFilter = new List<PhotoItem>();
            // Items that pass the map's filters are split so that those visible on screen come
            // first; both groups keep catalog order. For example, if matching items 1 to 5 are in
            // the catalog and 2 and 4 are on screen, wanted runs 2, 4, 1, 3, 5.
            foreach (var photo in all)
            {
                if (!MatchesSync(photo, map.Media) || !window.Contains(photo.CapturedAt))
                    continue;
                if (ShowsInCurrentFilter(photo))
                    sourceItems.Add(photo);
                else
                    outsideCurrentFilter.Add(photo);
            }

            var wanted = sourceItems.Concat(outsideCurrentFilter).ToList();
            // The checkpoint stores the device, folder, settings keys and the full ordered item
            // list. NextIndex records how far the loop below has got.
            var checkpoint = new SyncCheckpoint
            {
                DeviceId = device.Id,
                Folder = _localFolder,
                Media = mediaKey,
                RangeFrom = fromKey,
                RangeTo = toKey,
                NextIndex = 0,
                Items = wanted.Select(photo => new SyncCheckpointItem
                {
                    Path = photo.DevicePath,
                    Name = photo.FileName,
                    Captured = photo.CapturedAt,
                    Size = photo.SizeBytes,
                    Kind = photo.Kind == MediaKind.Video ? "Video" : "Image"
                }).ToList()
            };
            SyncCheckpointStore.Save(checkpoint);
            // These totals cover every wanted item, including ones skipped or never reached, so
            // the history describes the planned set rather than what was copied.
            images = wanted.Count(photo => photo.Kind != MediaKind.Video);
            videos = wanted.Count(photo => photo.Kind == MediaKind.Video);
            bytes = wanted.Sum(photo => (long)photo.SizeBytes);

            // Enough consecutive failures and the rest will fail too - stop instead
            // of grinding through identical I/O errors.
            int consecutiveErrors = 0;
            for (int i = 0; i < wanted.Count; i++)
            {
                if (_syncStop || !map.SyncEnabled)
                {
                    stopped = true;
                    break;
                }
                var photo = wanted[i];

                var position = $"{i + 1:N0} of {wanted.Count:N0}";
                // Items the visible phase copied or skipped are passed over without counting,
                // because its own counts were already added. Items whose copy failed there are not
                // in HandledPaths, so they are tried again here.
                if (visible.HandledPaths.Contains(photo.DevicePath))
                {
                    checkpoint.NextIndex = i + 1;
                    SyncCheckpointStore.Save(checkpoint);
                    continue;
                }
                // Excluded and already-local items are skipped, and a skip resets the failure
                // streak. For an existing copy, its location is still read into the index.
                if (IsExcludedFromSync(map, photo) || AlreadyLocal(localSizes, photo, map))
                {
                    skipped++;
                    consecutiveErrors = 0;
                    var leftOut = IsExcludedFromSync(map, photo);
                    if (!leftOut)
                        IndexExistingSyncFile(photo, map);
                    SetSyncDetail(leftOut
                        ? $"Left out of synchronization: {photo.FileName} ({position})"
                        : $"Already on this PC: {photo.FileName} ({position})");
                    SyncSessionLog.Add(photo.FileName, "Skipped", (long)photo.SizeBytes,
                        leftOut ? "Left out of synchronization" : "Already on this PC");
                    AppLog.Detail("Sync skipped " + photo.FileName);
                    checkpoint.NextIndex = i + 1;
                    SyncCheckpointStore.Save(checkpoint);
                    continue;
                }

                SetSyncDetail($"Copying {photo.FileName} ({position})");
                try
                {
                    var timer = System.Diagnostics.Stopwatch.StartNew();
                    var destination = await SaveSyncCopyAsync(photo, map, sessionErrors);
                    timer.Stop();
                    // A null result means the saved file was missing or empty. It is logged and
                    // counted toward the streak like a thrown error.
                    if (destination == null)
                    {
                        sessionErrors.Add(photo.FileName + ": the saved file was empty.");
                        SyncSessionLog.Add(photo.FileName, "Error", 0, "The saved file was empty.");
                        consecutiveErrors++;
                    }
                    else
                    {
                        var info = new FileInfo(destination);
                        // Recording the new file in the index means a later catalog entry with the
                        // same name and size in this pass is treated as already local.
                        RememberSyncedSize(localSizes, photo, destination, info.Length);
                        TransferRate.Note(info.Length, timer.Elapsed);
                        copied++;
                        consecutiveErrors = 0;
                        SyncSessionLog.Add(photo.FileName, "Copied", info.Length, "");
                        AppLog.Detail("Sync copied " + photo.FileName);
                        // The link probe is started without awaiting it, so the loop moves on at
                        // once.
                        if (_phonePresent)
                            ProbeLinkAsync();
                    }
                }
                catch (Exception ex)
                {
                    sessionErrors.Add($"{photo.FileName}: {ex.Message}");
                    SyncSessionLog.Add(photo.FileName, "Error", 0, ex.Message);
                    AppLog.Write($"Sync skipped {photo.FileName}: {ex.Message}");
                    consecutiveErrors++;
                }
                // NextIndex advances even after a failure, so the checkpoint never points back at
                // an item that has already been tried.
                checkpoint.NextIndex = i + 1;
                SyncCheckpointStore.Save(checkpoint);
                // Only unbroken failures count. Tracing fail, fail, skip, fail gives 1, 2, 0, 1,
                // so that sequence does not stop the pass.
                if (consecutiveErrors >= 3)
                {
                    stopped = true;
                    sessionErrors.Add("Stopped after repeated errors.");
                    break;
                }
            }

            // Only a full run clears the checkpoint and sets SyncCompletedUtc. LastSyncedUtc below
            // is set whenever the loop is reached, whether or not it was broken off.
            if (!stopped)
            {
                SyncCheckpointStore.Clear();
                map.SyncCompletedUtc = DateTime.UtcNow;
            }

            AppLog.Write($"Sync copied {copied:N0} new items and skipped {skipped:N0} already on this PC.");
            map.LastSyncedUtc = DateTime.UtcNow;
            RememberPlace(map);
            SaveSettings();
            PublishSyncCompleted();
            SetSyncDetail(copied == 0
                ? $"Sync finished. {skipped:N0} already on this PC."
                : $"Sync finished. Copied {copied:N0}, skipped {skipped:N0}.");
            // Files changed (and may be encrypted now) - the cached scan is stale.
            _localScan = null;
            _localScanKey = null;
            _localView.Key = "";
            // Only refresh the local catalog when the user is actually looking at it.
            if (IsLocalView)
                await LoadLocalLibraryAsync(false);
        }
        catch (Exception ex)
        {
            // Any exception from the pass marks it as stopped, and its message goes into the
            // history's error text.
            AppLog.Write("Sync stopped: " + ex.Message);
            sessionErrors.Add(ex.Message);
            stopped = true;
            _syncDetail = "Sync did not finish";
        }
        finally
        {
            var summary = stopped
                ? $"Stopped. Copied {copied:N0}, skipped {skipped:N0}."
                : $"Copied {copied:N0}, skipped {skipped:N0}.";
            // Appending in the finally block gives every pass a history entry, including early
            // returns and failed ones.
            SyncHistoryStore.Append(new SyncHistoryEntry
            {
                StartedUtc = started,
                FinishedUtc = DateTime.UtcNow,
                DeviceName = device.Name,
                Folder = _localFolder,
                Images = images,
                Videos = videos,
                Skipped = skipped,
                Bytes = bytes,
                Details = summary,
                Errors = string.Join(Environment.NewLine, sessionErrors),
                Lines = SyncSessionLog.Snapshot()
            });
            SyncSessionLog.End();
            // Flushing here persists the locations noted during the pass by NoteFile and
            // NoteIfMissing.
            LocationIndex.Flush();
            IsSyncing = false;
            _syncDetail = "";
            OnPropertyChanged(nameof(SyncToolTip));
            OnPropertyChanged(nameof(SyncStatus));
            if (!IsLocalView && SelectedDevice != null && !_catalogComplete && !IsLoading && !IsDownloading && !IsDeleting)
                StartPrefetch(_loadVersion);
        }
    }

    /// <summary>True when an item falls inside the date range on screen and matches
    /// the media filter on screen.</summary>
    private bool ShowsInCurrentFilter(PhotoItem photo)
        => DateWindow.HasBounds && DateWindow.Contains(photo.CapturedAt) && MatchesSync(photo, MediaFilter);

    /// <summary>
    /// Applies the map's media kind and date range. The visible listing was fetched with the
    /// on-screen filters, so each item is checked against the sync settings again.
    /// </summary>
    private static bool AllowedBySync(PhotoItem photo, LibraryMap map)
        => MatchesSync(photo, map.Media) && new CaptureWindow(map.RangeFrom, map.RangeTo).Contains(photo.CapturedAt);

    /// <summary>Copies the items already on screen. Older, newer, or different filter
    /// results continue through the full catalog pass, where HandledPaths prevents
    /// anything here from being counted or copied twice.</summary>
    private async Task<VisibleSync> CopyVisibleWindowAsync(
        LibraryMap map,
        ConnectedDevice device,
        Dictionary<string, List<long>> localSizes,
        List<string> errors)
    {
        // The set is returned even on early exits, and then it is empty, so the catalog phase
        // handles every item itself.
        var handled = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Without date bounds on screen there is no visible window, and the catalog pass does all
        // the work.
        if (!DateWindow.HasBounds || SelectedDevice is null)
            return new VisibleSync(0, 0, handled);

        SetSyncDetail("Syncing items in the current date range...");
        IReadOnlyList<PhotoItem> photos;
        try
        {
            var progress = new Progress<string>(SetSyncDetail);
            // If listing the on-screen range throws, the error is recorded and an empty result
            // lets the catalog phase cover those items.
            photos = await _camera.ListDateWindowAsync(DateWindow, MediaFilter, progress, CancellationToken.None);
        }
        catch (Exception ex)
        {
            AppLog.Write("Couldn't read the current date range: " + ex.Message);
            errors.Add(ex.Message);
            return new VisibleSync(0, 0, handled);
        }
        if (!string.Equals(SelectedDevice?.Id, device.Id, StringComparison.OrdinalIgnoreCase))
            return new VisibleSync(0, 0, handled);

        // Sorting follows _newestFirst, so copying runs in the same date direction as the display.
        var pending = photos.Where(photo => AllowedBySync(photo, map)).ToList();
        pending = _newestFirst
            ? pending.OrderByDescending(photo => photo.CapturedAt).ToList()
            : pending.OrderBy(photo => photo.CapturedAt).ToList();

        int copied = 0;
        int skippedCount = 0;
        for (int i = 0; i < pending.Count; i++)
        {
            if (_syncStop || !map.SyncEnabled)
                break;

            var photo = pending[i];
            var position = $"{i + 1:N0} of {pending.Count:N0}";
            // Skipped items go into handled so the catalog phase doesn't count them a second time.
            // Failed copies are left out so it retries them.
            if (IsExcludedFromSync(map, photo) || AlreadyLocal(localSizes, photo, map))
            {
                handled.Add(photo.DevicePath);
                skippedCount++;
                var leftOut = IsExcludedFromSync(map, photo);
                if (!leftOut)
                    IndexExistingSyncFile(photo, map);
                SetSyncDetail(leftOut
                    ? $"Left out of synchronization: {photo.FileName} ({position})"
                    : $"Already on this PC: {photo.FileName} ({position})");
                SyncSessionLog.Add(photo.FileName, "Skipped", (long)photo.SizeBytes,
                    leftOut ? "Left out of synchronization" : "Already on this PC");
                continue;
            }

            SetSyncDetail($"Syncing current date range: {photo.FileName} ({position})");
            // A null return means the failure is already in the error list and session log, so
            // nothing more is recorded here.
            var destination = await TryCopySyncFileAsync(photo, map, localSizes, errors);
            if (destination != null)
            {
                handled.Add(photo.DevicePath);
                copied++;
                NoteSyncedLocal(destination, photo);   // the open Local view gains it in place
                // Republishing the cached scan shows the new file on the open local page without
                // reading the folder.
                if (IsLocalView)
                    RepublishLocalScan();
            }
        }

        // When the local view is open with no cached scan to extend, it is reloaded once after the
        // loop. When another view is showing, the cache is dropped so the next visit rescans.
        if (copied > 0 && IsLocalView && _localScan == null)
        {
            await LoadLocalLibraryAsync(false);
        }
        else if (copied > 0 && !IsLocalView)
        {
            _localScan = null;
            _localScanKey = null;
        }
        return new VisibleSync(copied, skippedCount, handled);
    }

    /// <summary>The local path a synced photo is saved under - inside its album
    /// folder when the device lists one, directly in the local folder otherwise.</summary>
    private string DestinationFor(PhotoItem photo)
    {
        var album = AlbumFolder(photo.DevicePath);
        // For album "Trips" and file IMG_1.HEIC this gives the local folder, then Trips, then
        // IMG_1.HEIC. HEIC-to-JPEG renaming is not applied here.
        return Path.Combine(string.IsNullOrWhiteSpace(album) ? _localFolder : Path.Combine(_localFolder, album), photo.FileName);
    }

    /// <summary>One synced file. Returns the saved path, or null if it had to be
    /// skipped (the failures are already in the session log and `errors`).</summary>
    private async Task<string?> TryCopySyncFileAsync(
        PhotoItem photo,
        LibraryMap map,
        Dictionary<string, List<long>> localSizes,
        List<string> errors)
    {
        // This is the same copy step as the catalog loop, but it returns the path instead of
        // updating counters and a failure streak.
        try
        {
            var timer = System.Diagnostics.Stopwatch.StartNew();
            var destination = await SaveSyncCopyAsync(photo, map, errors);
            timer.Stop();
            if (destination == null)
            {
                errors.Add(photo.FileName + ": the saved file was empty.");
                SyncSessionLog.Add(photo.FileName, "Error", 0, "The saved file was empty.");
                return null;
            }
            var info = new FileInfo(destination);
            RememberSyncedSize(localSizes, photo, destination, info.Length);
            TransferRate.Note(info.Length, timer.Elapsed);
            SyncSessionLog.Add(photo.FileName, "Copied", info.Length, "");
            AppLog.Detail("Sync copied " + photo.FileName);
            if (_phonePresent)
                ProbeLinkAsync();
            return destination;
        }
        catch (Exception ex)
        {
            errors.Add($"{photo.FileName}: {ex.Message}");
            SyncSessionLog.Add(photo.FileName, "Error", 0, ex.Message);
            AppLog.Write($"Sync skipped {photo.FileName}: {ex.Message}");
            return null;
        }
    }

    /// <summary>Copies one synced photo, converting HEIC to JPEG when asked. Returns
    /// the saved path (the caller counts it), or null when the saved file is missing
    /// or empty - the caller records those failures.</summary>
    private async Task<string?> SaveSyncCopyAsync(
        PhotoItem photo,
        LibraryMap map,
        List<string> errors)
    {
        var album = AlbumFolder(photo.DevicePath);
        var folder = string.IsNullOrWhiteSpace(album) ? _localFolder : Path.Combine(_localFolder, album);
        Directory.CreateDirectory(folder);

        // Conversion needs both the map setting and a HEIC file name. Anything else is copied as
        // is.
        var convert = map.ConvertHeicToJpeg && IsHeicName(photo.FileName);
        var targetName = convert ? Path.ChangeExtension(photo.FileName, ".jpg") : photo.FileName;
        var destination = Path.Combine(folder, targetName);
        // For IMG_1.HEIC, the destination is IMG_1.jpg and the raw copy first lands in
        // IMG_1.jpg.heic-tmp. Without conversion, writePath is the destination, so an existing
        // file of that name is deleted and replaced.
        var writePath = convert ? destination + ".heic-tmp" : destination;
        if (File.Exists(writePath))
            File.Delete(writePath);
        // Removing an old JPEG first means a leftover from an earlier pass can't pass the
        // existence and size check below if conversion fails.
        if (convert && File.Exists(destination))
            File.Delete(destination);
        // Passing null progress and CancellationToken.None means a large file copy can't be
        // interrupted midway by the stop flag.
        await _camera.CopyFileAsync(photo.DevicePath, writePath, photo.SizeBytes, null, CancellationToken.None);

        if (convert)
        {
            try
            {
                SetSyncDetail("Converting " + photo.FileName);
                AppLog.Write("Converting " + photo.FileName + " to JPEG.");
                // Conversion runs on a worker thread. The temporary file is removed only after it
                // succeeds.
                await Task.Run(() => HeicBitmap.ConvertFile(writePath, destination));
                File.Delete(writePath);
                AppLog.Write("Converted " + photo.FileName + " to JPEG.");
            }
            catch (Exception ex)
            {
                // The conversion failed: keep the file as it came, under its own name.
                AppLog.Write("Couldn't convert " + photo.FileName + " to JPEG: " + ex.Message);
                // The fallback replaces any existing file under the original name. If the
                // temporary file is gone too, destination names a missing file, and the check
                // below returns null.
                var original = Path.Combine(folder, photo.FileName);
                if (File.Exists(original))
                    File.Delete(original);
                if (File.Exists(writePath))
                    File.Move(writePath, original);
                destination = original;
            }
        }

        var destinationInfo = new FileInfo(destination);
        // A missing or zero-length result returns null before any timestamp, location or
        // encryption work is done.
        if (!destinationInfo.Exists || destinationInfo.Length <= 0)
            return null;

        // The capture time is stamped before location indexing and encryption, so both work on the
        // final file.
        StampCaptureTime(destination, photo.CapturedAt);
        try
        {
            LocationIndex.NoteFile(destination);
        }
        catch (Exception ex)
        {
            AppLog.Write("Couldn't save the location of " + photo.FileName + ": " + ex.Message);
        }

        try
        {
            // An encryption failure does not fail the copy. The path is still returned and counted
            // as copied, with the error listed for the history.
            FolderVault.EncryptIfEnabled(_localFolder, destination);
        }
        catch (Exception ex)
        {
            // The file is in the folder either way - say so, and leave it readable.
            AppLog.Write("Sync copied " + photo.FileName + " but could not encrypt it: " + ex.Message);
            errors.Add(photo.FileName + " was copied but not encrypted: " + ex.Message);
        }
        return destination;
    }


    /// <summary>Reads GPS from a synced file that a previous pass left behind.</summary>
    private void IndexExistingSyncFile(PhotoItem photo, LibraryMap map)
    {
        try
        {
            // For a HEIC item under conversion, the converted JPEG is preferred when it exists.
            // Otherwise the path under the original name is used.
            var destination = DestinationFor(photo);
            if (map.ConvertHeicToJpeg && IsHeicName(photo.FileName))
            {
                var converted = Path.ChangeExtension(destination, ".jpg");
                if (File.Exists(converted))
                    destination = converted;
            }
            LocationIndex.NoteIfMissing(destination);
        }
        catch (Exception ex)
        {
            AppLog.Write("Couldn't save the location of " + photo.FileName + ": " + ex.Message);
        }
    }

    /// <summary>Records a just-synced file at its catalog size, and under its
    /// converted name at the saved size, so later checks see it as already local.</summary>
    private static void RememberSyncedSize(
        Dictionary<string, List<long>> index,
        PhotoItem photo,
        string destination,
        long savedLength)
    {
        // For IMG_1.HEIC listed at 2,000,000 bytes and saved as IMG_1.jpg at 900,000, the index
        // gains IMG_1.HEIC with 2,000,000 and IMG_1.jpg with 900,000.
        RememberLocalSize(index, photo.FileName, (long)photo.SizeBytes);
        var converted = Path.GetFileName(destination);
        if (!string.Equals(converted, photo.FileName, StringComparison.OrdinalIgnoreCase))
            RememberLocalSize(index, converted, savedLength);
    }

    /// <summary>Puts a just-synced file straight into the local scan cache so the
    /// open Local view shows it immediately, without a full rescan. A no-op when
    /// there is no cached scan or the view isn't the local folder anymore.</summary>
    private void NoteSyncedLocal(string path, PhotoItem source)
    {
        // A cache built for a different folder can't be patched, so it is dropped and the next
        // local load rescans.
        if (_localScan == null || !string.Equals(_localScanKey, _localFolder, StringComparison.OrdinalIgnoreCase))
        {
            _localScan = null;
            _localScanKey = null;
            return;
        }
        // Removing any entry with the same path first means copying a file again replaces its
        // entry instead of adding a duplicate.
        _localScan.RemoveAll(item => string.Equals(item.DevicePath, path, StringComparison.OrdinalIgnoreCase));
        // For encrypted files the plain length is shown. Negative values are clamped to zero
        // before the cast to ulong.
        long displayLength = FolderVault.PlainLength(path) ?? new FileInfo(path).Length;
        _localScan.Add(new PhotoItem(path, Path.GetFileName(path), source.CapturedAt,
            (ulong)Math.Max(0, displayLength), source.Kind, LocalLibrary.Header(_localFolder, path)));
    }

    /// <summary>Shows the cached local scan again - filtered, arranged and paged -
    /// without reading the folder.</summary>
    private void RepublishLocalScan()
    {
        if (_localScan == null || !IsLocalView)
            return;

        // Filtering, arranging and folder counts are rebuilt from the cache, and the catalog is
        // marked complete because the whole folder is already in memory.
        var shown = ArrangeLocal(_localScan.Where(MatchesLocal));
        _folderCounts.Clear();
        foreach (var group in shown.GroupBy(photo => photo.GroupHeader))
            _folderCounts[group.Key] = CountPhrase(group);
        _catalogCount = shown.Count;
        _catalogComplete = true;

        // A page index past the end is pulled back to the last page. With a page size of 50, 120
        // items and page 3, start 150 becomes page 2 at start 100, which shows 20 items and has no
        // next page.
        var start = Math.Max(0, _pageIndex) * PageSize;
        if (start >= shown.Count && shown.Count > 0)
        {
            _pageIndex = Math.Max(0, (shown.Count - 1) / PageSize);
            start = _pageIndex * PageSize;
        }
        ShowPhotoPage(shown.Skip(start).Take(PageSize).ToList());
        _hasNextPage = start + PageSize < shown.Count;
        RebuildOrder();
        RebuildDayGroups();
        NotifyPage();
        UpdateStatus();
        NotifyChrome();
        OnPropertyChanged(nameof(ShowFlatPhotos));
        OnPropertyChanged(nameof(ShowGroupedPhotos));
        OnPropertyChanged(nameof(ShowFolderActions));
    }

    /// <summary>Sets the sync progress text on the UI thread.</summary>
    private void SetSyncDetail(string text)
    {
        void Apply()
        {
            _syncDetail = text;
            OnPropertyChanged(nameof(SyncToolTip));
            OnPropertyChanged(nameof(SyncStatus));
        }

        // With no application dispatcher, or when already on the UI thread, the text is applied
        // inline. Otherwise it is queued with BeginInvoke, so the update may land after the caller
        // moves on.
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher == null || dispatcher.CheckAccess())
        {
            Apply();
            return;
        }
        dispatcher.BeginInvoke(new Action(Apply));
    }

    /// <summary>Every file under the folder, by name, with the sizes found for it
    /// (the plain size for encrypted files).</summary>
    private static Dictionary<string, List<long>> IndexLocalSizes(string root)
    {
        // Each name maps to a list because the same file name can exist in several album folders
        // with different sizes.
        var index = new Dictionary<string, List<long>>(StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrWhiteSpace(root) || !Directory.Exists(root))
            return index;

        IEnumerable<string> files;
        try
        {
            files = Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories);
        }
        catch (Exception ex)
        {
            AppLog.Write("Couldn't check the local folder: " + ex.Message);
            return index;
        }

        foreach (var file in files)
        {
            try
            {
                long length = FolderVault.PlainLength(file) ?? new FileInfo(file).Length;
                // Zero-length files are left out, so an empty leftover never makes an item look
                // already local.
                if (length <= 0)
                    continue;
                RememberLocalSize(index, Path.GetFileName(file), length);
            }
            catch (Exception ex)
            {
                AppLog.Write("Couldn't check " + file + ": " + ex.Message);
            }
        }
        return index;
    }

    /// <summary>
    /// Sizes are appended without checking for duplicates, and lookups only test whether any entry
    /// matches.
    /// </summary>
    private static void RememberLocalSize(Dictionary<string, List<long>> index, string fileName, long length)
    {
        if (!index.TryGetValue(fileName, out var lengths))
        {
            lengths = new List<long>();
            index[fileName] = lengths;
        }
        lengths.Add(length);
    }

    /// <summary>The local copy of a device item with the same name and size, while
    /// sync is on or running; null otherwise.</summary>
    private string? FindSyncedCopy(PhotoItem photo)
    {
        // Disk files and zero-size items never have a synced copy. The lookup also returns null
        // unless sync is either running or switched on.
        if (IsDiskFile(photo) || photo.SizeBytes == 0 || !IsSyncing && !IsSyncOn)
            return null;
        if (string.IsNullOrWhiteSpace(_localFolder) || !Directory.Exists(_localFolder))
            return null;

        try
        {
            // The file name is used as the search pattern across all subfolders. The first file
            // whose plain or on-disk length equals the catalog size is returned.
            foreach (var file in Directory.EnumerateFiles(_localFolder, photo.FileName, SearchOption.AllDirectories))
            {
                long length = FolderVault.PlainLength(file) ?? new FileInfo(file).Length;
                if (length == (long)photo.SizeBytes)
                    return file;
            }
        }
        catch (Exception ex)
        {
            AppLog.Write("Couldn't check the synced copy of " + photo.FileName + ": " + ex.Message);
        }
        return null;
    }

    /// <summary>True when a file of the same name and size is already in the folder,
    /// or its converted JPEG is when HEIC conversion is on.</summary>
    private static bool AlreadyLocal(Dictionary<string, List<long>> index, PhotoItem photo, LibraryMap? map = null)
    {
        // An item with a catalog size of zero is never treated as local, so it is always
        // attempted.
        if (photo.SizeBytes == 0)
            return false;

        if (index.TryGetValue(photo.FileName, out var lengths) &&
            lengths.Any(length => length == (long)photo.SizeBytes))
            return true;

        // A converted JPEG matches by name alone. Its size is not compared, because conversion
        // changes the size.
        if (map?.ConvertHeicToJpeg == true && IsHeicName(photo.FileName))
        {
            var converted = Path.ChangeExtension(photo.FileName, ".jpg");
            if (!string.IsNullOrWhiteSpace(converted) && index.TryGetValue(converted, out var convertedLengths) &&
                convertedLengths.Count > 0)
                return true;
        }
        return false;
    }

    /// <summary>Deletes every media file under the folder.</summary>
    private static void ClearSyncedFiles(string root)
    {
        if (string.IsNullOrWhiteSpace(root) || !Directory.Exists(root))
            return;

        // Only files with a media extension are deleted, and other files in the folder are kept.
        foreach (var file in Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories))
        {
            if (!IsLocalMedia(Path.GetExtension(file)))
                continue;
            // A file that can't be deleted is logged, and clearing continues with the rest.
            try
            {
                File.Delete(file);
            }
            catch (Exception ex)
            {
                AppLog.Write("Couldn't clear " + file + ": " + ex.Message);
            }
        }
    }
}
