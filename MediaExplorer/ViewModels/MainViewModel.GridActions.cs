/*
 * Handles the user's actions on the photo grid: reading the device's facts, deleting, copying to
 * the clipboard, converting, saving to disk, showing a map, flipping the sort order, and folding a
 * fresh device list into Devices. Many actions first stop the background thumbnail prefetch with
 * CancelPrefetch and, once done, restart it with StartPrefetch(_loadVersion) if a device is still
 * selected and the catalog isn't complete. The busy flags IsLoading, IsDeleting and IsDownloading
 * feed the CanExecute predicates, so most commands turn unavailable while one of these is set.
 * Prompts and progress come from _prompts, and device reads, copies and deletes go through
 * _camera.
 */
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MediaExplorer.Models;
using MediaExplorer.Services;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Threading;

namespace MediaExplorer.ViewModels;

public partial class MainViewModel : ObservableObject, IDisposable
{
    public event EventHandler<DeviceFacts>? DeviceFactsUpdated;

    /// <summary>
    /// The device's own facts - battery, and how full the storage is.
    /// Answered from the cache when it holds this device's facts; otherwise
    /// read live, with the thumbnail prefetch paused meanwhile.
    /// </summary>
    public async Task<DeviceFacts?> ReadDeviceFactsAsync()
    {
        // Having no selected device is an exception for the caller, not a null result; a null can
        // only come from LoadFactsAsync.
        var device = SelectedDevice ?? throw new InvalidOperationException("Connect an iPhone or iPad first.");
        // The field is read once into a local, so the null check and the await see the same task;
        // awaiting it lets a warm-up read that is already running fill the cache before the check
        // below.
        var warmup = _factsWarmup;
        if (warmup != null)
        {
            await warmup;
        }
        // The cache only answers for the device it was read from, with ids compared
        // case-insensitively, so another device's facts are never returned.
        if (_cachedFacts != null && string.Equals(_factsDeviceId, device.Id, StringComparison.OrdinalIgnoreCase))
        {
            return _cachedFacts;
        }
        // Pause the thumbnail prefetch while the device is read.
        CancelPrefetch();
        try
        {
            return await LoadFactsAsync(device);
        }
        finally
        {
            // Runs whether LoadFactsAsync returned or threw; the prefetch comes back only when
            // nothing else is loading or deleting and the catalog still has gaps.
            if (SelectedDevice != null && !_catalogComplete && !IsDeleting && !IsLoading)
            {
                StartPrefetch(_loadVersion);
            }
        }
    }

    public void CancelActiveLoad()
    {
        CancelLoad();
        ShowLoadDialog = false;
        IsLoading = false;
        // Shows the device's name when one is still selected, otherwise says the load was
        // canceled.
        StatusText = SelectedDevice == null ? "Loading canceled" : SelectedDevice.Name;
        NotifyPage();
    }

    /// <summary>
    /// Full metadata for the one picture being looked at, read on demand and
    /// not cached.
    /// </summary>
    async Task<IReadOnlyList<PhotoProperty>> LoadFullPropertiesAsync(PhotoItem photo)
    {
        // The prefetch is stopped for this read, and nothing here restarts it.
        CancelPrefetch();
        return await _camera.ReadPropertiesAsync(photo);
    }

    [RelayCommand(CanExecute = nameof(CanDeleteSelection))]
    async Task DeleteSelectedAsync()
    {
        // ToList takes a copy, so later changes to the selection don't alter the list being
        // deleted.
        var photos = _selected.ToList();
        if (photos.Count == 0 || IsDeleting)
        {
            return;
        }

        // True only when every selected item is a disk file; a single device item makes it false,
        // and both prompt flags below follow from it.
        var fromDisk = photos.All(IsDiskFile);
        var name = SelectedDevice?.Name ?? "this device";
        var choice = _prompts.ConfirmDelete(
            name,
            photos.Count,
            localLibrary: fromDisk,
            syncEnabled: fromDisk && IsSyncOn);
        if (!choice.Accepted)
        {
            return;
        }

        // Take the photos out of the sync as well, when asked.
        if (choice.RemoveFromSync)
        {
            // Done before the delete itself, with the same snapshot of photos.
            ExcludeFromSync(photos);
        }

        await DeleteInternalAsync(photos);
    }

