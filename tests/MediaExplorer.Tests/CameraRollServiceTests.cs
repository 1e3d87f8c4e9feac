/*
 * Runs CameraRollService against a temporary folder tree that the MEDIADEVICES_ROOT environment
 * variable points at. The tree holds one phone folder with a device.txt and twelve media files
 * under DCIM, each dated one day after the last. Each test gets a fresh tree and service from the
 * constructor, and Dispose releases the service before deleting the tree. Most tests first load a
 * page through PageAsync, which looks up the single device and asks for a page. Later calls for
 * prefetch, day lookup, counting, copying or deleting then work on what that load catalogued, or
 * on the DevicePath of a returned item.
 */
using MediaExplorer.Models;
using MediaExplorer.Services;
using Xunit;

namespace MediaExplorer.Tests;

/// <summary>
/// The camera-roll jobs, run through <see cref="CameraRollService"/> on the MediaDevices stand-in: a
/// folder laid out like an iPhone's storage, with JPEG, HEIC and MOV files dated one day apart.
/// </summary>
public sealed class CameraRollServiceTests : IDisposable
{
    /// <summary>
    /// Base date for the roll: file i gets First plus i days as its last write time, so IMG_0001 is
    /// dated First+1 and IMG_0012, the newest, is dated First+12.
    /// </summary>
    private static readonly DateTime First = new(2024, 3, 1, 10, 0, 0);
    private readonly string _root = Directory.CreateTempSubdirectory("phones").FullName;
    private readonly string _dcim;
    private readonly CameraRollService _service = new();

    public CameraRollServiceTests()
    {
        // The test expects this folder's name back as the device name, both from ListDevicesAsync
        // and from DeviceLabel after WarmConnectionAsync.
        string phone = Directory.CreateDirectory(Path.Combine(_root, "Anna's iPhone")).FullName;
        _dcim = Path.Combine(phone, "Internal Storage", "DCIM");
        File.WriteAllText(Path.Combine(phone, "device.txt"), "Manufacturer=Apple Inc.\nModel=iPhone 15\n");
        // Twelve items in two folders: IMG_0001 is the oldest, IMG_0012 the newest; every third one is a video.
        for (int i = 1; i <= 12; i++)
        {
            // i % 3 picks the extension: 1 gives JPG, 2 gives HEIC and 0 gives MOV. For example i
            // = 4, 5, 6 give IMG_0004.JPG, IMG_0005.HEIC and IMG_0006.MOV, so the roll holds four
            // videos (3, 6, 9, 12) and eight images.
            string name = i % 3 == 0 ? $"IMG_{i:0000}.MOV" : i % 3 == 1 ? $"IMG_{i:0000}.JPG" : $"IMG_{i:0000}.HEIC";
            // Items 1 to 6 go into 100APPLE and items 7 to 12 into 101APPLE; CreateDirectory
            // returns the existing folder on later passes.
            string path = Path.Combine(Directory.CreateDirectory(Path.Combine(_dcim, i <= 6 ? "100APPLE" : "101APPLE")).FullName, name);
            // Videos get a short written byte sequence. Images are copied from the Data folder
            // next to the test binaries: gps.jpg only for item 1, plain.jpg for the other JPGs,
            // and gps.heic for every HEIC.
            if (i % 3 == 0) File.WriteAllBytes(path, [0, 0, 0, 20, .. "ftypqt  "u8, 0, 0, 0, 0, .. "qt  "u8]);
            else File.Copy(Path.Combine(AppContext.BaseDirectory, "Data", i == 1 ? "gps.jpg" : i % 3 == 1 ? "plain.jpg" : "gps.heic"), path);
            // The capture dates the tests expect come from this timestamp, for example CapturedAt
            // of IMG_0012 equals First.AddDays(12).
            File.SetLastWriteTime(path, First.AddDays(i));
        }
        // The sidecar sits beside IMG_0001, yet every count the tests expect (12 in all, 8 images,
        // 4 videos) leaves it out.
        File.WriteAllText(Path.Combine(_dcim, "100APPLE", "IMG_0001.AAE"), "<plist/>"); // not media: never listed
        // Set after the tree is complete, so the first device listing in a test sees every file.
        Environment.SetEnvironmentVariable("MEDIADEVICES_ROOT", _root); // where the MediaDevices stand-in finds its devices
    }

    public void Dispose()
    {
        _service.Dispose();
        Directory.Delete(_root, recursive: true);
    }

    /// <summary>
    /// Single throws unless exactly one device is listed, so the tree must keep exactly one phone
    /// folder under the root.
    /// </summary>
    private async Task<string> DeviceIdAsync() => (await _service.ListDevicesAsync()).Single().Id;

    /// <summary>
    /// A default CaptureWindow stands for no date limit, and the default page size of 20 exceeds
    /// the 12 items, so a default page holds the whole roll.
    /// </summary>
    private async Task<CameraPage> PageAsync(int skip, MediaTypeFilter filter = MediaTypeFilter.Both, CaptureWindow dates = default, int pageSize = 20)
        => await _service.LoadCameraRollAsync(await DeviceIdAsync(), skip, pageSize, filter, dates, new Progress<string>(), CancellationToken.None);

