using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MediaExplorer.Models;
using MediaExplorer.Services;

namespace MediaExplorer.ViewModels;

/// <summary>
/// The whole window in one object: what is shown, what is selected and what the buttons are allowed to do.
/// Components only know how to do a particular job — this is the only thing that knows what the user wants.
/// </summary>
public sealed partial class MainViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// The filter's own span when a date filter is set; with no filter, the span of the dates on the
    /// page, or "Any date" when none of them has a usable date.
    /// </summary>
    public string PageDateLabel
    {
        get
        {
            if (_dateFrom is not null || _dateTo is not null)
                return FormatDateSpan(_dateFrom, _dateTo);

            // With no filter there is no span to state, so state the span that really came back — and
            // only from the days a person would recognise. A phone often keeps photographs with no
            // capture date at all, so days before 1980 are left out.
            var days = Photos
                .Select(photo => photo.CapturedAt)
                .Where(day => day.Year >= 1980)
                .ToList();

            if (days.Count == 0)
                return "Any date";

            var newest = days.Max().Date;
            var oldest = days.Min().Date;
            return oldest == newest
                ? PhotoItem.FormatDay(newest)
                : $"{PhotoItem.FormatDay(oldest)}  –  {PhotoItem.FormatDay(newest)}";
        }
    }

    /// <summary>Whether a range filter is in effect.</summary>
    public bool HasDateFilter => _dateFrom is not null || _dateTo is not null;

    /// <summary>"1–48" — where this page sits among the whole set, which is what "page 3" could not say.</summary>
    public string PageLabel
    {
        get
        {
            if (Photos.Count == 0)
                return "";

            var first = _pageIndex * PageSize + 1;
            return $"{first}–{first + Photos.Count - 1}";
        }
    }

    /// <summary>
    /// "Items 49–96 of 2,493" once the total is known. While the catalogue is still being walked the
    /// total is the one known so far, and a "+" says so.
    /// </summary>
    public string ItemRangeLabel
    {
        get
        {
            if (Photos.Count == 0)
                return "Items 0";

            var first = _pageIndex * PageSize + 1;
            var last = first + Photos.Count - 1;
            if (_catalogCount <= 0)
                return $"Items {first}–{last}";

            return _catalogComplete
                ? $"Items {first}–{last} of {_catalogCount:N0}"
                : $"Items {first}–{last} of {_catalogCount:N0}+";
        }
    }

    /// <summary>The footer's middle column — not a bottom tooltip.</summary>
    public string FooterDetail
    {
        get
        {
            var source = string.IsNullOrWhiteSpace(SelectedDevice?.Name) ? "No Device Connected" : SelectedDevice!.Name;
            if (Photos.Count == 0)
                return source;
            var pageNumber = _pageIndex + 1;
            return _catalogComplete && _catalogCount > 0
                ? $"{source}  ·  Pages: {pageNumber} / {PageCount(_catalogCount, PageSize)}"
                : $"{source}  ·  Pages: {pageNumber}";
        }
    }

    /// <summary>Whether Previous has somewhere to go: any page after the first, once loading has finished.</summary>
    public bool HasPreviousPage => _pageIndex > 0 && !IsLoading;

    /// <summary>Whether Next has somewhere to go: there is more behind this page, and loading has finished.</summary>
    public bool HasNextPage => _hasNextPage && !IsLoading;

    /// <summary>
    /// Whether chosen actions stand unprompted — true for "Do nothing", which is the same as the old
    /// two-way toggle being off.
    /// </summary>
    public bool SuppressAutoPlayPrompt => PlugInAction is DevicePlugInAction.TakeNoAction;

    public Task StartAsync()
    {
        // First load stays quiet.
        _quietFirstLoad = true;
        ApplyDefaultDateRange(reload: false);
        ApplyPlugInChoice(reconnect: false);
        ShowConnect();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Resolves the General → "Default date range" window into the concrete from/to pair the store
    /// filters on, and — when asked — reloads the current view for it. Called once as the app starts,
    /// and again from the setting itself if someone changes it mid-session.
    /// </summary>
    public void ApplyDefaultDateRange(bool reload)
    {
        (DateTime? low, DateTime? high) = BoundsFor(DefaultDateRange);
        _dateFrom = low;
        _dateTo = high;

        OnPropertyChanged(nameof(PageDateLabel));
        OnPropertyChanged(nameof(DateButtonLabel));
        OnPropertyChanged(nameof(HasDateFilter));

        if (reload)
            if (!IsLocalView)
                LoadCameraRollAsync(showDialog: true);
            else
                LoadLocalLibraryAsync(showDialog: true);
    }

    /// <summary>
    /// Inclusive bounds for a window, counted from today; any other choice has no bounds at all.
    /// </summary>
    private static (DateTime? From, DateTime? To) BoundsFor(DefaultDateRange range)
    {
        var today = DateTime.Today;
        return range switch
        {
            DefaultDateRange.ThisWeek => (today.AddDays(-6), today),
            DefaultDateRange.ThisMonth => (new DateTime(today.Year, today.Month, 1),
                new DateTime(today.Year, today.Month, DateTime.DaysInMonth(today.Year, today.Month))),
            DefaultDateRange.Ytd => (new DateTime(today.Year, 1, 1), today),
            _ => (null, null),
        };
    }

    public async Task RefreshDevicesAsync(bool reloadRoll)
    {
        try
        {
            var devices = await _camera.ListDevicesAsync();
            if (devices.Count == 0)
                _userDisconnected = false;
            var deviceLog = devices.Count == 0
                ? "No USB devices found."
                : "Devices: " + string.Join(", ", devices.Select(device =>
                    $"{device.Name} (Apple={device.IsApple})"));
            if (!string.Equals(deviceLog, _lastDeviceLog, StringComparison.Ordinal))
            {
                AppLog.Write(deviceLog);
                _lastDeviceLog = deviceLog;
            }
            ApplyDeviceList(devices, reloadRoll);
        }
        catch (Exception exception)
        {
            AppLog.Write(exception.ToString());
            IsLoading = false;
            MessageTitle = "Couldn't look for a device";
            MessageBody = DeviceErrors.Describe(exception);
            StatusText = "Device search failed";
        }
    }

    /// <summary>
    /// One tile was ticked or unticked. The rest of the selection is kept as it is, including what was
    /// ticked on other pages; <see cref="SetSelection"/> puts the whole set back into grid order.
    /// </summary>
    public void SetSelected(PhotoItem photo, bool selected)
    {
        if (photo.IsSelected == selected)
            return;

        var next = _selected.Where(item => !string.Equals(item.DevicePath, photo.DevicePath, StringComparison.OrdinalIgnoreCase)).ToList();
        if (selected)
            next.Add(photo);
        SetSelection(next);
    }

    /// <summary>Replaces the selection outright — used by the rubber-band sweep (MainWindow), which works out the whole set at once. Takes them back into grid order, whatever order the sweep worked them in.</summary>
    public void SetSelection(IReadOnlyList<PhotoItem> selected)
    {
        _selected = selected.OrderBy(photo => _order.TryGetValue(photo.DevicePath, out var position) ? position : int.MaxValue).ToList();
        SelectionCount = _selected.Count;
        HasSelection = SelectionCount > 0;

        var keys = selected.Select(photo => photo.DevicePath).ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var photo in Photos)
            photo.IsSelected = keys.Contains(photo.DevicePath);

        SelectionSummary = HasSelection
            ? SelectionCount == 1 ? "1 selected" : $"{SelectionCount:N0} selected"
            : "";
        OnPropertyChanged(nameof(ActionsLabel));
        OnPropertyChanged(nameof(AllOnDisplaySelected));
        RefreshCommandStates();
    }

    /// <summary>Whether every tile on the current page is ticked — what the button's label asks when there is nothing ticked yet.</summary>
    public bool AllOnDisplaySelected => Photos.Count > 0 && Photos.All(photo => photo.IsSelected);

    public async Task RequestThumbnailAsync(PhotoItem photo, int pixelWidth)
    {
        // Don't thumbnail an encrypted item we can't read — the tile already shows the lock icon.
        if (IsDiskFile(photo) && FolderVault.IsEncrypted(photo.DevicePath) && !FolderVault.CanRead(photo.DevicePath))
        {
            photo.IsLocked = true;
            return;
        }
        if (!photo.NeedsThumbnail(pixelWidth))
            return;

        var generation = photo.BeginLoad(pixelWidth);
        try
        {
            var bytes = photo.ThumbnailBytes;
            // Local mode reads from an absolute disk path, not a device path; a video gives a frame of
            // its own, a picture its whole file.
            if (bytes is null && IsDiskFile(photo))
            {
                if (!File.Exists(photo.DevicePath))
                {
                    photo.MarkFailed(generation, pixelWidth);
                    return;
                }
                if (FolderVault.IsEncrypted(photo.DevicePath))
                {
                    bytes = photo.Kind == MediaKind.Video
                        ? await Task.Run(() => { var plain = FolderVault.Materialize(photo.DevicePath); try { return VideoThumbnail.Read(plain, pixelWidth); } finally { FolderVault.DeleteTemp(plain); } })
                        : await Task.Run(() => FolderVault.ReadAllBytes(photo.DevicePath));
                }
                else
                {
                    bytes = photo.Kind == MediaKind.Video
                        ? await Task.Run(() => VideoThumbnail.Read(photo.DevicePath, pixelWidth))
                        : await Task.Run(() => File.ReadAllBytes(photo.DevicePath));
                }
                if (bytes is null || bytes.Length == 0)
                {
                    photo.MarkFailed(generation, pixelWidth);
                    return;
                }
            }

            if (bytes is null)
            {
                bytes = await _camera.ReadThumbnailAsync(photo.DevicePath, _thumbnailCancellation.Token);
                if (!photo.IsCurrent(generation))
                    return;

                if (bytes is null || bytes.Length == 0)
                {
                    // The phone often has no thumbnail for a clip, but the .MOV itself still contains
                    // its poster frame.
                    if (photo.IsVideo)
                        bytes = await ReadPhonePosterAsync(photo, _thumbnailCancellation.Token);
                }
                if (bytes is null || bytes.Length == 0)
                {
                    photo.MarkFailed(generation, pixelWidth);
                    return;
                }

                // A frame that arrives here decodes again next time anyone goes back to this page — so
                // keeping the bytes is what stops a revisit asking the phone for the same frames.
                photo.RememberThumbnail(bytes);
            }

            if (!photo.IsCurrent(generation))
                return;

            // HEIF/HEIC brings its own rotation, usually as a transform inside the file rather than an
            // EXIF field, and the decoder applies it — so it is not turned a second time here.
            var isHeif = HeicBitmap.IsHeic(bytes);
            // When the thumbnail carries no orientation of its own, the one already known for the photo is used.
            ushort orientation = isHeif ? (ushort)1 : OrientationReader.Read(bytes);
            if (!isHeif && orientation <= 1 && photo.KnownOrientation > 1)
                orientation = photo.KnownOrientation;

            // Files on this PC are decoded off the UI thread, a few at a time; a phone's small thumbnail
            // decodes in place.
            BitmapSource? decoded;
            if (IsDiskFile(photo))
            {
                await ThumbnailDecode.WaitAsync();
                try
                {
                    decoded = await Task.Run(() => BitmapFactory.FromBytes(bytes, pixelWidth, applyOrientation: false) as BitmapSource);
                }
                finally
                {
                    ThumbnailDecode.Release();
                }
            }
            else
                decoded = BitmapFactory.FromBytes(bytes, pixelWidth, applyOrientation: false) as BitmapSource;
            if (decoded is null || !photo.IsCurrent(generation))
                return;

            photo.TrySetThumbnail(generation, decoded, pixelWidth, orientation);
        }
        catch (OperationCanceledException)
        {
            // The user has moved on; that is not an error and should not count against the photo.
        }
        catch (Exception exception)
        {
            AppLog.Write("Thumbnail failed for " + photo.FileName + ": " + exception.Message);
            photo.MarkFailed(generation, pixelWidth);
        }
    }

    /// <summary>
    /// When the phone has no thumbnail for a video, looks for the poster frame in the first megabyte of
    /// the file and, when the file is longer than that, in its last three megabytes.
    /// </summary>
    private async Task<byte[]?> ReadPhonePosterAsync(PhotoItem photo, CancellationToken token)
    {
        try
        {
            var prefix = await _camera.ReadPrefixAsync(photo.DevicePath, count: 1024 * 1024, cancellationToken: token);
            var poster = VideoPoster.Find(prefix);
            if (poster is not null || photo.SizeBytes <= (ulong)prefix.Length)
                return poster;
            var tail = await _camera.ReadTailAsync(photo.DevicePath, count: 3 * 1024 * 1024, cancellationToken: token);
            return VideoPoster.Find(tail);
        }
        catch (OperationCanceledException)
        {
            // A cancellation has to keep its own meaning (the page was left) — not be mistaken for "no poster".
            throw;
        }
        catch (Exception exception)
        {
            // A poster is strictly a nicety. A tile that shows the plain clip card is correct; the exact
            // cause still lands in the log.
            AppLog.Write("Couldn't read a video preview for " + photo.FileName + ": " + exception.Message);
            return null;
        }
    }

    /// <summary>
    /// Opens a photo for the window to draw. It is pulled off the camera in full — the thumbnail already
    /// on the tile is far too small to zoom — but, unlike a save, it is never copied to disk: a preview
    /// the user might walk away from in a second should not leave a file behind that then counts as
    /// already having been transferred. A sync-folder copy, when there is one, is read in place with no
    /// copy at all. The pixel size returned is the photo's true size, which is what zoom lines up against.
    /// </summary>
    public async Task<PreviewFrame> LoadPreviewAsync(PhotoItem photo, int decodeWidth, CancellationToken cancellationToken)
    {
        // The forward walk is only in the way while someone is looking at a photo — device work is serial
        // here, so it would be sitting between them and the picture they just asked for.
        CancelPrefetch();
        try
        {
            var synced = FindSyncedCopy(photo);
            byte[] bytes;

            if (synced is not null)
                bytes = await Task.Run(() => FolderVault.IsEncrypted(synced) ? FolderVault.ReadAllBytes(synced) : File.ReadAllBytes(synced), cancellationToken);
            else if (IsDiskFile(photo) && File.Exists(photo.DevicePath))
            {
                if (photo.IsLocked || FolderVault.IsEncrypted(photo.DevicePath) && !FolderVault.CanRead(photo.DevicePath))
                    throw new InvalidOperationException("This folder is locked.");
                bytes = await Task.Run(() => FolderVault.IsEncrypted(photo.DevicePath) ? FolderVault.ReadAllBytes(photo.DevicePath) : File.ReadAllBytes(photo.DevicePath), cancellationToken);
            }
            else
                bytes = await _camera.ReadFileAsync(photo.DevicePath, photo.SizeBytes, cancellationToken);

            cancellationToken.ThrowIfCancellationRequested();

            if (!HeicBitmap.IsHeic(bytes))
            {
                // HEIF brings its own rotation; for anything else the EXIF orientation is recorded on the
                // photo, and an orientation of 1 leaves it alone.
                var exif = OrientationReader.Read(bytes);
                if (exif > 1)
                    photo.ApplyOrientation(exif);
            }

            // Read from the same bytes — no second transfer. This is the decoder's own opinion of the
            // size, and it is what lets the viewer size "fit to window" and "100%" right on the first frame
            // instead of after a full-resolution decode lands.
            int naturalWidth = 0, naturalHeight = 0;
            try
            {
                (naturalWidth, naturalHeight) = BitmapFactory.PixelSize(bytes);
            }
            catch (Exception exception)
            {
                // Not worth a silently wrong guess — the viewer holds the window size until a frame does
                // say what the photo is. But it is worth a line in the log.
                AppLog.Write("Couldn't read the photo size: " + exception.Message);
            }
            return new PreviewFrame(BitmapFactory.FromBytes(bytes, decodeWidth, applyOrientation: true), naturalWidth, naturalHeight);
        }
        finally
        {
            // Back the way it was — but only while a device roll is still being walked.
            if (SelectedDevice is not null && !_catalogComplete && !IsDeleting)
                StartPrefetch(_loadVersion);
        }
    }

    /// <summary>
    /// Deletes the one photo the viewer is on. The viewer keeps the list it was opened with frozen (see
    /// its own class note), so this does not touch Photos or the selection — doing that would fight its
    /// own navigation; it just confirms the line, deletes, and reports whether it actually went.
    /// </summary>
    public async Task<bool> DeleteOneAsync(PhotoItem photo)
    {
        if (IsDeleting)
            return false;

        var localFile = IsDiskFile(photo);
        var source = SelectedDevice?.Name ?? "this device";
        var confirmation = _prompts.ConfirmDelete(source, 1, localFile, localFile && IsSyncOn);
        if (!confirmation.Accepted)
            return false;

        if (confirmation.RemoveFromSync)
            ExcludeFromSync(new[] { photo });

        return await DeleteInternalAsync(new[] { photo }) == 1;
    }

    [RelayCommand(CanExecute = nameof(CanRefresh))]
    private Task RefreshRollAsync()
    {
        // A local library has no connect / roll model — the toolbar's Connect becomes Refresh here, and
        // what it means is simply "look again".
        if (IsLocalView)
        {
            _localScan = null;
            _localScanKey = null;
            _pageIndex = 0;
            return LoadLocalLibraryAsync(showDialog: true);
        }

        _userDisconnected = false;
        ClearDeviceFacts();
        CancelPrefetch();

        CancelLoad();
        _pageIndex = 0;
        _loadedForDeviceId = null;
        _autoNotBeforeUtc = DateTime.MinValue;
        // A refresh is meant to pick the same roll back up, not to come back believing it has already
        // been walked — the catalogue builds itself again.
        _catalogCount = 0;
        _catalogComplete = false;

        _camera.ForgetRoll();
        Photos.ReplaceAll(Array.Empty<PhotoItem>());
        MessageTitle = "Reading camera roll";
        MessageBody = SelectedDevice is null
            ? "Looking for the iPhone or iPad..."
            : $"Refreshing {SelectedDevice.Name}...";
        IsLoading = true;
        return RefreshDevicesAsync(reloadRoll: true);
    }

    [RelayCommand(CanExecute = nameof(CanGoBack))]
    private Task PreviousPageAsync()
    {
        if (_pageIndex == 0)
            return Task.CompletedTask;
        _pageIndex--;
        ExpireUndo();    // the window it was offering to undo is talking about a page that is no longer up
        return LoadCameraRollAsync(showDialog: false);
    }

    [RelayCommand(CanExecute = nameof(CanGoForward))]
    private Task NextPageAsync()
    {
        _pageIndex++;
        ExpireUndo();
        return LoadCameraRollAsync(showDialog: false);
    }

    [RelayCommand(CanExecute = nameof(CanViewSelection))]
    private void ViewSelected()
    {
        if (_selected.Count != 1)
            return;

        IReadOnlyList<PhotoItem> list;
        int start;
        if (_selected.Count == 1)
        {
            list = Photos.ToList();
            start = _order.TryGetValue(_selected[0].DevicePath, out var at) ? at : 0;
        }
        else
        {
            list = _selected.ToList();
            start = 0;
        }

        _prompts.ShowViewer(list, start);
    }

    /// <summary>
    /// Opens one photo directly from the grid, with the whole current list alongside so the arrow keys
    /// in the viewer then move through everything, not just the one that happened to be double-clicked.
    /// </summary>
    public void ViewPhoto(PhotoItem photo)
    {
        if (photo.IsLocked && !TryUnlockVault())
            return;
        var list = Photos.ToList();
        var start = list.FindIndex(item => string.Equals(item.DevicePath, photo.DevicePath, StringComparison.OrdinalIgnoreCase));
        if (start < 0)
            return;

        _prompts.ShowViewer(list, start);
    }

    /// <summary>
    /// Whether the shown folder is one that has to be unlocked before anything can be done with it — sat
    /// behind a password and not yet unlocked for this session.
    /// </summary>
    public bool NeedsVaultUnlock => FolderVault.IsEnabled(_localFolder) && !FolderVault.IsUnlocked(_localFolder);

    /// <summary>
    /// Unlocks the shown folder when it needs it: with the password already given this session when
    /// there is one, otherwise by asking for it. True when the folder is open afterwards.
    /// </summary>
    public bool TryUnlockVault()
    {
        if (!NeedsVaultUnlock)
            return true;

        Func<CancellationToken, Task> unlock = CompleteVaultUnlockAsync;
        if (FolderVault.HasSessionPassword && _prompts.TrySessionUnlockVault(_localFolder, unlock))
            return true;
        return _prompts.AskUnlockVault(_localFolder, unlock);
    }

    /// <summary>
    /// Reloads the folder that was just unlocked in place and waits (at most twelve seconds) until about
    /// half of the page's thumbnails are ready, so the grid does not flicker through a second full reload.
    /// The rest of the thumbnails follow afterwards.
    /// </summary>
    public async Task CompleteVaultUnlockAsync(CancellationToken token)
    {
        _suppressLoadDialog = true;
        ShowLoadDialog = false;
        try
        {
            _localScan = null;
            _localScanKey = null;
            OnPropertyChanged(nameof(IsVaultOn));
            if (IsLocalView)
                await LoadLocalLibraryAsync(showDialog: false);

            token.ThrowIfCancellationRequested();
            PresentLoading();

            // Page one's thumbnails are asked for before the grid is shown again.
            var width = ThumbnailPixels > 0 ? ThumbnailPixels : PhotoViewMetrics.ThumbPixels(ViewSize);
            ThumbnailsInvalidated?.Invoke(this, EventArgs.Empty);
            var page = Photos.ToList();
            foreach (var photo in page)
                RequestThumbnailAsync(photo, width);

            var deadline = DateTime.UtcNow.AddSeconds(12);
            while (DateTime.UtcNow < deadline && page.Count > 0)
            {
                token.ThrowIfCancellationRequested();
                var ready = page.Count(photo => !photo.NeedsThumbnail(width) || photo.Thumbnail is not null);
                if (ready >= Math.Min(page.Count, Math.Max(1, page.Count / 2)))
                    break;
                await Task.Delay(80, token);
            }

            PresentLoading();
            VaultSessionMessage = "Folder contents unlocked for this session.";
            OnPropertyChanged(nameof(VaultSessionMessage));
            OnPropertyChanged(nameof(HasVaultSessionMessage));
            _ = ContinueUnlockThumbnailsAsync(width);
        }
        finally
        {
            _suppressLoadDialog = false;
            ShowLoadDialog = false;
        }
    }

    private async Task ContinueUnlockThumbnailsAsync(int width)
    {
        try
        {
            await Task.Delay(50);
            foreach (var photo in Photos.ToList())
                if (photo.NeedsThumbnail(width))
                    _ = RequestThumbnailAsync(photo, width);
        }
        catch (Exception exception)
        {
            AppLog.Write("Background unlock thumbs: " + exception.Message);
        }
    }

    /// <summary>
    /// Whether a photo can be opened: at once when it isn't locked, otherwise whatever unlocking the
    /// folder through <see cref="TryUnlockVault"/> comes to.
    /// </summary>
    public bool TryUnlockLockedPhoto(PhotoItem photo)
    {
        if (!photo.IsLocked)
            return true;
        return TryUnlockVault();
    }

    public void SelectAllOnDisplay()
    {
        SetSelection(Photos.ToList());
    }

    public void ClearSelection()
    {
        SetSelection(Array.Empty<PhotoItem>());
    }

    [RelayCommand(CanExecute = nameof(CanShowProperties))]
    private async Task ShowPropertiesAsync()
    {
        var photo = _selected.Count == 1 ? _selected[0] : null;
        if (photo is null || IsLoading || IsDeleting)
            return;

        await ShowPropertiesForAsync(photo);
    }

    /// <summary>The properties popover's own button — not gated on <see cref="_selected"/>, which is what the Properties toolbar command's <c>CanShowProperties</c> checks.</summary>
    public Task ShowPhotoPropertiesAsync(PhotoItem photo) => ShowPropertiesForAsync(photo);

    /// <summary>
    /// What the player is pointed at. A synced copy plays straight off the PC with no transfer at all,
    /// and so does a local library's own file — it is already a file, there is nothing to fetch. An
    /// encrypted one is handed over as a decrypted temporary copy. A phone-roll selection is copied in
    /// full first — MediaElement has no notion of "half a video".
    /// </summary>
    public async Task<string> StagePlaybackAsync(PhotoItem photo, IProgress<long> progress, CancellationToken cancellationToken)
    {
        // A locked folder has nothing readable to hand the player, so it refuses.
        var synced = FindSyncedCopy(photo);
        if (synced is not null)
        {
            if (!FolderVault.IsEncrypted(synced))
                return synced;
            if (!FolderVault.CanRead(synced))
                throw new InvalidOperationException("This folder is locked.");
            return await Task.Run(() => FolderVault.Materialize(synced), cancellationToken);
        }

        // Items from the Local view are an absolute path on this PC already, in whatever folder was
        // chosen; the file itself says whether it is encrypted.
        if (IsDiskFile(photo) && File.Exists(photo.DevicePath))
        {
            if (!FolderVault.IsEncrypted(photo.DevicePath))
                return photo.DevicePath;
            if (!FolderVault.CanRead(photo.DevicePath))
                throw new InvalidOperationException("This folder is locked.");
            return await Task.Run(() => FolderVault.Materialize(photo.DevicePath), cancellationToken);
        }

        var directory = Path.Combine(Path.GetTempPath(), "DALRIRIO.MediaExplorer");
        Directory.CreateDirectory(directory);
        var safeName = string.Join("_", photo.FileName.Split(Path.GetInvalidFileNameChars()));
        var destination = Path.Combine(directory, safeName);

        // A copy left from an earlier play is used again when its size matches what the device reports
        // (or the device reports no size), so a repeat play doesn't send the whole clip over USB again.
        if (File.Exists(destination))
        {
            var existing = new FileInfo(destination).Length;
            if (photo.SizeBytes == 0 || existing == (long)photo.SizeBytes)
                return destination;
        }
        // The walk shares the device's one serial channel; see CancelPrefetch. Back the way it was once
        // the transfer completes, exactly as the preview load does above.
        CancelPrefetch();
        try
        {
            var copied = await _camera.CopyFileAsync(photo.DevicePath, destination, photo.SizeBytes, progress, cancellationToken);
            // Don't hand a partial copy to the player as though it were the whole clip.
            if (copied <= 0 || new FileInfo(destination).Length != copied)
                throw new IOException(photo.FileName + " was not copied completely.");
            return destination;
        }
        finally
        {
            if (SelectedDevice is not null && !_catalogComplete && !IsDeleting)
                StartPrefetch(_loadVersion);
        }
    }

    public async Task DisconnectAsync()
    {
        _userDisconnected = true;
        ClearDeviceFacts();
        CancelPrefetch();
        CancelLoad();
        _pageIndex = 0;
        _loadedForDeviceId = null;
        Photos.ReplaceAll(Array.Empty<PhotoItem>());
        SelectedDevice = null;
        IsLoading = false;
        SetSelection(Array.Empty<PhotoItem>());
        MessageTitle = "Disconnected";
        MessageBody = "The device was released. Choose it from Source, or click Refresh, to open the camera roll again.";
        StatusText = "Disconnected";

        try
        {
            await _camera.ReleaseAsync();
        }
        catch (Exception exception)
        {
            AppLog.Write(exception.ToString());
        }
    }

    /// <summary>
    /// Shows what is known about the photo at once (see <see cref="PhoneProperties"/>) and lets the
    /// window load the rest: from the file itself when it is on this PC, otherwise from the device.
    /// </summary>
    private Task ShowPropertiesForAsync(PhotoItem photo)
    {
        if (IsDeleting)
            return Task.CompletedTask;
        var quick = PhoneProperties.Quick(photo);

        // A sync/Local folder is an ordinary file already — no device session to keep alive or release
        // around it, unlike a phone-roll file.
        if (IsDiskFile(photo))
        {
            _prompts.ShowProperties(photo, quick,
                loadMore: () => Task.Run(() => LocalFileProperties.Read(photo)));
            return Task.CompletedTask;
        }

        _prompts.ShowProperties(photo, quick, loadMore: () => LoadFullPropertiesAsync(photo));
        return Task.CompletedTask;
    }
}