    [RelayCommand(CanExecute = nameof(CanShowMap))]
    async Task ShowMapAsync()
    {
        IReadOnlyList<PhotoItem> items;
        // Three sources: the local scan filtered and arranged as the grid shows it, the photos
        // already on the page when no device is selected, or every item the device matches for the
        // current filter and date window.
        if (IsLocalView)
        {
            // A local view with no scan yet gives the map an empty list.
            items = _localScan == null
                ? new List<PhotoItem>()
                : ArrangeLocal(_localScan.Where(MatchesLocal)).ToList();
        }
        else if (SelectedDevice == null)
        {
            items = Photos.ToList();
        }
        else
        {
            items = await _camera.MatchingItemsAsync(MediaFilter, DateWindow, CancellationToken.None);
        }

        // The map gets three callbacks: find a photo's location, load its thumbnail, and open the
        // viewer on a picked photo.
        _prompts.ShowMap(items, LocateOnMapAsync, LoadMapThumbnailAsync, photo =>
        {
            // The picked photo is matched by DevicePath, case-insensitively; when none matches,
            // the viewer opens at the first item.
            var index = 0;
            for (var i = 0; i < items.Count; i++)
            {
                if (string.Equals(items[i].DevicePath, photo.DevicePath, StringComparison.OrdinalIgnoreCase))
                {
                    index = i;
                    break;
                }
            }
            _prompts.ShowViewer(items, index);
        });
    }

    Task LoadMapThumbnailAsync(PhotoItem photo, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        // Uses ThumbnailPixels when positive, else a size derived from ViewSize, and never asks
        // for less than 180: 120 becomes 180, while 256 stays 256.
        var pixels = ThumbnailPixels > 0 ? ThumbnailPixels : PhotoViewMetrics.ThumbPixels(ViewSize);
        return RequestThumbnailAsync(photo, Math.Max(pixels, 180));
    }

    private bool CanShowMap() => IsLocalView && IsLicensed && !IsDeleting && !IsDownloading;

    public string MapToolTip => IsLocalView
        ? "Show the filtered items on a map"
        : "Map is available for items on this PC";

