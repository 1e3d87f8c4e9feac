/*
 * Serves a phone's camera roll over a MediaDevices connection: listing devices, opening one,
 * cataloguing its media folder by folder into an in-memory index, paging that index, and reading,
 * copying or deleting single files. Nearly every public method hands its work to one DeviceThread
 * through InvokeAsync, so the connection, the index and the open folder scan are changed from that
 * thread. ForgetRoll and UseNewestFirst only bump a counter, and the background name lookup and
 * the device-removed handler run outside it. The index grows lazily: AppendUntil walks _monthPaths
 * from _monthCursor, resuming a half-read folder, until a page's need or a date window is met.
 * Switching device, reopening for writes, or a changed generation empties the index through
 * ForgetRollNow.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MediaDevices;
using MediaExplorer.Models;

namespace MediaExplorer.Services
{
    /// <summary>
    /// Every connection to the iPhone, held on one dedicated device thread.
    /// </summary>
    public sealed class CameraRollService : IDisposable
    {
        /// <summary>
        /// The single worker that device calls are queued to; the connection and index fields below
        /// are read and written by the delegates it runs.
        /// </summary>
        private readonly DeviceThread _thread = new DeviceThread();
        /// <summary>
        /// The open handle, or null. Only DisconnectCurrent detaches, disconnects, disposes and
        /// clears it, and that also empties the cached roll.
        /// </summary>
        private MediaDevice? _connected;
        private string? _connectedId;
        /// <summary>
        /// Copied from the writable column of OpenAttempts when a connection opens; EnsureWritable
        /// reopens the device whenever it is false.
        /// </summary>
        private bool _canChangeFiles;
        /// <summary>
        /// Governs both page order and the order of _monthPaths. The folder order is fixed when
        /// _monthPaths is built, so UseNewestFirst has to mark the roll stale when this changes.
        /// </summary>
        private bool _newestFirst = true;
        /// <summary>
        /// The device id that _deviceLabel was read for; LabelFor and RememberName reuse the label
        /// only while the ids agree.
        /// </summary>
        private string? _namedDeviceId;
        private string? _deviceLabel;

        // Not "USB" — the transport doesn't say anything about what we're talking to.
        private string _connectedKind = "iPhone";
        /// <summary>
        /// Every item catalogued so far, kept in the order its folders were read rather than page
        /// order; InRollOrder sorts it on demand. _indexPaths holds the same device paths
        /// case-insensitively, so a resumed or repeated folder scan never adds an item twice.
        /// </summary>
        private readonly List<PhotoItem> _index = [];
        private readonly HashSet<string> _indexPaths = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Folder paths still to catalog, already in roll order. _monthCursor points at the next
        /// one to read, and reaching the end of the list is what completes the index.
        /// </summary>
        private readonly List<string> _monthPaths = [];
        private int _monthCursor;
        /// <summary>
        /// An open enumerator over the files of the folder named by _folderScanPath. It outlives
        /// each call, so a folder left part way by a cancel resumes at its next file instead of
        /// starting over.
        /// </summary>
        private IEnumerator<MediaFileInfo>? _folderScan;
        private string? _folderScanPath;
        /// <summary>
        /// Set by AppendUntil once every folder has been read. After that, EnsureMonthPaths and
        /// CountRoll answer from memory.
        /// </summary>
        private bool _indexComplete;
        /// <summary>
        /// The device the index belongs to. GatherPhotos drops the index when this differs from the
        /// connected id, and CountRoll answers from memory only when it matches.
        /// </summary>
        private string? _indexDeviceId;
        /// <summary>
        /// A separate list built by ListCatalog in one full walk. AppendUntil never grows it; it is
        /// only filled once, trimmed by DropCached and cleared by ForgetRollNow.
        /// </summary>
        private List<PhotoItem>? _fullCatalog;
        private int _rollGeneration; // changes whenever a setting says the roll is stale
        private int _rollStamp;      // the generation the cached index was built under
        /// <summary>
        /// Counter that lets only the most recent QueueUsbName task write its result.
        /// </summary>
        private int _nameAttempt;
        /// <summary>
        /// OnDeviceRemoved raises this directly with the id that was connected, without going
        /// through _thread.
        /// </summary>
        public event EventHandler<string>? Disconnected;
        /// <summary>
        /// Raised from a thread-pool task in QueueUsbName when a better name arrives after the
        /// label was first set.
        /// </summary>
        public event EventHandler? LabelChanged;
        /// <summary>
        /// Each listing creates fresh device entries; ListDevices disposes every one that is not
        /// the live connection.
        /// </summary>
        public Task<IReadOnlyList<ConnectedDevice>> ListDevicesAsync(CancellationToken cancellationToken = default)
        {
            return _thread.InvokeAsync<IReadOnlyList<ConnectedDevice>>(
                _ => ListDevices(), cancellationToken);
        }
        // Only the named device is warmed.
        public Task WarmConnectionAsync(string? deviceId, CancellationToken cancellationToken = default)
        {
            // Connects now so that a later page load finds the handle open; EnsureConnected reuses
            // it while the id still matches.
            return _thread.InvokeAsync<bool>(_ =>
            {
                EnsureConnected(deviceId);
                return true;
            }, cancellationToken);
        }
        /// <summary>
        /// Both are read straight from fields, not through the device thread, and QueueUsbName may
        /// change the label from a pool thread at any time.
        /// </summary>
        public string? DeviceLabel => _deviceLabel;
        public string ConnectedKind => _connectedKind;

        /// <summary>
        /// The page call the viewer drives. Here skip counts matching items already shown, and the
        /// index may grow before the page is cut.
        /// </summary>
        public Task<CameraPage> LoadCameraRollAsync(
            string? deviceId, int skip, int pageSize, MediaTypeFilter filter,
            CaptureWindow dates, IProgress<string> progress, CancellationToken cancellationToken)
            => _thread.InvokeAsync(ct => LoadCameraRoll(deviceId, skip, pageSize, filter, dates, progress, ct), cancellationToken);

        /// <summary>
        /// The position in this roll of the first item that reaches this day.
        /// </summary>
        public Task<int> FindMatchIndexAsync(
            string? deviceId, DateTime day, MediaTypeFilter filter,
            IProgress<string> progress, CancellationToken cancellationToken)
            => _thread.InvokeAsync(ct => FindMatchIndex(deviceId, day, filter, progress, ct), cancellationToken);

        /// <summary>
        /// Catalogs one more page if it still needs it. Cheap when it doesn't.
        /// </summary>
        public Task<PrefetchStep> PrefetchNextPageAsync(
            string? deviceId, int pageSize, MediaTypeFilter filter, CaptureWindow dates, int maxItems,
            IProgress<string> progress, CancellationToken cancellationToken)
            => _thread.InvokeAsync(ct => PrefetchNextPage(deviceId, pageSize, filter, dates, maxItems, progress, ct), cancellationToken);

        /// <summary>
        /// The header read is a bounded ReadFile that uses count as its cap and follows its retry
        /// rules. Prefix and tail reads go straight to PhoneBytes after one short pause, with no
        /// retry.
        /// </summary>
        public Task<byte[]> ReadHeaderAsync(string devicePath, int count, CancellationToken cancellationToken)
            => _thread.InvokeAsync(_ => ReadHeader(devicePath, count), cancellationToken);
        public Task<byte[]> ReadPrefixAsync(string devicePath, int count, CancellationToken cancellationToken)
            => _thread.InvokeAsync(_ => ReadPrefix(devicePath, count), cancellationToken);
        public Task<byte[]> ReadTailAsync(string devicePath, int count, CancellationToken cancellationToken)
            => _thread.InvokeAsync(_ => ReadTail(devicePath, count), cancellationToken);

        /// <summary>
        /// Answers only from the index already held and reads nothing from the device, so items not
        /// yet catalogued are absent. The result is sorted by capture time alone, in the current
        /// order.
        /// </summary>
        public Task<IReadOnlyList<PhotoItem>> MatchingItemsAsync(
            MediaTypeFilter filter, CaptureWindow dates, CancellationToken cancellationToken = default)
        {
            return _thread.InvokeAsync<IReadOnlyList<PhotoItem>>(_ =>
            {
                var result = new List<PhotoItem>();
                foreach (PhotoItem photo in _index)
                {
                    if (Matches(photo, filter) && dates.Contains(photo.CapturedAt))
                        result.Add(photo);
                }
                result.Sort((left, right) => _newestFirst
                    ? right.CapturedAt.CompareTo(left.CapturedAt)
                    : left.CapturedAt.CompareTo(right.CapturedAt));
                return result;
            }, cancellationToken);
        }

        /// <summary>
        /// The photo's thumbnail, or a video's poster frame.
        /// </summary>
        public Task<byte[]> ReadThumbnailAsync(string devicePath, CancellationToken cancellationToken)
            => _thread.InvokeAsync(_ => ReadThumbnail(devicePath), cancellationToken)!;

        /// <summary>
        /// Example: a reported 3,000,000 bytes gives a cap of 3,008,192, and ShortRead later
        /// subtracts that 8,192 slack. A size of zero, or one of 160 MiB or more, falls back to an
        /// 80 MiB cap.
        /// </summary>
        public Task<byte[]> ReadFileAsync(string devicePath, ulong sizeBytes, CancellationToken cancellationToken)
        {
            // Reject an absurd reported size before touching anything.
            int max = sizeBytes > 0 && sizeBytes < 160 * 1024 * 1024 ? (int)sizeBytes + 8192 : 80 * 1024 * 1024;
            return _thread.InvokeAsync(_ => ReadFile(devicePath, max), cancellationToken);
        }

        /// <summary>
        /// Streams a photo to disk. 8.7 MB a second is 20 seconds for a 181 MB
        /// clip; the viewer has to see movement while that happens.
        /// </summary>
        public Task<long> CopyFileAsync(
            string devicePath, string destination, ulong reportedSize,
            IProgress<long> progress, CancellationToken cancellationToken)
        {
            // The token InvokeAsync hands the delegate is passed on to PhoneBytes.CopyTo, so
            // cancelling stops the copy inside it.
            return _thread.InvokeAsync(
                token => CopyFile(devicePath, destination, reportedSize, progress, token),
                cancellationToken);
        }

        /// <summary>
        /// ReadFacts never connects. A device that is not currently open yields only its label or
        /// listing name, dashes for its details, and no storage figures.
        /// </summary>
        public Task<DeviceFacts> ReadFactsAsync(ConnectedDevice selected, CancellationToken cancellationToken = default)
        {
            return _thread.InvokeAsync(_ => ReadFacts(selected), cancellationToken);
        }

        public Task<IReadOnlyList<PhotoProperty>> ReadPropertiesAsync(PhotoItem photo, CancellationToken cancellationToken = default)
        {
            return _thread.InvokeAsync<IReadOnlyList<PhotoProperty>>(_ => ReadProperties(photo), cancellationToken);
        }

        /// <summary>
        /// Deleting may first reopen the device for writing. The cached entry stays in the index
        /// until the caller also calls DropCached.
        /// </summary>
        public Task DeleteAsync(string devicePath, CancellationToken cancellationToken)
        {
            return _thread.InvokeAsync<bool>(_ =>
            {
                Delete(devicePath);
                return true;
            }, cancellationToken);
        }

        /// <summary>
        /// Closes the handle on the device thread; DisconnectCurrent also empties the cached roll.
        /// </summary>
        public Task ReleaseAsync(CancellationToken cancellationToken = default)
        {
            return _thread.InvokeAsync<bool>(_ =>
            {
                DisconnectCurrent();
                return true;
            }, cancellationToken);
        }

        /// <summary>
        /// Asking for the order already in use is ignored, so the cached roll survives. A real
        /// change marks the roll stale for the next read that checks the generation.
        /// </summary>
        public void UseNewestFirst(bool newestFirst)
        {
            if (_newestFirst == newestFirst) return;
            _newestFirst = newestFirst;
            ForgetRoll();
        }

        /// <summary>
        /// Marks the cached roll stale; the device thread drops it before its next read.
        /// </summary>
        public void ForgetRoll() => Interlocked.Increment(ref _rollGeneration);

        /// <summary>
        /// Must run on the device thread. It resets every piece of roll state and takes the stamp
        /// last, so the recorded generation belongs to a roll that is already empty.
        /// </summary>
        private void ForgetRollNow()
        {
            _index.Clear();
            _indexPaths.Clear();
            _monthPaths.Clear();
            _monthCursor = 0;
            // The open folder enumerator belongs to the old roll and is disposed along with it.
            CloseFolderScan();
            _indexComplete = false;
            _fullCatalog = null;
            _indexDeviceId = null;
            _rollStamp = Volatile.Read(ref _rollGeneration);
        }

        /// <summary>
        /// The returned task is discarded, so the call returns at once and the caller never sees a
        /// failure inside it.
        /// </summary>
        public void DropCached(string devicePath)
        {
            // The device thread owns the index and may be walking or growing it right now.
            _thread.InvokeAsync<bool>(_ =>
            {
                // The path is removed from the set as well as from both lists, so a later rescan
                // of that folder can add it again.
                _indexPaths.Remove(devicePath);
                _index.RemoveAll(photo => string.Equals(photo.DevicePath, devicePath, StringComparison.OrdinalIgnoreCase));
                _fullCatalog?.RemoveAll(photo => string.Equals(photo.DevicePath, devicePath, StringComparison.OrdinalIgnoreCase));
                return true;
            });
        }

        /// <summary>
        /// Waits at most two seconds for the device thread to release the handle, then disposes the
        /// thread whatever happened.
        /// </summary>
        public void Dispose()
        {
            try { ReleaseAsync().Wait(TimeSpan.FromSeconds(2)); }
            catch (Exception ex) { AppLog.Write($"Disconnect on close failed: {ex.Message}"); }
            _thread.Dispose();
        }

        /// <summary>
        /// Keeps only devices that report a non-blank id. The finally block releases every
        /// enumeration entry even if a label or vendor read throws, and DisposeListing spares the
        /// one that is the live connection.
        /// </summary>
        private IReadOnlyList<ConnectedDevice> ListDevices()
        {
            var devices = MediaDeviceManager.Instance.GetDevices()?.ToList() ?? [];
            var result = new List<ConnectedDevice>();
            try
            {
                foreach (MediaDevice device in devices)
                {
                    if (!string.IsNullOrWhiteSpace(device.DeviceId))
                        result.Add(new ConnectedDevice(device.DeviceId, LabelFor(device), IsApple(device)));
                }
            }
            finally
            {
                foreach (MediaDevice device in devices) DisposeListing(device);
            }
            return result;
        }

        /// <summary>
        /// Checks the generation first, so a changed sort or setting never pages an old index.
        /// </summary>
        private CameraPage LoadCameraRoll(
            string? deviceId, int skip, int pageSize, MediaTypeFilter filter,
            CaptureWindow dates, IProgress<string> progress, CancellationToken cancellationToken)
        {
            // Cancellation and messages already worded as InvalidOperationException pass through
            // unchanged. Any other failure is logged in full and rethrown as
            // InvalidOperationException, with DeviceErrors.Describe text and the original
            // exception inside.
            try
            {
                if (Volatile.Read(ref _rollGeneration) != _rollStamp) ForgetRollNow();
                // The page size must be one of five allowed values; anything else, for example 30
                // or 0, becomes 20.
                pageSize = pageSize is 10 or 20 or 50 or 100 or 200 ? pageSize : 20;
                progress.Report("Opening the device...");
                MediaDevice device = EnsureConnected(deviceId);
                cancellationToken.ThrowIfCancellationRequested();
                progress.Report("Opening the camera roll...");
                CameraPage page = GatherPhotos(device, skip, pageSize, filter, dates, progress, cancellationToken);
                AppLog.Write(page.PhoneLocked
                    ? "The iPhone is still locked. Waiting for the passcode."
                    : $"Loaded {page.Photos.Count} photos, more={page.HasMore}.");
                return page;
            }
            catch (OperationCanceledException) { throw; }
            catch (InvalidOperationException) { throw; }
            catch (Exception ex)
            {
                AppLog.Write(ex.ToString());
                throw new InvalidOperationException(DeviceErrors.Describe(ex), ex);
            }
        }

        /// <summary>
        /// Makes two tries, 80 ms apart, each reading up to 8 MiB of the thumbnail stream. If the
        /// bytes are not a recognised image, it searches them for an embedded poster frame. Returns
        /// null when both tries fail, and the public wrapper passes that null on despite its
        /// non-null type.
        /// </summary>
        private byte[]? ReadThumbnail(string devicePath)
        {
            MediaDevice device = RequireConnected();
            for (int attempt = 1; attempt <= 2; attempt++)
            {
                try
                {
                    using Stream stream = device.GetFileInfo(devicePath).OpenThumbnail();
                    byte[] bytes = ReadAll(stream, 8 * 1024 * 1024, 4096);
                    if (!LooksLikeImage(bytes))
                    {
                        // A video's thumbnail can carry its poster frame inside.
                        byte[]? poster = VideoPoster.Find(bytes);
                        if (poster is not null) bytes = poster;
                    }
                    if (LooksLikeImage(bytes))
                    {
                        // A short pause after each success spaces out back-to-back thumbnail
                        // requests to the device.
                        Thread.Sleep(25);
                        return bytes;
                    }
                    AppLog.Write($"Thumbnail for {devicePath} was not an image ({bytes.Length} bytes).");
                }
                catch (Exception ex)
                {
                    AppLog.Write($"Thumbnail stream failed for {devicePath}: {ex.Message}");
                }
                Thread.Sleep(80);
            }
            return null;
        }

        private byte[] ReadHeader(string devicePath, int count) => ReadFile(devicePath, count);

        /// <summary>
        /// Math.Max turns a zero or negative count into a one-byte request.
        /// </summary>
        private byte[] ReadPrefix(string devicePath, int count)
        {
            MediaDevice device = RequireConnected();
            Thread.Sleep(40);
            return PhoneBytes.Read(device.GetFileInfo(devicePath), Math.Max(1, count));
        }

        private byte[] ReadTail(string devicePath, int count)
        {
            MediaDevice device = RequireConnected();
            Thread.Sleep(40);
            return PhoneBytes.ReadTail(device.GetFileInfo(devicePath), Math.Max(1, count));
        }

        /// <summary>
        /// Builds the listed properties, then reads file bytes for GeoLocation.Apply. A zero
        /// length, or any failure while reading, leaves the properties without a location.
        /// </summary>
        private IReadOnlyList<PhotoProperty> ReadProperties(PhotoItem photo)
        {
            MediaFileInfo file = RequireConnected().GetFileInfo(photo.DevicePath);
            List<PhotoProperty> properties = PhoneProperties.Read(file, photo).ToList();
            try
            {
                long length = (long)file.Length;
                if (length <= 0) return properties;
                // Example: a 12,000,000-byte photo is read whole, while a 100 MiB video gives a
                // count of 8,388,608, its first 8 MiB.
                int count = length <= 64 * 1024 * 1024 ? (int)length : 8 * 1024 * 1024;
                GeoLocation.Apply(properties, ReadFile(photo.DevicePath, count));
            }
            catch (Exception ex)
            {
                AppLog.Write($"Couldn't read the location of {photo.FileName}: {ex.Message}");
            }
            return properties;
        }

        /// <summary>
        /// Copies using the larger of the caller's size and the device's current length as the
        /// expected size. If the length can't be read, the reported size is used.
        /// </summary>
        private long CopyFile(
            string devicePath, string destination, ulong reportedSize,
            IProgress<long> progress, CancellationToken cancellationToken)
        {
            MediaFileInfo file = RequireConnected().GetFileInfo(devicePath);
            ulong size = reportedSize;
            try
            {
                if (file.Length > size) size = file.Length;
            }
            catch (Exception ex)
            {
                AppLog.Write($"Couldn't read the size of {devicePath}: {ex.Message}");
            }
            return PhoneBytes.CopyTo(file, destination, size, cancellationToken, progress);
        }

        /// <summary>
        /// Device details are read only when the open handle is to the selected device. Otherwise
        /// the name comes from the label or the listing, and every other text field becomes a dash.
        /// </summary>
        private DeviceFacts ReadFacts(ConnectedDevice selected)
        {
            string name = string.IsNullOrWhiteSpace(_deviceLabel) ? selected.Name : _deviceLabel;
            string model = "", manufacturer = "", description = "", firmware = "";
            long total = 0, free = 0;
            bool hasStorage = false;

            if (_connected is { } device && device.IsConnected
                && string.Equals(device.DeviceId, selected.Id, StringComparison.OrdinalIgnoreCase))
            {
                model = ReadText(() => device.Model);
                manufacturer = ReadText(() => device.Manufacturer);
                description = ReadText(() => device.Description);
                string friendly = ReadText(() => device.FriendlyName);
                // The friendly name replaces the label only when DeviceNaming judges it personal.
                if (DeviceNaming.IsPersonal(friendly)) name = friendly;

                firmware = ReadText(() => device.FirmwareVersion);
                try
                {
                    // Drives that report no total size are skipped, and free space is clamped at
                    // zero before it is summed.
                    foreach (MediaDriveInfo drive in device.GetDrives())
                    {
                        if (drive.TotalSize > 0)
                        {
                            total += drive.TotalSize;
                            free += Math.Max(0L, drive.AvailableFreeSpace);
                            hasStorage = true;
                        }
                    }
                }
                catch (Exception ex) { AppLog.Write($"Storage could not be read: {ex.Message}"); }
            }

            // The kind is judged from all the names together, and it is also stored as
            // ConnectedKind.
            string kind = DeviceFacts.KindFrom($"{model} {name} {description} {selected.Name}");
            _connectedKind = kind;
            // Example: a total of 128 GiB with 40 GiB free gives 88 GiB used; used never goes
            // below zero.
            long used = hasStorage ? Math.Max(0L, total - free) : 0;

            (int photos, int videos, bool complete) = IndexCounts();
            // Counts from a partial index would come out too low, so they stay null until the
            // index is complete.
            int? photoCount = complete ? photos : null;
            int? videoCount = complete ? videos : null;

            return new DeviceFacts(
                name, kind, Blank(model), Blank(manufacturer), Blank(description), Blank(firmware),
                hasStorage ? FormatCapacity(used) : "—",
                hasStorage ? FormatCapacity(free) : "—",
                hasStorage ? FormatCapacity(total) : "—",
                used, hasStorage ? total : 0, photoCount, videoCount);
        }

        /// <summary>
        /// The same numbers the index already counted. Free: nothing is read from
        /// the iPhone, so pressing a filter chip answers instantly and the menu
        /// shows the same counts the chips do. Zeros while the index is empty.
        /// </summary>
        public Task<(int photos, int videos, bool complete)> ReadIndexCountsAsync(
            CancellationToken cancellationToken = default)
            => _thread.InvokeAsync(_ => IndexCounts(), cancellationToken);

        /// <summary>
        /// The whole roll, counted folder by folder.
        /// Best-effort: a folder that won't open is skipped and logged.
        /// </summary>
        public Task<(int photos, int videos)> CountRollAsync(
            string? deviceId, CancellationToken cancellationToken = default)
            => _thread.InvokeAsync(_ => CountRoll(deviceId), cancellationToken);

        public Task<IReadOnlyList<PhotoItem>> ListCatalogAsync(
            IProgress<string> progress, CancellationToken cancellationToken = default)
            => _thread.InvokeAsync<IReadOnlyList<PhotoItem>>(ct => ListCatalog(progress, ct), cancellationToken);

        /// <summary>
        /// Items between two dates, read under the device thread. A window's walk
        /// is far smaller than the whole catalog, so it stays usable on phones
        /// that are too big to read in full.
        /// </summary>
        public Task<IReadOnlyList<PhotoItem>> ListDateWindowAsync(
            CaptureWindow dates, MediaTypeFilter filter,
            IProgress<string> progress, CancellationToken cancellationToken = default)
            => _thread.InvokeAsync<IReadOnlyList<PhotoItem>>(ct => ListIndexed(dates, filter, progress, ct, complete: false), cancellationToken);

        /// <summary>
        /// Catalogs every folder, on the caller's time rather than a viewer's.
        /// Returns at once when there is nothing left to walk, so it can simply
        /// be called again when a photo is deleted.
        /// </summary>
        public Task<IReadOnlyList<PhotoItem>> EnsureIndexedAsync(
            IProgress<string> progress, CancellationToken cancellationToken = default)
            => _thread.InvokeAsync<IReadOnlyList<PhotoItem>>(ct => ListIndexed(CaptureWindow.All, MediaTypeFilter.Both, progress, ct, complete: true), cancellationToken);
        /// <summary>
        /// Grows the index until it is complete or, for a date window, until the window is passed,
        /// then filters the whole index. When complete is true, both filters are opened so the pass
        /// catalogs every kind and date rather than only the selection.
        /// </summary>
        private List<PhotoItem> ListIndexed(
            CaptureWindow dates, MediaTypeFilter filter, IProgress<string> progress,
            CancellationToken cancellationToken, bool complete)
        {
            MediaDevice device = RequireConnected();
            if (!EnsureMonthPaths(device))
                return [];

            while (!(complete ? _indexComplete : (_indexComplete || PassedWindow(dates))))
            {
                cancellationToken.ThrowIfCancellationRequested();
                int before = _index.Count, cursor = _monthCursor;
                AppendUntil(device, int.MaxValue, complete ? MediaTypeFilter.Both : filter,
                            complete ? CaptureWindow.All : dates, progress, cancellationToken);

                // Stops when a pass adds no item and moves no folder, so the loop cannot spin on a
                // roll that has stopped growing.
                if (_index.Count == before && _monthCursor == cursor)
                    break;
            }

            var result = new List<PhotoItem>();
            foreach (PhotoItem photo in _index)
                if (Matches(photo, filter) && dates.Contains(photo.CapturedAt)) result.Add(photo);
            return result;
        }

        /// <summary>
        /// Counts only what the index holds; the flag tells the caller whether the roll has been
        /// read to its end.
        /// </summary>
        private (int photos, int videos, bool complete) IndexCounts()
        {
            return (_index.Count(photo => photo.Kind == MediaKind.Image),
                    _index.Count(photo => photo.Kind == MediaKind.Video),
                    _indexComplete);
        }

        /// <summary>
        /// Counts by file extension without building items or touching the index. Files whose names
        /// start with "._" are left out, the same as in TryCreatePhoto.
        /// </summary>
        private (int photos, int videos) CountRoll(string? deviceId)
        {
            // Already indexed in full — answer from memory rather than walking
            // every date folder again.
            if (_indexComplete
                && string.Equals(_indexDeviceId, deviceId, StringComparison.OrdinalIgnoreCase))
                return (_index.Count(photo => photo.Kind == MediaKind.Image),
                        _index.Count(photo => photo.Kind == MediaKind.Video));

            MediaDevice device = EnsureConnected(deviceId);
            if (!EnsureMonthPaths(device))
                return (0, 0);

            int photos = 0, videos = 0;
            foreach (string path in _monthPaths)
            {
                MediaDirectoryInfo folder;
                try { folder = device.GetDirectoryInfo(path); }
                catch (Exception ex) { AppLog.Write($"Couldn't open {path}: {ex.Message}"); continue; }

                try
                {
                    foreach (MediaFileInfo file in folder.EnumerateFiles())
                    {
                        if (file.Name.StartsWith("._", StringComparison.Ordinal)) continue;
                        string extension = Path.GetExtension(file.Name);
                        if (MediaTypes.IsImage(extension)) photos++;
                        else if (MediaTypes.IsVideo(extension)) videos++;
                    }
                }
                catch (Exception ex) { AppLog.Write($"Couldn't count {folder.Name}: {ex.Message}"); }
            }
            AppLog.Write($"Camera roll counts: {photos:N0} photos, {videos:N0} videos.");
            return (photos, videos);
        }

        /// <summary>
        /// Returns a copy of the cached full catalog when one exists. Otherwise it walks every
        /// folder in _monthPaths once, independently of the lazy index and its cursor, and caches
        /// the result.
        /// </summary>
        private List<PhotoItem> ListCatalog(IProgress<string> progress, CancellationToken cancellationToken)
        {
            if (_fullCatalog != null) return _fullCatalog.ToList();
            MediaDevice device = RequireConnected();
            if (!EnsureMonthPaths(device))
                return [];

            var all = new List<PhotoItem>();
            int done = 0;
            foreach (string path in _monthPaths)
            {
                cancellationToken.ThrowIfCancellationRequested();
                done++;
                string month = Path.GetFileName(path.TrimEnd('\\', '/'));
                // The label takes the first six characters as year and month, so "202101_a"
                // reports "2021-01"; a shorter name is shown as it is.
                string when = month.Length >= 6 ? $"{month[..4]}-{month.Substring(4, 2)}" : month;
                progress.Report($"Reading {when} ({done} of {_monthPaths.Count})...");

                MediaDirectoryInfo folder;
                try { folder = device.GetDirectoryInfo(path); }
                catch (Exception ex) when (ex is not OperationCanceledException)
                { AppLog.Write($"Couldn't open {path}: {ex.Message}"); continue; }

                try
                {
                    foreach (MediaFileInfo file in folder.EnumerateFiles())
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        if (TryCreatePhoto(file, out PhotoItem? photo) && photo is not null)
                        {
                            all.Add(photo);
                            // Progress is reported on every 80th item found.
                            if (all.Count % 80 == 0)
                                progress.Report($"Reading {when}... {all.Count:N0} items");
                        }
                    }
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                { AppLog.Write($"Couldn't list {folder.Name}: {ex.Message}"); }
            }

            // The cache is kept and a copy is returned, so callers can change their list without
            // changing the cache.
            _fullCatalog = all;
            AppLog.Write($"Catalog: {all.Count:N0} items.");
            return all.ToList();
        }

        /// <summary>
        /// Divides by 1024 three times: 5,368,709,120 bytes shows as 5.0 GB and 68,719,476,736
        /// bytes as 64 GB.
        /// </summary>
        private static string FormatCapacity(long bytes)
        {
            // Whole gigabytes from ten up; one decimal below that.
            double gigabytes = bytes / 1024d / 1024 / 1024;
            return gigabytes >= 10 ? $"{gigabytes:0} GB" : $"{gigabytes:0.0} GB";
        }

        /// <summary>
        /// Any property read that throws becomes an empty string, so one unreadable detail doesn't
        /// fail the whole facts read.
        /// </summary>
        private static string ReadText(Func<string?> read)
        {
            try { return read()?.Trim() ?? ""; }
            catch (Exception ex) { AppLog.Write($"Device detail was unavailable: {ex.Message}"); return ""; }
        }

        private static string Blank(string value) => string.IsNullOrWhiteSpace(value) ? "—" : value;

        /// <summary>
        /// Uses the same 80 MiB cap that ReadFileAsync falls back to.
        /// </summary>
        private byte[] ReadFile(string devicePath)
        {
            return ReadFile(devicePath, 80 * 1024 * 1024);
        }

        private byte[] ReadFile(string devicePath, int maxBytes)
        {
            byte[] bytes = Array.Empty<byte>();
            // Two attempts, the second after a longer pause. A short answer after
            // both is kept only when it is large enough to be useful.
            for (int attempt = 1; attempt <= 2; attempt++)
            {
                // Each attempt checks the connection again and waits first, 40 ms before the first
                // try and 300 ms before the second. A read that is neither empty nor short returns
                // at once.
                MediaDevice device = RequireConnected();
                Thread.Sleep(attempt == 1 ? 40 : 300);
                bytes = PhoneBytes.Read(device.GetFileInfo(devicePath), maxBytes);
                if (bytes.Length > 0 && !ShortRead(bytes, maxBytes))
                {
                    AppLog.Write($"Read {bytes.Length:N0} bytes from {devicePath}.");
                    return bytes;
                }
                AppLog.Write($"Short read of {devicePath}: {bytes.Length:N0} bytes, attempt {attempt}.");
            }
            // After two short reads, more than 32 KiB is returned anyway. Thirty-two KiB or less,
            // including nothing at all, throws IOException.
            if (bytes.Length > 32 * 1024)
            {
                AppLog.Write($"Using {bytes.Length:N0} bytes from {devicePath} after a short read.");
                return bytes;
            }
            throw new IOException($"The iPhone sent {bytes.Length:N0} bytes of {devicePath}.");
        }

        /// <summary>
        /// Example: a maxBytes of 3,008,192 gives asked 3,000,000, and any reply under 2,700,000
        /// bytes counts as short. A request of 64 KiB or less is never judged short.
        /// </summary>
        private static bool ShortRead(byte[] bytes, int maxBytes)
        {
            // maxBytes is actually requested-plus-8192 by the callers, so
            // "ninety percent of what was asked for" would pass a reply that is
            // 8 KB short. Compare with the caller's real request.
            int asked = maxBytes > 8 * 1024 ? maxBytes - 8192 : maxBytes;
            return asked > 64 * 1024 && bytes.Length < asked * 9L / 10;
        }

        private bool Delete(string devicePath)
        {
            // EnsureWritable may close and reopen the device, which empties the cached roll.
            MediaDevice device = EnsureWritable();
            device.DeleteFile(devicePath);

            // A delete that leaves its own Live Photo partner behind is half a
            // delete: the picture is gone, but the .AAE that pointed at it now
            // edits a ghost, and the video stays on the iPhone.
            string? folder = Path.GetDirectoryName(devicePath);
            string? name = Path.GetFileNameWithoutExtension(devicePath);
            if (string.IsNullOrEmpty(folder) || string.IsNullOrEmpty(name)) return true;

            // Example: deleting \Internal Storage\202101_a\IMG_0012.HEIC also deletes IMG_0012.AAE
            // and IMG_0012.MOV from that folder when they exist. Both the upper- and lower-case
            // extensions are tried. A partner that fails to delete is logged, and the delete still
            // returns true.
            foreach (string extension in new[] { ".AAE", ".aae", ".MOV", ".mov" })
            {
                // Any trailing backslash is trimmed before the path is rejoined with one, so the
                // partner path uses the device's backslash form.
                string partner = folder.TrimEnd('\\') + "\\" + name + extension;
                try { if (device.FileExists(partner)) device.DeleteFile(partner); }
                catch (Exception ex) { AppLog.Write($"Live Photo sidecar was left on the device ({partner}): {ex.Message}"); }
            }
            return true;
        }

        /// <summary>
        /// Opens the connection, trying each access mode in turn. The current
        /// connection is reused when it is already to this device.
        /// </summary>
        private MediaDevice EnsureConnected(string? deviceId)
        {
            // Reuse needs the same id and a live handle. A handle that has dropped falls through
            // and is replaced.
            if (_connected is not null
                && string.Equals(_connectedId, deviceId, StringComparison.OrdinalIgnoreCase) && _connected.IsConnected)
            {
                RememberName(_connected);
                return _connected;
            }

            // The old handle is closed before a new one opens, and the cached roll goes with it.
            DisconnectCurrent();
            Exception? lastFailure = null;

            foreach ((MediaDeviceAccess access, MediaDeviceShare share, bool writable, string attempt) in OpenAttempts)
            {
                // Each attempt takes a fresh enumeration entry, because a failed open disposes the
                // one it used.
                MediaDevice? match = TakeDevice(deviceId);
                if (match is null)
                    throw new InvalidOperationException("That device is no longer connected. Plug the iPhone in again.");

                try
                {
                    AppLog.Write($"Opening {match.FriendlyName} with {attempt}");
                    match.Connect(access, share, false);
                    // The removal handler is attached only after Connect succeeds, and
                    // DisconnectCurrent detaches it again.
                    match.DeviceRemoved += OnDeviceRemoved;
                    _connected = match;
                    _connectedId = deviceId;
                    _canChangeFiles = writable;
                    AppLog.Write($"Connected to {match.FriendlyName} ({match.Manufacturer}).");
                    RememberName(match);
                    return match;
                }
                catch (Exception ex)
                {
                    lastFailure = ex;
                    AppLog.Write($"Open failed ({attempt}): {ex.Message}");
                    ReleaseFailedOpen(match);

                    // Nothing a second, different attempt can fix: the phone is
                    // owned elsewhere. Stop here instead of asking a device that's busy.
                    if (DeviceErrors.IsAccessDenied(ex)) break;
                }
            }

            throw new InvalidOperationException(DeviceErrors.Describe(lastFailure), lastFailure);
        }

        private MediaDevice EnsureWritable()
        {
            // Returns the current handle when it already allows changes. Otherwise it reconnects
            // to the same id with read, write and delete sharing. DisconnectCurrent empties the
            // roll on the way, and a failure leaves no connection at all.
            if (_connected is not null && _connected.IsConnected && _canChangeFiles)
                return _connected;

            string id = _connectedId
                ?? throw new InvalidOperationException("The iPhone is not connected. Unlock it and plug it in again.");
            DisconnectCurrent();
            MediaDevice match = TakeDevice(id)
                ?? throw new InvalidOperationException("That device is no longer connected. Plug the iPhone in again.");

            try
            {
                AppLog.Write($"Reopening {match.FriendlyName} so a photo can be deleted.");
                match.Connect(MediaDeviceAccess.GenericRead | MediaDeviceAccess.GenericWrite,
                              MediaDeviceShare.Read | MediaDeviceShare.Write | MediaDeviceShare.Delete, false);
                match.DeviceRemoved += OnDeviceRemoved;
                _connected = match;
                _connectedId = id;
                _canChangeFiles = true;
                return match;
            }
            catch (Exception ex)
            {
                ReleaseFailedOpen(match);
                throw new InvalidOperationException(DeviceErrors.Describe(ex), ex);
            }
        }

        /// <summary>
        /// Each step is guarded on its own, so a failed disconnect still lets the handle be
        /// disposed.
        /// </summary>
        private static void ReleaseFailedOpen(MediaDevice match)
        {
            try { if (match.IsConnected) match.Disconnect(); }
            catch (Exception ex) { AppLog.Write(ex.Message); }
            try { match.Dispose(); }
            catch (Exception ex) { AppLog.Write(ex.Message); }
        }

        /// <summary>
        /// Takes a handle on the match we keep and releases every other one
        /// this enumeration produced.
        /// </summary>
        private MediaDevice? TakeDevice(string? deviceId)
        {
            // Only the first entry with a matching id is kept; duplicates and every other device
            // are disposed. A null id matches only an entry whose id is also null.
            var devices = MediaDeviceManager.Instance.GetDevices()?.ToList() ?? [];
            MediaDevice? match = null;
            foreach (MediaDevice device in devices)
            {
                if (match is null
                    && string.Equals(device.DeviceId, deviceId, StringComparison.OrdinalIgnoreCase))
                {
                    match = device;
                    continue;
                }
                DisposeListing(device);
            }
            return match;
        }

        /// <summary>
        /// Releases an enumeration entry for a device this service isn't
        /// connected to, so repeated listings don't hold on to handles.
        /// </summary>
        private void DisposeListing(MediaDevice device)
        {
            // A listing that returns the live connection object must not dispose it.
            if (ReferenceEquals(device, _connected)) return;
            try { device.Dispose(); }
            catch (Exception ex) { AppLog.Write($"Ignoring a device cleanup error: {ex.Message}"); }
        }

        /// <summary>
        /// Used by reads that must not open anything: they fail with a user-facing message instead
        /// of connecting.
        /// </summary>
        private MediaDevice RequireConnected()
        {
            if (_connected is null || !_connected.IsConnected)
                throw new InvalidOperationException("The iPhone is not connected. Unlock it and plug it in again.");

            return _connected;
        }

        /// <summary>
        /// Runs in this order: detach the removal handler, disconnect, dispose, then clear the
        /// fields and the roll. Each device step is guarded, so the fields are cleared even when
        /// the steps before them fail.
        /// </summary>
        private void DisconnectCurrent()
        {
            if (_connected is null) return;

            try { _connected.DeviceRemoved -= OnDeviceRemoved; }
            catch (Exception ex) { AppLog.Write(ex.Message); }

            try
            {
                if (_connected.IsConnected) _connected.Disconnect();
            }
            catch (Exception ex)
            {
                AppLog.Write($"Disconnect failed: {ex.Message}");
            }

            try { _connected.Dispose(); }
            catch (Exception ex) { AppLog.Write($"Device dispose failed: {ex.Message}"); }

            _connected = null;
            _connectedId = null;
            _canChangeFiles = false;
            ForgetRollNow();
        }

        private void OnDeviceRemoved(object? sender, MediaDeviceEventArgs e)
        {
            // Copies _connectedId once when the library reports removal, and raises Disconnected
            // only when an id is recorded.
            string? id = _connectedId;
            if (!string.IsNullOrEmpty(id)) Disconnected?.Invoke(this, id);
        }

        private CameraPage GatherPhotos(
            MediaDevice device,
            int skip,
            int pageSize,
            MediaTypeFilter filter,
            CaptureWindow dates,
            IProgress<string> progress,
            CancellationToken cancellationToken)
        {
            // An index built for another device is dropped before any paging.
            if (!string.Equals(_indexDeviceId, _connectedId, StringComparison.OrdinalIgnoreCase))
                ForgetRollNow();
            _indexDeviceId = _connectedId;

            progress.Report("Listing photo folders...");
            if (!EnsureMonthPaths(device))
                return new CameraPage([], true, false, 0, false);

            // Asks for one more than the page needs, so PageOf can tell whether another page
            // exists. For example, skip 40 with pageSize 20 asks for 61 matching items.
            int needed = skip + pageSize + 1;
            progress.Report(dates.HasBounds ? "Finding items in the selected dates..." : "Listing photos...");
            AppendUntil(device, needed, filter, dates, progress, cancellationToken);
            // The catalog also counts as complete once the date window has been passed, since no
            // unread folder can then add to it.
            bool complete = _indexComplete || PassedWindow(dates);
            // Items with equal capture times are ordered by the number at the end of their file
            // name.
            CameraPage page = PageOf(_newestFirst ? _index.OrderByDescending(photo => photo.CapturedAt).ThenByDescending(ImageNumber) : _index.OrderBy(photo => photo.CapturedAt).ThenBy(ImageNumber), skip, pageSize, filter, dates);
            // PageOf knows nothing of the cache, so the count of matches held and the completeness
            // flag are filled in here.
            return page with { CachedCount = CountMatching(filter, dates), CatalogComplete = complete };
        }

        /// <summary>
        /// Returns the position, among items that match the filter in page order, of the first item
        /// on or past the target day. Items dated before 1980 count toward the position but never
        /// match.
        /// </summary>
        private int FindMatchIndex(
            string? deviceId, DateTime day, MediaTypeFilter filter,
            IProgress<string> progress, CancellationToken cancellationToken)
        {
            if (Volatile.Read(ref _rollGeneration) != _rollStamp) ForgetRollNow();

            MediaDevice device = EnsureConnected(deviceId);
            cancellationToken.ThrowIfCancellationRequested();
            if (!EnsureMonthPaths(device)) return 0;

            DateTime target = day.Date;
            progress.Report($"Looking for {target:MMMM d, yyyy}...");

            // Grown until an item reaching the target exists. Newest-first,
            // that's the first item dated the day or before it.
            while (true)
            {
                cancellationToken.ThrowIfCancellationRequested();
                int index = 0;
                foreach (PhotoItem photo in InRollOrder())
                {
                    if (!Matches(photo, filter)) continue;
                    DateTime when = photo.CapturedAt;
                    if (when.Year >= 1980 && (_newestFirst ? when.Date <= target : when.Date >= target))
                        return index;
                    index++;
                }
                // With the whole roll read and no match, it returns the last position, or 0 when
                // nothing matches at all.
                if (_indexComplete) return Math.Max(0, index - 1);

                int before = _index.Count;
                // Each round asks for 50 more matching items than are held; for example, 120
                // images held with filter Image asks for 170. If the index doesn't grow, the
                // search ends at the last position.
                AppendUntil(device, CountMatching(filter) + 50, filter, CaptureWindow.All, progress, cancellationToken);
                if (_index.Count == before) return Math.Max(0, index - 1);
            }
        }

        /// <summary>
        /// Grows the index by roughly one page per call and reports how far paging has got.
        /// </summary>
        private PrefetchStep PrefetchNextPage(
            string? deviceId, int pageSize, MediaTypeFilter filter,
            CaptureWindow dates, int maxItems,
            IProgress<string> progress, CancellationToken cancellationToken)
        {
            if (Volatile.Read(ref _rollGeneration) != _rollStamp) ForgetRollNow();
            pageSize = pageSize is 10 or 20 or 50 or 100 or 200 ? pageSize : 20;
            MediaDevice device = EnsureConnected(deviceId);
            cancellationToken.ThrowIfCancellationRequested();
            if (!EnsureMonthPaths(device))
                return new PrefetchStep(0, null, 0, Finished: true);

            int count = CountMatching(filter, dates);
            bool complete = _indexComplete || PassedWindow(dates);
            // Nothing needs reading when the roll or the window is done, or when the cap is
            // reached.
            if (complete || (maxItems > 0 && count >= maxItems))
            {
                int pageCount = PageCount(count, pageSize);
                return new PrefetchStep(pageCount, complete ? pageCount : null, count, Finished: true);
            }

            // Example: 45 matching items held with pageSize 20 gives pageNumber 3. Without date
            // bounds, needed is 60; with bounds, it is 65. A maxItems above zero caps needed.
            int pageNumber = count / pageSize + 1;
            int needed = dates.HasBounds ? count + pageSize : pageNumber * pageSize;
            if (maxItems > 0) needed = Math.Min(needed, maxItems);

            progress.Report(dates.HasBounds
                ? "Reading the date range..."
                : $"Loading Page {pageNumber}...");

            AppendUntil(device, needed, filter, dates, progress, cancellationToken);

            // A short pause between prefetch steps, so the device thread isn't
            // held back to back.
            if (!_indexComplete && !dates.HasBounds) Thread.Sleep(40);

            count = CountMatching(filter, dates);
            int cachedPages = PageCount(count, pageSize);
            complete = _indexComplete || PassedWindow(dates);
            // Reaching the cap also ends prefetching, even though the roll may hold more.
            bool capped = maxItems > 0 && count >= maxItems;
            int? totalPages = complete ? cachedPages : null;
            if (totalPages is int pages)
                progress.Report($"Loading Page {Math.Min(pageNumber, pages)} of {pages}...");

            return new PrefetchStep(pageNumber, totalPages, count, complete || capped);
        }

        /// <summary>
        /// Ceiling division with a floor of one page: 45 items at 20 per page is 3 pages, and 0
        /// items is 1.
        /// </summary>
        private static int PageCount(int items, int pageSize)
        {
            return items <= 0 || pageSize <= 0 ? 1 : (items + pageSize - 1) / pageSize;
        }

        private bool EnsureMonthPaths(MediaDevice device)
        {
            // Builds _monthPaths once per roll. With the index complete and no paths, it reports
            // false without reading the device again.
            if (_monthPaths.Count > 0 || _indexComplete) return _monthPaths.Count > 0;

            MediaDirectoryInfo? internalStorage = null;
            try
            {
                internalStorage = device.GetDirectoryInfo(@"\Internal Storage");
            }
            catch (Exception ex)
            {
                AppLog.Write($"Internal Storage was not usable: {ex.Message}");
            }

            var root = new List<MediaDirectoryInfo>();
            if (internalStorage is not null)
            {
                try { root = internalStorage.EnumerateDirectories().ToList(); }
                catch (Exception ex) { AppLog.Write($"Couldn't list Internal Storage: {ex.Message}"); }
            }

            // Month folders under \Internal Storage are preferred. Failing those, DcimFolders
            // supplies the children of DCIM, or DCIM itself.
            var months = root.Where(folder => IsMonthFolder(folder.Name)).ToList();
            if (months.Count == 0) months = DcimFolders(device, root);
            if (months.Count == 0)
            {
                AppLog.Write("Photo folders: ");
                return false;
            }

            // Sorts highest rank first, then reverses for oldest-first, so folder order matches
            // page order.
            months.Sort((left, right) => FolderRank(right.Name).CompareTo(FolderRank(left.Name)));
            if (!_newestFirst) months.Reverse();
            _monthPaths.AddRange(months.Select(folder => folder.FullName));
            _indexDeviceId = _connectedId; // the roll is this device's, whichever job began it
            AppLog.Write($"Photo folders: {string.Join(", ", months.Select(folder => folder.Name))}");
            return true;
        }

        private static List<MediaDirectoryInfo> DcimFolders(MediaDevice device, List<MediaDirectoryInfo> top)
        {
            // Uses a DCIM folder from the top-level list when there is one; otherwise it asks the
            // device for \DCIM. It returns empty only when that request fails, and falls back to
            // DCIM alone when its subfolders are absent or can't be listed.
            MediaDirectoryInfo? dcim = top.FirstOrDefault(folder => folder.Name.Equals("DCIM", StringComparison.OrdinalIgnoreCase));
            if (dcim is null)
            {
                try { dcim = device.GetDirectoryInfo(@"\DCIM"); }
                catch (Exception ex) { AppLog.Write($"\\DCIM was not usable: {ex.Message}"); return []; }
            }

            try
            {
                var children = dcim.EnumerateDirectories().ToList();
                if (children.Count > 0) return children;
            }
            catch (Exception ex) { AppLog.Write($"Couldn't list DCIM: {ex.Message}"); }

            // No subfolders: treat DCIM itself as a place to catalog.
            return [dcim];
        }

        /// <summary>
        /// Month folders rank by their yyyymm times a hundred, so "202101_G" is
        /// 20210100; any other folder by its leading number, so "100APPLE" is 100.
        /// </summary>
        private static int FolderRank(string name)
        {
            if (IsMonthFolder(name) && int.TryParse(name.AsSpan(0, 6), out int yyyymm))
                return yyyymm * 100;

            // The fallback counts only leading digits, so "12ab3" ranks 12 and a name with no
            // leading digit ranks 0.
            int number = 0;
            bool found = false;
            foreach (char c in name)
            {
                if (!char.IsDigit(c)) break;
                found = true;
                number = number * 10 + (c - '0');
            }
            return found ? number : 0;
        }

        /// <summary>
        /// A page from what is already catalogued, without opening the iPhone at all.
        /// </summary>
        public Task<CameraPage> ReadCachedPageAsync(
            int skip, int pageSize, MediaTypeFilter filter, CaptureWindow dates,
            CancellationToken cancellationToken = default)
            => _thread.InvokeAsync(_ =>
            {
                // Reads the index in page order without touching the device and without checking
                // the roll generation.
                CameraPage page = PageOf(InRollOrder(), skip, pageSize, filter, dates);
                return page with { CachedCount = CountMatching(filter, dates), CatalogComplete = _indexComplete || PassedWindow(dates) };
            }, cancellationToken);


        /// <summary>
        /// Catalogs folders in order until enough matching items are held, the
        /// date window is passed, or the roll ends. A folder lists its files
        /// oldest first, so each is read to its end before the pages count it;
        /// one left part way through by a cancel is picked up where it stopped.
        /// </summary>
        private void AppendUntil(
            MediaDevice device, int needed, MediaTypeFilter filter, CaptureWindow dates,
            IProgress<string> progress, CancellationToken cancellationToken, int folderBudget = 0)
        {
            // Counts folders finished in this call, for folderBudget; a budget of zero means no
            // limit.
            int touched = 0;
            // Each pass of the outer loop reads at most one folder.
            while (CountMatching(filter, dates) < needed && !_indexComplete)
            {
                if (PassedWindow(dates)) return;
                cancellationToken.ThrowIfCancellationRequested();
                // Running past the last folder is what marks the index complete.
                if (_monthCursor >= _monthPaths.Count) { _indexComplete = true; CloseFolderScan(); return; }

                string folder = _monthPaths[_monthCursor];
                string month = Path.GetFileName(folder.TrimEnd('\\', '/'));
                // Folders whose month lies wholly outside the date window are skipped without
                // being opened.
                if (!MonthOverlaps(month, dates))
                {
                    CloseFolderScan();
                    _monthCursor++;
                    continue;
                }

                // A new enumerator is opened only when none is open or the open one belongs to
                // another folder; otherwise the scan resumes where it stopped.
                if (_folderScan is null || !string.Equals(_folderScanPath, folder, StringComparison.OrdinalIgnoreCase))
                {
                    CloseFolderScan();
                    string when = month.Length >= 6 ? $"{month[..4]}-{month.Substring(4, 2)}" : month;
                    progress.Report($"Reading {when}...");
                    // A folder that can't be listed is logged and skipped.
                    try
                    {
                        _folderScan = device.GetDirectoryInfo(folder).EnumerateFiles().GetEnumerator();
                        _folderScanPath = folder;
                    }
                    catch (Exception ex) when (ex is not OperationCanceledException)
                    { AppLog.Write($"Couldn't list files in {folder}: {ex.Message}"); _monthCursor++; continue; }
                }

                int added = 0;
                bool more = false;
                try
                {
                    // The inner loop has no count check. Only cancellation interrupts it
                    // mid-folder, and that leaves the enumerator in place for the next call.
                    while (_folderScan!.MoveNext())
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        MediaFileInfo? file = _folderScan.Current;
                        // Paths already held are skipped, which keeps a resumed scan from
                        // duplicating items.
                        if (file is not null && !_indexPaths.Contains(file.FullName)
                            && TryCreatePhoto(file, out PhotoItem? photo) && photo is not null)
                        {
                            _index.Add(photo);
                            _indexPaths.Add(photo.DevicePath);
                            added++;
                            if (added % 20 == 0)
                            {
                                int have = CountMatching(filter, dates);
                                progress.Report(dates.HasBounds ? $"Scanning {month}… {have:N0} in range" : $"Found {have:N0} items...");
                            }
                        }
                    }
                    more = CountMatching(filter, dates) < needed;
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                { AppLog.Write($"Couldn't list files in {folder}: {ex.Message}"); more = true; }

                if (added > 0) AppLog.Write($"{month}: {added:N0} new photos, kept {_index.Count:N0}.");
                // Once enough items are gathered, it returns with the exhausted enumerator still
                // open and the cursor on this folder. The next call's MoveNext then ends at once
                // and the cursor moves on. A listing error mid-folder sets more, so the folder is
                // abandoned and the cursor advances.
                if (!more) return;

                CloseFolderScan();
                _monthCursor++;
                touched++;
                if (folderBudget > 0 && touched >= folderBudget) return;
            }
        }

        private void CloseFolderScan()
        {
            try { _folderScan?.Dispose(); }
            catch (Exception ex) { AppLog.Write($"Couldn't close a photo folder: {ex.Message}"); }
            _folderScan = null;
            _folderScanPath = null;
        }

        private static bool MonthOverlaps(string folderName, CaptureWindow dates)
        {
            // Example: with From set to 2021-04-01, "202103_a" spans 2021-03-01 to 2021-03-31 and
            // is skipped. Unbounded windows, and names that don't start with a year and month,
            // always overlap.
            if (!dates.HasBounds || folderName.Length < 6) return true;
            if (!int.TryParse(folderName.AsSpan(0, 4), out int year)
                || !int.TryParse(folderName.AsSpan(4, 2), out int month)
                || month is < 1 or > 12) return true; // not a month folder

            var first = new DateTime(year, month, 1);
            var last = first.AddMonths(1).AddDays(-1);
            if (dates.From is { } from && last < from.Date) return false;
            if (dates.To is { } to && first > to.Date) return false;
            return true;
        }

        private static void ReadImages(
            MediaDirectoryInfo directory,
            List<PhotoItem> photos,
            int needed,
            ref bool newestFirst,
            IProgress<string> progress,
            CancellationToken cancellationToken)
        {
            // Adds media from one folder. newestFirst turns true once six or more items are held
            // and the first has a higher trailing number than the last; from then on, reading
            // stops at needed.
            try
            {
                foreach (MediaFileInfo file in directory.EnumerateFiles())
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    if (!TryCreatePhoto(file, out PhotoItem? photo)) continue;
                    photos.Add(photo!);
                    if (!newestFirst && photos.Count >= 6 && ImageNumber(photos[0]) > ImageNumber(photos[^1]))
                        newestFirst = true;
                    progress.Report($"Found {Math.Min(photos.Count, needed):N0} photos...");
                    if (newestFirst && photos.Count >= needed) return;
                }
            }
            catch (Exception ex) { AppLog.Write($"Couldn't list files in {directory.FullName}: {ex.Message}"); }
        }

        private int CountMatching(MediaTypeFilter filter, CaptureWindow dates = default)
        {
            // With no filter and no bounds, the count is the plain index size; otherwise each item
            // is tested.
            if (filter == MediaTypeFilter.Both && !dates.HasBounds) return _index.Count; // the common path
            return _index.Count(photo => Matches(photo, filter) && dates.Contains(photo.CapturedAt));
        }

        /// <summary>
        /// True once the index holds a real date older (newest-first) or newer
        /// (oldest-first) than the window's far edge, so no unread folder can
        /// reach the selection.
        /// </summary>
        private bool PassedWindow(CaptureWindow dates)
        {
            // Rescans the whole index for its far-edge real date on every call. Example,
            // newest-first with From 2021-05-10: once an item dated 2021-05-09 is held, it returns
            // true. An empty index, or a window with no bound on the side being read, is never
            // passed.
            if (_index.Count == 0) return false;
            if (_newestFirst)
            {
                if (dates.From is not { } start) return false;
                DateTime oldest = default;
                foreach (PhotoItem photo in _index)
                {
                    DateTime when = photo.CapturedAt;
                    if (when.Year >= 1980 && (oldest == default || when < oldest)) oldest = photo.CapturedAt;
                }
                return oldest != default && oldest.Date < start.Date;
            }
            if (dates.To is not { } end) return false;
            DateTime newest = default;
            foreach (PhotoItem photo in _index)
            {
                DateTime when = photo.CapturedAt;
                if (when.Year >= 1980 && (newest == default || when > newest)) newest = photo.CapturedAt;
            }
            return newest != default && newest.Date > end.Date;
        }

        /// <summary>
        /// MediaTypeFilter.Both, and any other value, matches every kind.
        /// </summary>
        private static bool Matches(PhotoItem photo, MediaTypeFilter filter) => filter switch
        {
            MediaTypeFilter.Image => photo.Kind == MediaKind.Image,
            MediaTypeFilter.Video => photo.Kind == MediaKind.Video,
            _ => true
        };

        private static CameraPage PageOf(IEnumerable<PhotoItem> ordered, int skip, int pageSize, MediaTypeFilter filter, CaptureWindow dates = default)
        {
            var page = new List<PhotoItem>();
            // seen counts matches against the skip. With skip 20 and pageSize 20, matches 21 to 40
            // fill the page and a 41st sets more. The cache count and completeness stay 0 and
            // false for callers to fill in.
            int seen = 0;
            bool more = false;
            foreach (PhotoItem photo in ordered)
            {
                if (!Matches(photo, filter) || !dates.Contains(photo.CapturedAt)) continue;
                if (seen++ < skip) continue;
                if (page.Count == pageSize) { more = true; break; }
                page.Add(photo);
            }
            return new CameraPage(page, false, more, 0, false);
        }

        /// <summary>
        /// Applies the same test as the instance overload to any sequence.
        /// </summary>
        private static int CountMatching(IEnumerable<PhotoItem> photos, MediaTypeFilter filter, CaptureWindow dates = default)
        {
            int count = 0;
            foreach (PhotoItem photo in photos)
                if (Matches(photo, filter) && dates.Contains(photo.CapturedAt)) count++;
            return count;
        }

        /// <summary>The catalogued items in the order pages show them.</summary>
        private IEnumerable<PhotoItem> InRollOrder() => _newestFirst
            ? _index.OrderByDescending(photo => photo.CapturedAt).ThenByDescending(ImageNumber)
            : _index.OrderBy(photo => photo.CapturedAt).ThenBy(ImageNumber);

        /// <summary>
        /// Uses the trailing digits of the base name as a tiebreaker: "IMG_0123" gives 123. A name
        /// without trailing digits, or with too many for an int, gives 0.
        /// </summary>
        private static int ImageNumber(PhotoItem photo)
        {
            string name = Path.GetFileNameWithoutExtension(photo.FileName);
            int end = name.Length;
            while (end > 0 && char.IsDigit(name[end - 1])) end--;
            return end < name.Length && int.TryParse(name[end..], out int value) ? value : 0;
        }

        /// <summary>
        /// Adds media from this folder. Only when the top folder, at depth 0, adds nothing does it
        /// look one level down into each child. A folder whose files can't be listed returns
        /// without descending.
        /// </summary>
        private static void CollectShallow(
            MediaDirectoryInfo directory,
            List<PhotoItem> photos,
            IProgress<string> progress,
            CancellationToken cancellationToken,
            int depth)
        {
            cancellationToken.ThrowIfCancellationRequested();
            int before = photos.Count;

            try
            {
                foreach (MediaFileInfo file in directory.EnumerateFiles())
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    if (TryCreatePhoto(file, out PhotoItem? photo)) photos.Add(photo!);
                }
            }
            catch (Exception ex)
            {
                AppLog.Write($"Couldn't list files in {directory.FullName}: {ex.Message}");
                return;
            }

            // Reports on the first item and on every 25th item in total.
            if (photos.Count == 1 || photos.Count > 0 && photos.Count % 25 == 0)
                progress.Report($"Found {photos.Count:N0} photos...");

            if (photos.Count > before || depth >= 1) return;

            List<MediaDirectoryInfo> children;
            try
            {
                children = directory.EnumerateDirectories().ToList();
            }
            catch (Exception ex)
            {
                AppLog.Write($"Couldn't list folders in {directory.FullName}: {ex.Message}");
                return;
            }

            foreach (MediaDirectoryInfo child in children)
                CollectShallow(child, photos, progress, cancellationToken, depth + 1);
        }

        /// <summary>A month folder, named like 202101_a.</summary>
        private static bool IsMonthFolder(string name)
        {
            // Requires exactly eight characters: six digits, an underscore and a letter.
            // "202101_a" passes, while "202101_ab" and "20210_ab" fail.
            if (name.Length != 8 || name[6] != '_') return false;
            for (int i = 0; i < 6; i++) if (!char.IsDigit(name[i])) return false;
            return char.IsLetter(name[7]);
        }

        /// <summary>
        /// Converts any file sequence, reporting after the first item kept and at every multiple of
        /// 25.
        /// </summary>
        private static List<PhotoItem> Collect(
            IEnumerable<MediaFileInfo> files, IProgress<string> progress, CancellationToken cancellationToken)
        {
            var result = new List<PhotoItem>();
            foreach (MediaFileInfo file in files)
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (TryCreatePhoto(file, out PhotoItem? photo)) result.Add(photo!);
                if (result.Count == 1 || result.Count % 25 == 0) progress.Report($"Found {result.Count:N0} photos...");
            }
            return result;
        }

        /// <summary>
        /// Walks every subfolder depth-first. Files or folders that can't be listed are logged, and
        /// the walk carries on.
        /// </summary>
        private static void Walk(
            MediaDirectoryInfo directory,
            List<PhotoItem> photos,
            IProgress<string> progress,
            CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            List<MediaFileInfo> files;
            try { files = directory.EnumerateFiles().ToList(); }
            catch (Exception ex) { AppLog.Write($"Couldn't list files in {directory.FullName}: {ex.Message}"); files = []; }

            foreach (MediaFileInfo file in files)
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (TryCreatePhoto(file, out PhotoItem? photo)) photos.Add(photo!);
            }

            if (photos.Count > 0 && photos.Count % 50 == 0) progress.Report($"Found {photos.Count:N0} photos...");

            List<MediaDirectoryInfo> children;
            try { children = directory.EnumerateDirectories().ToList(); }
            catch (Exception ex) { AppLog.Write($"Couldn't list folders in {directory.FullName}: {ex.Message}"); return; }

            foreach (MediaDirectoryInfo child in children) Walk(child, photos, progress, cancellationToken);
        }

        private static bool TryCreatePhoto(MediaFileInfo file, out PhotoItem? photo)
        {
            photo = null;
            // Names starting "._" are AppleDouble companions, not photos.
            if (file.Name.StartsWith("._", StringComparison.Ordinal)) return false;

            string extension = Path.GetExtension(file.Name);
            MediaKind kind;
            if (MediaTypes.IsImage(extension))
                kind = MediaKind.Image;
            else if (MediaTypes.IsVideo(extension))
                kind = MediaKind.Video;
            else
                return false;

            string path = file.FullName;
            if (string.IsNullOrWhiteSpace(path)) return false;
            photo = new PhotoItem(path, file.Name, PickDate(file), file.Length, kind);
            return true;
        }

        private static DateTime PickDate(MediaFileInfo file)
        {
            // The first plausible date the listing offers; UTC is shown as local time.
            foreach (DateTime? candidate in new[] { file.DateAuthored, file.CreationTime, file.LastWriteTime })
            {
                // Dates before 1980 are treated as missing. When all three are missing,
                // DateTime.MinValue is returned, and the year checks elsewhere keep it out of
                // window and search comparisons.
                if (candidate is not { } when || when.Year < 1980) continue;
                return when.Kind == DateTimeKind.Utc ? when.ToLocalTime() : when;
            }
            return DateTime.MinValue;
        }

        /// <summary>
        /// The label already read for this device, or one made from its listing.
        /// </summary>
        private string LabelFor(MediaDevice device)
        {
            // A label is reused only for the device it was read from.
            if (!string.IsNullOrWhiteSpace(_deviceLabel)
                && string.Equals(device.DeviceId, _namedDeviceId, StringComparison.OrdinalIgnoreCase))
                return _deviceLabel!;

            return DeviceNaming.FromListing(device.DeviceId, DisplayName(device));
        }

        /// <summary>
        /// Reads the friendly name only when it can do better than the last one.
        /// </summary>
        private void RememberName(MediaDevice device)
        {
            // Skipped when a personal label is already held for this device. Otherwise, drive
            // labels and names are gathered for DeviceNaming.FromDevice.
            if (DeviceNaming.IsPersonal(_deviceLabel)
                && string.Equals(_namedDeviceId, device.DeviceId, StringComparison.OrdinalIgnoreCase)) return;

            try
            {
                var drives = new List<string?>();
                if (device.IsConnected)
                {
                    try
                    {
                        foreach (MediaDriveInfo drive in device.GetDrives())
                        {
                            drives.Add(drive.VolumeLabel);
                            drives.Add(drive.Name);
                        }
                    }
                    catch (Exception ex) { AppLog.Write($"Storage name was not readable: {ex.Message}"); }
                }

                _namedDeviceId = device.DeviceId;
                _deviceLabel = DeviceNaming.FromDevice(device, drives);
                // The kind is recomputed here as well, so ConnectedKind is set on connect before
                // ReadFacts ever runs.
                _connectedKind = DeviceFacts.KindFrom(
                    $"{ReadText(() => device.Model)} {ReadText(() => device.FriendlyName)} {ReadText(() => device.Description)} {_deviceLabel}");
                AppLog.Write($"Device label: {_deviceLabel}");

                // No personal name yet: try the USB name off-thread so the first
                // page of photos is never held behind it.
                if (!DeviceNaming.IsPersonal(_deviceLabel)) QueueUsbName(device.DeviceId);
            }
            catch (Exception ex)
            {
                AppLog.Write($"Device name could not be read: {ex.Message}");
            }
        }

        private void QueueUsbName(string deviceId)
        {
            // Each call raises the attempt number, and a task whose number is no longer current
            // discards its result.
            int attempt = ++_nameAttempt;
            _ = Task.Run(() =>
            {
                string? read = AppleDeviceName.TryRead();
                // The name is applied only if it is personal, the label still belongs to the same
                // device, and no personal label arrived in the meantime.
                if (attempt != _nameAttempt || !DeviceNaming.IsPersonal(read)) return;
                if (!string.Equals(_namedDeviceId, deviceId, StringComparison.OrdinalIgnoreCase)) return;
                if (DeviceNaming.IsPersonal(_deviceLabel)) return;
                _deviceLabel = read!.Trim();
                AppLog.Write($"iPhone name from USB: {_deviceLabel}");
                LabelChanged?.Invoke(this, EventArgs.Empty);
            });
        }

        private static string DisplayName(MediaDevice device)
        {
            // Takes the first non-blank of friendly name, model, description and manufacturer,
            // trimmed.
            foreach (string? candidate in new[] { device.FriendlyName, device.Model, device.Description, device.Manufacturer })
            {
                if (!string.IsNullOrWhiteSpace(candidate)) return candidate.Trim();
            }
            return "USB device";
        }

        /// <summary>
        /// Any one of the four listing fields is enough.
        /// </summary>
        private static bool IsApple(MediaDevice device)
            => ConnectedDevice.LooksLikeApple(device.FriendlyName)
            || ConnectedDevice.LooksLikeApple(device.Manufacturer)
            || ConnectedDevice.LooksLikeApple(device.Description)
            || ConnectedDevice.LooksLikeApple(device.Model);

        /// <summary>
        /// Reads until maxBytes or the end of the stream, starting with chunkSize clamped to
        /// between 1 and 64 KiB. On an error IsSmallBuffer recognises, the buffer halves and the
        /// read repeats: 4096, 2048, then 1024. At 1024, the error propagates.
        /// </summary>
        private static byte[] ReadAll(Stream? stream, int maxBytes, int chunkSize)
        {
            if (stream is null) return [];
            using var output = new MemoryStream();
            byte[] buffer = new byte[Math.Clamp(chunkSize, 1024, 64 * 1024)];

            while (output.Length < maxBytes)
            {
                int count;
                try
                {
                    // Never asks for more than the cap allows, so the output stops at exactly
                    // maxBytes.
                    int wanted = (int)Math.Min(buffer.Length, maxBytes - output.Length);
                    count = stream.Read(buffer, 0, wanted);
                }
                catch (Exception ex) when (IsSmallBuffer(ex) && buffer.Length > 1024)
                {
                    Array.Resize(ref buffer, Math.Max(1024, buffer.Length / 2));
                    continue;
                }
                if (count <= 0) break;
                output.Write(buffer, 0, count);
            }

            return output.ToArray();
        }

        private static bool IsSmallBuffer(Exception ex)
        {
            // Matches on the exception's full text, which also includes its inner exceptions.
            string text = ex.ToString();
            return text.Contains("8007007A", StringComparison.OrdinalIgnoreCase)
                || text.Contains("too small", StringComparison.OrdinalIgnoreCase);
        }

        private static bool LooksLikeImage(byte[] bytes)
        {
            // Needs at least eight bytes. JPEG, BMP and PNG are recognised by their first bytes,
            // HEIC by HeicBitmap, and AVIF by its brand at offset four; other ftyp brands, such as
            // a video's, are rejected.
            if (bytes.Length < 8) return false;
            if (bytes[0] == 0xFF && bytes[1] == 0xD8) return true;     // JPEG
            if (bytes[0] == 0x42 && bytes[1] == 0x4D) return true;     // BMP
            if (bytes[0] == 0x89 && bytes[1] == 0x50 && bytes[2] == 0x4E && bytes[3] == 0x47) return true; // PNG
            return HeicBitmap.IsHeic(bytes) || bytes.Length >= 12 && System.Text.Encoding.ASCII.GetString(bytes, 4, 8) is "ftypavif" or "ftypavis"; // HEIC/AVIF, not a video's ftyp
        }
        /// <summary>
        /// EnsureConnected tries these in order, and the flag says whether the open allows
        /// deleting. An access-denied failure stops before the next entry is tried.
        /// </summary>
        private static readonly (MediaDeviceAccess access, MediaDeviceShare share, bool writable, string name)[] OpenAttempts =
        [
            // Read, shared first: the camera roll needs nothing more. The
            // library's default open is the fallback.
            (MediaDeviceAccess.GenericRead, MediaDeviceShare.Read | MediaDeviceShare.Write, false, "read, shared"),
            (MediaDeviceAccess.Default,     MediaDeviceShare.Default,                       true,  "default")
        ];
    }
}