    [Fact]
    public async Task The_device_is_found_and_named()
    {
        ConnectedDevice device = (await _service.ListDevicesAsync()).Single();
        Assert.Equal("Anna's iPhone", device.Name);
        Assert.True(device.IsApple);

        await _service.WarmConnectionAsync(device.Id);
        Assert.Equal("Anna's iPhone", _service.DeviceLabel);
    }

    [Fact]
    public async Task A_page_lists_the_roll_newest_first_with_capture_dates()
    {
        CameraPage page = await PageAsync(0);

        Assert.Equal(["IMG_0012.MOV", "IMG_0011.HEIC", "IMG_0010.JPG"], page.Photos.Take(3).Select(photo => photo.FileName));
        Assert.Equal(First.AddDays(12), page.Photos[0].CapturedAt);
        // The device path starts at the storage folder with a leading backslash and uses
        // backslashes throughout, even though the files sit in a local temporary tree.
        Assert.Equal(@"\Internal Storage\DCIM\101APPLE\IMG_0012.MOV", page.Photos[0].DevicePath);
        Assert.Equal(MediaKind.Video, page.Photos[0].Kind);
        Assert.Equal("IMG_0001.JPG", page.Photos[^1].FileName);
        Assert.Equal(12, page.Photos.Count);
        Assert.False(page.HasMore);
        // A 20-item page reads all 12 items, so the cached count matches the roll and the catalog
        // reports complete.
        Assert.Equal(12, page.CachedCount);
        Assert.True(page.CatalogComplete);
    }

    [Fact]
    public async Task The_media_filter_and_a_date_window_narrow_the_roll()
    {
        CameraPage videos = await PageAsync(0, MediaTypeFilter.Video);
        Assert.Equal(["IMG_0012.MOV", "IMG_0009.MOV", "IMG_0006.MOV", "IMG_0003.MOV"], videos.Photos.Select(photo => photo.FileName));

        CameraPage images = await PageAsync(0, MediaTypeFilter.Image);
        // Eight of the twelve items are JPG or HEIC, so the image filter caches 8.
        Assert.Equal(8, images.CachedCount);
        Assert.All(images.Photos, photo => Assert.Equal(MediaKind.Image, photo.Kind));

        // The window runs from First+4 to First+6, and the expected result holds items 4, 5 and 6,
        // so both ends count as inside the window.
        var window = new CaptureWindow(First.AddDays(4), First.AddDays(6));
        CameraPage days = await PageAsync(0, MediaTypeFilter.Both, window);
        Assert.Equal(["IMG_0006.MOV", "IMG_0005.HEIC", "IMG_0004.JPG"], days.Photos.Select(photo => photo.FileName));
        Assert.False(days.HasMore);
    }

    [Fact]
    public async Task Paging_and_prefetch_report_the_totals()
    {
        string id = await DeviceIdAsync();
        CameraPage first = await PageAsync(0, pageSize: 10);
        Assert.Equal(10, first.Photos.Count);
        // The newest ten are IMG_0012 down to IMG_0003, leaving IMG_0002 and IMG_0001 for a second
        // page, so HasMore is true.
        Assert.Equal("IMG_0003.MOV", first.Photos[^1].FileName); // the newest ten: a folder is read whole
        Assert.True(first.HasMore);
        Assert.False(first.CatalogComplete);
        // A page read back from the catalog, without the device, is the same page in the same order.
        Assert.Equal(first.Photos, (await _service.ReadCachedPageAsync(0, 10, MediaTypeFilter.Both, CaptureWindow.All)).Photos);

        // The background prefetch goes on from what the page load catalogued, one page a step.
        var steps = new List<PrefetchStep>();
        // Prefetch repeats until a step reports Finished, capped at five steps so a prefetch that
        // never finishes still ends the loop. Assert.Single then requires that the first step
        // already finished.
        do steps.Add(await _service.PrefetchNextPageAsync(id, 10, MediaTypeFilter.Both, CaptureWindow.All, 0, new Progress<string>(), CancellationToken.None));
        while (!steps[^1].Finished && steps.Count < 5);
        PrefetchStep step = Assert.Single(steps);
        // Twelve items at ten a page make two pages, and the single step fetched page 2 of them.
        Assert.Equal((2, 2, 12), (step.PageNumber, step.TotalPages, step.CachedItems));
        Assert.True(step.Finished);

        CameraPage second = await PageAsync(10, pageSize: 10);
        Assert.Equal(["IMG_0002.HEIC", "IMG_0001.JPG"], second.Photos.Select(photo => photo.FileName));
        Assert.False(second.HasMore);

        (int photos, int videos) = await _service.CountRollAsync(id);
        // Eight images and four videos, matching the i % 3 layout.
        Assert.Equal((8, 4), (photos, videos));

        // After a reset the prefetch may catalogue the roll first; the next page load keeps what it read.
        _service.ForgetRoll();
        // After ForgetRoll the prefetch runs before any page load. The load that follows reports
        // through a Recorder, and no report starting with "Reading" shows it reused the catalogue
        // the prefetch built.
        await _service.PrefetchNextPageAsync(id, 10, MediaTypeFilter.Both, CaptureWindow.All, 0, new Progress<string>(), CancellationToken.None);
        var reports = new List<string>();
        await _service.LoadCameraRollAsync(id, 0, 10, MediaTypeFilter.Both, CaptureWindow.All, new Recorder<string>(reports), CancellationToken.None);
        Assert.DoesNotContain(reports, text => text.StartsWith("Reading"));
    }