    async Task LocateOnMapAsync(PhotoItem photo, CancellationToken token)
    {
        // A photo already checked returns at once, so the map never reads a file twice.
        if (photo.LocationChecked)
        {
            return;
        }

        if (IsDiskFile(photo))
        {
            try
            {
                // A file that has gone from disk is marked checked, so it isn't tried again.
                if (!File.Exists(photo.DevicePath))
                {
                    photo.MarkLocationChecked();
                    return;
                }
                var size = (long)photo.SizeBytes;
                // The index is keyed on path and size; on a miss the file is indexed on a worker
                // thread, then looked up again with the size and, as a last try, with a size of 0.
                if (!LocationIndex.TryGet(photo.DevicePath, size, out var hit))
                {
                    await Task.Run(() => LocationIndex.NoteFile(photo.DevicePath), token);
                    if (!LocationIndex.TryGet(photo.DevicePath, size, out hit))
                    {
                        LocationIndex.TryGet(photo.DevicePath, 0, out hit);
                    }
                }
                if (hit.Has)
                {
                    photo.RememberLocation(hit.Latitude, hit.Longitude);
                }
                else
                {
                    photo.MarkLocationChecked();
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation leaves the photo unchecked, so a later map pass tries it again.
                throw;
            }
            catch (Exception ex)
            {
                // Any other failure is logged and the photo marked checked, so it isn't retried.
                AppLog.Write("Couldn't read a map location for " + photo.FileName + ": " + ex.Message);
                photo.MarkLocationChecked();
            }
            return;
        }

        byte[]? bytes = null;
        try
        {
            // Only the start of a device file is read: at most 8 MiB for a video and 16 MiB for a
            // photo; an unknown size of 0 reads 4 MiB. A 3 MB photo reads all 3 MB, a 50 MB video
            // reads its first 8 MiB.
            long limit = photo.IsVideo ? 8L * 1024 * 1024 : 16L * 1024 * 1024;
            var cap = photo.SizeBytes > 0
                ? (int)Math.Min(photo.SizeBytes, (ulong)limit)
                : (int)Math.Min(limit, 4L * 1024 * 1024);
            bytes = await _camera.ReadPrefixAsync(photo.DevicePath, Math.Max(cap, 1), token);
            if (bytes == null || !GeoLocation.TryLocate(bytes, out _, out _))
            {
                // Only a video larger than what was read gets a second try on its last 4 MiB,
                // which replaces the prefix; photos never do.
                if (photo.IsVideo && photo.SizeBytes > (ulong)cap)
                {
                    bytes = await _camera.ReadTailAsync(photo.DevicePath, 4 * 1024 * 1024, token);
                }
            }
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            // If only the tail read fails, bytes still holds the prefix, and it is parsed again
            // below.
            AppLog.Write("Couldn't read a map location for " + photo.FileName + ": " + ex.Message);
        }

        // Whatever buffer survived is parsed once more; no location, or no bytes at all, marks the
        // photo checked.
        if (bytes != null && GeoLocation.TryLocate(bytes, out var latitude, out var longitude))
        {
            photo.RememberLocation(latitude, longitude);
        }
        else
        {
            photo.MarkLocationChecked();
        }
    }

    [RelayCommand(CanExecute = nameof(CanReorder))]
    Task ToggleOrderAsync()
    {
        // The flag flips first and the three bound properties are raised, so the button label and
        // tooltip change with it.
        _newestFirst = !_newestFirst;
        OnPropertyChanged(nameof(NewestFirst));
        OnPropertyChanged(nameof(OrderLabel));
        OnPropertyChanged(nameof(OrderToolTip));
        // The camera gets the new order before the reload starts.
        _camera.UseNewestFirst(_newestFirst);
        // Every item's position moves with the new order, so the view goes back to the first page
        // and its cached pages are dropped.
        _pageIndex = 0;
        DropViewCaches();
        return LoadCameraRollAsync(showDialog: true);
    }

    private bool CanReorder() => IsLicensed && !IsLoading && !IsDeleting && !IsDownloading;

    [RelayCommand(CanExecute = nameof(CanDownloadSelection))]
    Task DownloadSelectedAsync() => DownloadAsync(_selected.ToList());

    [RelayCommand(CanExecute = nameof(CanCopySelection))]
    async Task CopySelectedAsync()
    {
        var photos = _selected.ToList();
        if (photos.Count == 0 || IsDeleting || IsDownloading)
        {
            return;
        }

        // If any selected item is locked and the vault isn't unlocked, nothing is copied at all.
        if (photos.Any(p => p.IsLocked) && !TryUnlockVault())
        {
            return;
        }

        var drop = new StringCollection();
        // Temporary copies to remove once Windows has had time to read them.
        // They have to outlive this method - a drop list that points at a file
        // already deleted pastes nothing.
        var temps = new List<string>();

        try
        {
            foreach (var item in photos)
            {
                // Gives the path to put on the clipboard and, when one was made, a temporary copy
                // to clean up later.
                var (path, temp) = await GetLocalFileAsync(item);
                // An item that can't be resolved is skipped; the status set here stays only if
                // nothing else is copied.
                if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                {
                    StatusText = "Couldn't copy " + item.FileName;
                    continue;
                }
                drop.Add(path);
                if (!string.IsNullOrWhiteSpace(temp))
                {
                    temps.Add(temp);
                }
            }

            if (drop.Count == 0)
            {
                StatusText = "Nothing was copied.";
                return;
            }

            // The awaits above resume on the calling context, so this WPF clipboard call runs on
            // the thread that started the command.
            Clipboard.SetFileDropList(drop);
            StatusText = drop.Count == 1 ? "Copied 1 item" : $"Copied {drop.Count} items";
        }
        catch (Exception ex)
        {
            StatusText = "Couldn't copy to the clipboard.";
            AppLog.Write("Clipboard copy failed: " + ex.Message);
            // The finally below still runs after this return.
            return;
        }
        finally
        {
            // Only paths FolderVault calls temporary are removed, five minutes later; the delay
            // isn't awaited, so the method returns at once, and this runs even after a failure.
            foreach (var temp in temps.Where(FolderVault.IsTemporary))
            {
                _ = Task.Delay(TimeSpan.FromMinutes(5)).ContinueWith(_ => FolderVault.DeleteTemp(temp));
            }
        }
    }

    private bool CanCopySelection() => SelectionCount > 0 && !IsLoading && !IsDeleting && !IsDownloading;
    private bool CanConvertSelection() => HasSelection && !IsLoading && !IsDeleting && !IsDownloading;

    [RelayCommand(CanExecute = nameof(CanConvertSelection))]
    async Task ConvertSelectedAsync()
    {
        // The busy state is checked again when the command runs, not only in CanExecute.
        if (_selected.Count == 0 || IsDownloading)
        {
            return;
        }

        // The prompt gets a copy of the selection and the local folder; null or an empty pick
        // means the user backed out.
        var choice = _prompts.AskConvert(_selected.ToList(), _localFolder);
        if (choice == null || choice.Items.Count == 0)
        {
            return;
        }

        await ConvertAsync(choice);
    }

    /// <summary>
    /// Asks which items to save and where, then copies them from the device one
    /// by one, optionally converting HEIC to JPEG and deleting each saved file
    /// from the device.
    /// </summary>
    /// <remarks>
    /// Returns the device paths that were deleted from the device. Empty when
    /// nothing was deleted.
    /// </remarks>
    public async Task<IReadOnlyList<string>> DownloadAsync(IReadOnlyList<PhotoItem> items)
    {
        if (items.Count == 0 || IsDownloading)
        {
            return Array.Empty<string>();
        }

        var selected = items.ToList();
        // This estimate is only for the prompt; once the user narrows the list, it is worked out
        // again from the chosen items.
        var estimate = DownloadEstimate.From(selected);

        var choice = _prompts.AskDownload(
            estimate,
            selected,
            ListCatalogAsync);
        if (choice == null || choice.Items.Count == 0)
        {
            return Array.Empty<string>();
        }
        // From here on, only the items picked in the prompt are saved.
        items = choice.Items.ToList();
        estimate = DownloadEstimate.From(items);

        // The prefetch is stopped, and IsDownloading set, before the progress session opens; the
        // finally below undoes both.
        CancelPrefetch();
        IsDownloading = true;
        var session = _prompts.BeginDownload(items.Count, estimate.TotalBytes);
        // The wall-clock start goes into the result, while the stopwatch gives the elapsed time.
        var started = DateTime.Now;
        var clock = System.Diagnostics.Stopwatch.StartNew();
        var saved = 0;
        long savedBytes = 0;
        var deleted = 0;
        var deletedPaths = new List<string>();
        var failed = new List<string>();
        var deleteFailed = new List<string>();
        var missed = new List<string>();
        var canceled = false;
        try
        {
            for (var i = 0; i < items.Count; i++)
            {
                // Stop is checked only between files; the current file and every one after it are
                // listed as missed.
                if (session.StopRequested)
                {
                    canceled = true;
                    missed.AddRange(items.Skip(i).Select(item => item.FileName));
                    break;
                }
                var photo = items[i];
                session.ReportItem(i + 1, items.Count, photo.FileName);
                // A new progress reporter for each file sends its byte counts to the session.
                var progress = new Progress<long>(session.ReportBytes);
                try
                {
                    // The folder is created and a free name chosen before anything is copied.
                    var path = DownloadDestination(choice, photo);
                    var convert = choice.ConvertHeicToJpeg && IsHeicName(photo.FileName);
                    // A file to convert lands under a temporary name first: IMG_1.HEIC with
                    // conversion on goes to IMG_1.jpg.heic-tmp, and only the decoded JPEG takes
                    // the name IMG_1.jpg.
                    var writePath = convert ? path + ".heic-tmp" : path;
                    // Not cancellable mid-file: leaving a half-written photo in place
                    // under its real name would look exactly like a saved one. A file
                    // that does finish before the Stop lands is counted as saved.
                    var read = await _camera.CopyFileAsync(photo.DevicePath, writePath, photo.SizeBytes, progress, CancellationToken.None);
                    if (convert)
                    {
                        try
                        {
                            session.ReportItem(i + 1, items.Count, "Converting " + photo.FileName);
                            AppLog.Write("Converting " + photo.FileName + " to JPEG.");
                            // Decoding runs on a worker thread; the temporary HEIC is deleted only
                            // after the JPEG was written.
                            await Task.Run(() => HeicBitmap.ConvertFile(writePath, path));
                            File.Delete(writePath);
                            AppLog.Write("Converted " + photo.FileName + " to JPEG.");
                        }
                        catch (Exception ex)
                        {
                            // The HEIC is intact, it just would not decode. Keep it.
                            AppLog.Write("Couldn't convert " + photo.FileName + " to JPEG: " + ex.Message);
                            // The kept HEIC gets its original file name in the same folder,
                            // numbered if taken, and is counted as saved.
                            var heicPath = UniqueDownloadPath(Path.GetDirectoryName(path) ?? choice.Folder, photo.FileName);
                            File.Move(writePath, heicPath);
                            path = heicPath;
                        }
                    }
                    // Measured on the final file; a copy that read nothing or left an empty file
                    // raises an IOException, which the catch below counts as failed.
                    var size = new FileInfo(path).Length;
                    if (read <= 0 || size <= 0)
                    {
                        throw new IOException(photo.FileName + " was not saved completely.");
                    }
                    // A download into a protected folder is encrypted like the rest of it.
                    if (FolderVault.Protects(path))
                        await Task.Run(() => FolderVault.EncryptFile(path));
                    saved++;
                    savedBytes += size;
                    session.ItemFinished(size);

                    // Deletion is tried only after the file is confirmed saved and counted.
                    if (choice.DeleteAfter)
                    {
                        try
                        {
                            // Only a file that really left the phone comes off
                            // the grid and is reported as deleted.
                            await _camera.DeleteAsync(photo.DevicePath, CancellationToken.None);
                            RemovePhoto(photo);
                            deleted++;
                            deletedPaths.Add(photo.DevicePath);
                        }
                        catch (Exception ex)
                        {
                            // Saved, but the phone refused to delete it.
                            AppLog.Write(ex.ToString());
                            deleteFailed.Add(photo.FileName);
                        }
                    }
                }
                catch (OperationCanceledException)
                {
                    // Treat it as a user Stop, not as Failed.
                    canceled = true;
                    // A cancellation from copying or converting ends the loop as a stop rather
                    // than a failure.
                    break;
                }
                catch (Exception ex)
                {
                    AppLog.Write(ex.ToString());
                    failed.Add(photo.FileName);
                    // Finishing the item with zero bytes keeps the session's item count moving.
                    session.ItemFinished(0);
                }
            }
        }
        finally
        {
            // Runs even if something escapes the per-item handling, so the busy flag never stays
            // set.
            clock.Stop();
            IsDownloading = false;
            UpdateStatus();
            // Resume the thumbnail prefetch that the download paused.
            if (SelectedDevice != null && !_catalogComplete)
            {
                StartPrefetch(_loadVersion);
            }
        }
        // The summary is shown only when the loop ends normally; the paths returned below let the
        // caller drop the deleted items.
        session.ShowResult(new DownloadResult
        {
            SavedCount = saved,
            SavedBytes = savedBytes,
            DeletedCount = deleted,
            Failed = failed,
            DeleteFailed = deleteFailed,
            Missed = missed,
            Started = started,
            Completed = DateTime.Now,
            Elapsed = clock.Elapsed,
            Canceled = canceled,
            Folder = choice.Folder
        });
        return deletedPaths;
    }

    private static string DownloadDestination(DownloadChoice choice, PhotoItem photo)
    {
        // Example: folder D:\Pics, albums on, device path /DCIM/202401__/IMG_0001.HEIC, conversion
        // and date on, taken 2024-01-05, gives D:\Pics\2024-01\2024-01-05 IMG_0001.jpg, numbered
        // if that name is taken.
        var folder = choice.Folder;

        if (choice.OrganizeAlbums)
        {
            var album = AlbumFolder(photo.DevicePath);
            if (!string.IsNullOrWhiteSpace(album))
            {
                folder = Path.Combine(folder, album);
            }
        }

        // Nothing happens when the folder already exists.
        Directory.CreateDirectory(folder);

        var name = photo.FileName;
        if (choice.ConvertHeicToJpeg && IsHeicName(name))
        {
            name = Path.ChangeExtension(name, ".jpg");
        }
        // Capture dates before 1980 get no date prefix.
        if (choice.IncludeDate && photo.CapturedAt.Year >= 1980)
        {
            name = photo.CapturedAt.ToString("yyyy-MM-dd") + " " + name;
        }

        // Never overwrite a file already in the folder.
        return UniqueDownloadPath(folder, name);
    }

    /// <summary>
    /// The name of the folder a photo sits in on the device, made usable as a
    /// folder name on disk, or null when it sits at the top of the storage.
    /// </summary>
    private static string? AlbumFolder(string devicePath)
    {
        // Slashes become backslashes and the ends are trimmed so the path helpers can parse it:
        // /DCIM/100APPLE/IMG_1.JPG gives folder DCIM\100APPLE and name 100APPLE; IMG_1.JPG alone
        // has no folder and gives null.
        var path = devicePath.Replace('/', '\\').Trim('\\');
        var folder = Path.GetDirectoryName(path);
        var name = string.IsNullOrWhiteSpace(folder) ? "" : Path.GetFileName(folder);
        if (string.IsNullOrWhiteSpace(name))
        {
            return null;
        }

        // Anything still sitting directly in DCIM has no album of its own.
        if (name.Equals("DCIM", StringComparison.OrdinalIgnoreCase)
            || name.Equals("Internal Storage", StringComparison.OrdinalIgnoreCase)
            || name.Equals("Store", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        // A folder named by year and month (202401__) reads as 2024-01.
        var stem = name.TrimEnd('_');
        // Exactly six digits after trailing underscores are trimmed; 202401__ gives 2024-01, while
        // 100APPLE goes on to be cleaned.
        if (stem.Length == 6 && stem.All(char.IsDigit))
        {
            return stem.Substring(0, 4) + "-" + stem.Substring(4);
        }

        // This becomes a real folder on disk.
        var cleaned = string.Join("_", name.Split(Path.GetInvalidFileNameChars(),
            StringSplitOptions.RemoveEmptyEntries));
        return string.IsNullOrWhiteSpace(cleaned) ? null : cleaned;
    }

    private static bool IsHeicName(string fileName)
    {
        var ext = Path.GetExtension(fileName);
        // Matches .heic or .heif in any letter case.
        return ext.Equals(".heic", StringComparison.OrdinalIgnoreCase)
            || ext.Equals(".heif", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A name that is not already taken in the folder, numbered " (2)",
    /// " (3)" and so on when it is.
    /// </summary>
    private static string UniqueDownloadPath(string folder, string fileName)
    {
        // Cleaned the same way as album names; a name made only of invalid characters becomes
        // photo.
        var name = string.Join("_", fileName.Split(Path.GetInvalidFileNameChars(),
            StringSplitOptions.RemoveEmptyEntries));
        if (string.IsNullOrWhiteSpace(name))
        {
            name = "photo";
        }
        var path = Path.Combine(folder, name);
        if (!File.Exists(path))
        {
            return path;
        }
        var stem = Path.GetFileNameWithoutExtension(name);
        var ext = Path.GetExtension(name);
        // IMG.jpg taken gives IMG (2).jpg, then IMG (3).jpg; if every name up to (999) exists, the
        // (999) path is returned.
        for (var n = 2; n < 1000; n++)
        {
            path = Path.Combine(folder, $"{stem} ({n}){ext}");
            if (!File.Exists(path))
            {
                return path;
            }
        }
        return path;
    }

    public void Dispose()
    {
        // Unsubscribing first means no disconnect handler runs while the rest is torn down.
        _camera.Disconnected -= OnDeviceDisconnected;
        _thumbPrefetch?.Cancel();
        CancelPrefetch();
        _loadCancellation?.Cancel();
        _loadCancellation?.Dispose();
        // Stop the background readers before the AFC connection goes away
        // underneath them.
        _thumbnailCancellation.Cancel();
        _thumbnailCancellation.Dispose();
        _syncTimer?.Stop();
        FolderVault.ClearSession();

        // Save what the location index learned.
        LocationIndex.Flush();
        _camera.Dispose();
    }

    private bool CanRefresh() => IsLicensed && !IsDeleting && !IsDownloading;
    private bool CanModifySelection() => HasSelection && !IsLoading && !IsDeleting && !IsDownloading;
    private bool CanViewSelection() => SelectionCount == 1 && !IsLoading && !IsDeleting && !IsDownloading;
    /// <summary>
    /// Saving to disk is offered only in the device view.
    /// </summary>
    private bool CanDownloadSelection() => CanModifySelection() && !IsLocalView;
    private bool CanDeleteSelection() => CanModifySelection();
    /// <summary>
    /// Properties stay available during a download, unlike the other selection commands.
    /// </summary>
    private bool CanShowProperties() => SelectionCount == 1 && !IsLoading && !IsDeleting;

    private void ApplyDeviceList(IReadOnlyList<ConnectedDevice> found, bool reloadRoll)
    {
        if (reloadRoll)
        {
            // An explicit Refresh is the one way back after a manual disconnect.
            _userDisconnected = false;
        }

        // After a manual disconnect the previous selection is forgotten, so it can't be picked
        // again by itself.
        var previousId = _userDisconnected ? null : SelectedDevice?.Id;

        foreach (var device in found)
        {
            UpsertDevice(device);
        }

        // Devices no longer reported are removed, walking backwards so RemoveAt doesn't shift
        // entries not yet visited.
        var liveIds = found.Select(device => device.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
        for (var i = Devices.Count - 1; i >= 0; i--)
        {
            if (!liveIds.Contains(Devices[i].Id))
            {
                Devices.RemoveAt(i);
            }
        }

        // Keeps the previous device if it is still there, else the first Apple device, else the
        // first of any kind, else null.
        var selected = previousId == null
            ? null
            : Devices.FirstOrDefault(device => device.Id == previousId);
        selected ??= Devices.FirstOrDefault(device => device.IsApple) ?? Devices.FirstOrDefault();

        // After a manual disconnect with no Refresh, the list is brought up to date but the
        // selection is left alone.
        if (_userDisconnected && !reloadRoll)
        {
            OnPropertyChanged(nameof(HasDevices));
            return;
        }

        SelectedDevice = selected;

        var present = selected != null;
        // PhoneConnected is raised only when a device appears where there was none, or the last
        // one goes.
        if (present != _phonePresent)
        {
            _phonePresent = present;
            OnPropertyChanged(nameof(PhoneConnected));
            PublishSyncCompleted();
            if (present)
            {
                // Check the link to the phone that just appeared.
                ProbeLinkAsync();
            }
        }
        OnPropertyChanged(nameof(HasDevices));

        // In the local view a present device is warmed up in the background, and the grid is left
        // alone.
        if (IsLocalView)
        {
            if (selected != null)
            {
                _ = WarmDeviceAsync(selected);
            }
            return;
        }

        if (selected == null)
        {
            // With no device, an automatic update keeps a load in progress or photos already
            // shown; otherwise everything is reset and the connect screen shown.
            if (!reloadRoll && (IsLoading || Photos.Count > 0))
            {
                return;
            }

            _presentId = null;
            _loadedForDeviceId = null;
            IsLoading = false;
            ShowConnect();
            return;
        }

        // The presence clock restarts only when a device with a different id appears.
        if (!string.Equals(_presentId, selected.Id, StringComparison.OrdinalIgnoreCase))
        {
            _presentId = selected.Id;
            _presentSinceUtc = DateTime.UtcNow;
        }

        if (reloadRoll)
        {
            _ = LoadCameraRollAsync(showDialog: false);
            return;
        }

        // Example: a device first seen at 10:00:00 isn't settled at an update at 10:00:01, so
        // nothing loads yet; an update from 10:00:02 on can start the load.
        var settled = (DateTime.UtcNow - _presentSinceUtc).TotalSeconds >= 2;
        var alreadyLoadedForDevice = string.Equals(_loadedForDeviceId, selected.Id, StringComparison.OrdinalIgnoreCase);
        // Auto-load needs that setting, no load running, an empty grid, a settled device, the
        // not-before time passed, and no earlier load for this device id.
        if (PlugInAction == DevicePlugInAction.OpenInMediaExplorer
            && !IsLoading && Photos.Count == 0 && settled
            && DateTime.UtcNow >= _autoNotBeforeUtc
            && !alreadyLoadedForDevice)
        {
            _ = LoadCameraRollAsync(showDialog: false);
            return;
        }

        if (PlugInAction != DevicePlugInAction.OpenInMediaExplorer && Photos.Count == 0 && !IsLoading)
        {
            ShowArrivalMessage();
        }
    }

    private void UpsertDevice(ConnectedDevice incoming)
    {
        // Devices are matched by Id; an existing entry keeps its object and only its name is
        // updated.
        var existing = Devices.FirstOrDefault(device => device.Id == incoming.Id);
        if (existing == null)
        {
            Devices.Add(incoming);
        }
        else if (existing.Name != incoming.Name)
        {
            existing.Name = incoming.Name;
            // Whoever uses the device's name hears about the new one.
            DeviceLabelChanged?.Invoke(this, EventArgs.Empty);
        }

        // Apple devices come first, then names in case-insensitive order. Move shifts entries
        // inside the same collection instead of rebuilding it: [Cam, iPad, iPhone] with both Apple
        // becomes [iPad, iPhone, Cam] in two moves.
        var ordered = Devices
            .OrderByDescending(device => device.IsApple)
            .ThenBy(device => device.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();
        for (var i = 0; i < ordered.Count; i++)
        {
            var current = Devices.IndexOf(ordered[i]);
            if (current != i)
            {
                Devices.Move(current, i);
            }
        }
    }
}