    [Fact]
    public async Task A_day_is_found_at_its_place_in_the_roll()
    {
        // Newest first, indices 0 to 6 hold IMG_0012 to IMG_0006 (dated First+12 to First+6), so
        // IMG_0005, dated exactly First+5, sits at index 7.
        await PageAsync(0, pageSize: 10); // the day is looked for in what a page load catalogued
        // Newest first: IMG_0012 to IMG_0006, then IMG_0005, the first item taken on or before that day.
        int found = await _service.FindMatchIndexAsync(await DeviceIdAsync(), First.AddDays(5), MediaTypeFilter.Both, new Progress<string>(), CancellationToken.None);
        Assert.Equal(7, found);
    }

    [Fact]
    public async Task A_file_copies_to_a_PC_folder_with_progress()
    {
        PhotoItem photo = (await PageAsync(0)).Photos.Single(item => item.FileName == "IMG_0011.HEIC");
        string destination = Path.Combine(_root, "copy.heic");
        var reported = new List<long>();

        // The returned count must equal SizeBytes and the last progress report must equal that
        // count. No ".part" file may remain beside the destination after a successful copy.
        long copied = await _service.CopyFileAsync(photo.DevicePath, destination, photo.SizeBytes, new Recorder<long>(reported), CancellationToken.None);

        Assert.Equal(File.ReadAllBytes(Path.Combine(_dcim, "101APPLE", "IMG_0011.HEIC")), File.ReadAllBytes(destination));
        Assert.Equal((long)photo.SizeBytes, copied);
        Assert.Equal(copied, reported[^1]);
        Assert.False(File.Exists(destination + ".part"));
    }

    [Fact]
    public async Task A_cancelled_copy_leaves_no_file()
    {
        PhotoItem photo = (await PageAsync(0)).Photos[1];
        string destination = Path.Combine(_root, "cancelled.heic");
        using var cancel = new CancellationTokenSource();
        // The Recorder cancels the token on the first progress report, so cancellation arrives
        // after the copy has started. The test then expects no file starting with "cancelled",
        // neither the destination nor a partial one.
        var progress = new Recorder<long>([], cancel.Cancel);

        await Assert.ThrowsAnyAsync<OperationCanceledException>(() =>
            _service.CopyFileAsync(photo.DevicePath, destination, photo.SizeBytes, progress, cancel.Token));
        Assert.Empty(Directory.GetFiles(_root, "cancelled*"));
    }

    [Fact]
    public async Task A_delete_removes_the_file_from_the_device()
    {
        PhotoItem photo = (await PageAsync(0)).Photos.Single(item => item.FileName == "IMG_0010.JPG");

        await _service.DeleteAsync(photo.DevicePath, CancellationToken.None);

        Assert.False(File.Exists(Path.Combine(_dcim, "101APPLE", "IMG_0010.JPG")));
        // The IMG_* pattern also matches IMG_0001.AAE, and MediaTypes.IsMedia drops it, so the 12
        // media files less the deleted one leave 11.
        Assert.Equal(11, Directory.GetFiles(_dcim, "IMG_*", SearchOption.AllDirectories).Count(MediaTypes.IsMedia));
    }

    [Fact]
    public async Task Properties_carry_the_GPS_position()
    {
        PhotoItem photo = (await PageAsync(0)).Photos.Single(item => item.FileName == "IMG_0001.JPG");
        IReadOnlyList<PhotoProperty> located = await _service.ReadPropertiesAsync(photo);

        PhotoProperty gps = located.Single(row => row.Label == "GPS position");
        // Only IMG_0001 was copied from gps.jpg. The expected value gives six decimals and a
        // hemisphere letter for each coordinate.
        Assert.Equal("47.606211° N, 122.332000° W", gps.Value);
        Assert.True(gps.HasLink);
        Assert.Contains(located, row => row.Label == "File name" && row.Value == "IMG_0001.JPG");
    }

    /// <summary>Records each report as it is made; Progress&lt;T&gt; would post them later.</summary>
    private sealed class Recorder<T>(List<T> reports, Action? onReport = null) : IProgress<T>
    {
        /// <summary>
        /// Runs on the caller's thread: the value is added before Report returns, then the optional
        /// callback runs, for example the cancel used by the cancelled-copy test.
        /// </summary>
        public void Report(T value)
        {
            reports.Add(value);
            onReport?.Invoke();
        }
    }
}
