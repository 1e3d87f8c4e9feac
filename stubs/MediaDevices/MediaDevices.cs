// STAND-IN for the MediaDevices NuGet package (a Windows COM wrapper over Windows Portable Devices),
// used where no phone and no WPD exist: the test project compiles against this file instead of the
// package; the app itself keeps the real package. Only the members the app calls are here.
//
// Each subfolder of the folder named by the MEDIADEVICES_ROOT environment variable is one connected
// device, laid out like a phone's storage ("Internal Storage/DCIM/100APPLE/IMG_0001.HEIC"). The
// folder's name is the device's friendly name; an optional "device.txt" of Name=Value lines gives
// its Model, Manufacturer, Description and FirmwareVersion. Device paths use backslashes, as WPD's do.

namespace MediaDevices;

[Flags]
public enum MediaDeviceAccess : uint
{
    Default = 0,
    GenericWrite = 0x40000000,
    GenericRead = 0x80000000,
}

[Flags]
public enum MediaDeviceShare : uint
{
    Default = 0,
    Read = 1,
    Write = 2,
    Delete = 4,
}

public class MediaDeviceEventArgs : EventArgs
{
}

public sealed class MediaDevice : IDisposable
{
    private const string RootVariable = "MEDIADEVICES_ROOT";

    private readonly string _folder;
    private readonly Dictionary<string, string> _facts;
    private MediaDeviceAccess _access;

    private MediaDevice(string folder)
    {
        _folder = folder;
        string facts = Path.Combine(folder, "device.txt");
        _facts = File.Exists(facts)
            ? File.ReadAllLines(facts).Select(line => line.Split('=', 2)).Where(pair => pair.Length == 2)
                .ToDictionary(pair => pair[0].Trim(), pair => pair[1].Trim(), StringComparer.OrdinalIgnoreCase)
            : new(StringComparer.OrdinalIgnoreCase);
    }

    public static IEnumerable<MediaDevice> GetDevices()
    {
        string? root = Environment.GetEnvironmentVariable(RootVariable);
        if (string.IsNullOrEmpty(root) || !Directory.Exists(root)) return [];
        return Directory.GetDirectories(root).Order(StringComparer.Ordinal).Select(folder => new MediaDevice(folder)).ToList();
    }

    /// <summary>
    /// Handlers are discarded, so this event never fires in this stub, unlike the package, which
    /// raises it when the device is removed.
    /// </summary>
    public event EventHandler<MediaDeviceEventArgs>? DeviceRemoved { add { } remove { } }

    public string DeviceId => _folder;
    public string FriendlyName => Path.GetFileName(_folder);
    public string Model => Fact(nameof(Model));
    public string Manufacturer => Fact(nameof(Manufacturer));
    public string Description => Fact(nameof(Description));
    public string FirmwareVersion => Fact(nameof(FirmwareVersion));
    public bool IsConnected { get; private set; }

    /// <summary>
    /// The share and enableCache arguments are ignored here, unlike the package, which uses them
    /// when opening the device; only the access flags are kept, for the read-only check in
    /// DeleteFile.
    /// </summary>
    public void Connect(MediaDeviceAccess access = MediaDeviceAccess.Default, MediaDeviceShare share = MediaDeviceShare.Default, bool enableCache = false)
    {
        if (!Directory.Exists(_folder)) throw new IOException($"{FriendlyName} is no longer connected.");
        _access = access;
        IsConnected = true;
    }

    public void Disconnect() => IsConnected = false;

    public void Dispose() => IsConnected = false;

    public MediaFileInfo GetFileInfo(string path)
    {
        string local = Local(path);
        if (!File.Exists(local)) throw new FileNotFoundException($"{path} is not on the device.", path);
        return new MediaFileInfo(this, new FileInfo(local));
    }

    public MediaDirectoryInfo GetDirectoryInfo(string path)
    {
        string local = Local(path);
        if (!Directory.Exists(local)) throw new DirectoryNotFoundException($"{path} is not on the device.");
        return new MediaDirectoryInfo(this, new DirectoryInfo(local));
    }

    public MediaDriveInfo[] GetDrives()
    {
        Open();
        return Directory.GetDirectories(_folder).Order(StringComparer.Ordinal)
            .Select(folder => new MediaDriveInfo(Path.GetFileName(folder), new DriveInfo(folder))).ToArray();
    }

    public bool FileExists(string path) => File.Exists(Local(path));

    public void DeleteFile(string path)
    {
        if (_access != MediaDeviceAccess.Default && !_access.HasFlag(MediaDeviceAccess.GenericWrite))
            throw new UnauthorizedAccessException($"{FriendlyName} was opened read-only.");
        string local = Local(path);
        if (!File.Exists(local)) throw new FileNotFoundException($"{path} is not on the device.", path);
        File.Delete(local);
    }

    internal string Local(string path)
    {
        Open();
        string relative = path.Replace('\\', '/').Trim('/');
        return relative.Length == 0 ? _folder : Path.Combine(_folder, relative);
    }

    internal string DevicePath(string local) => "\\" + Path.GetRelativePath(_folder, local).Replace(Path.DirectorySeparatorChar, '\\');

    private void Open()
    {
        if (!IsConnected) throw new InvalidOperationException("The device is not connected.");
    }

    private string Fact(string name) => _facts.TryGetValue(name, out string? value) ? value : "";
}

public class MediaFileSystemInfo
{
    private protected readonly MediaDevice Device;
    private readonly FileSystemInfo _local;

    private protected MediaFileSystemInfo(MediaDevice device, FileSystemInfo local)
    {
        Device = device;
        _local = local;
    }

    public string Name => _local.Name;
    public string FullName => Device.DevicePath(_local.FullName);
    public ulong Length => _local is FileInfo file ? (ulong)file.Length : 0;
    public DateTime? CreationTime => _local.CreationTime;
    public DateTime? LastWriteTime => _local.LastWriteTime;

    /// <summary>A phone reports the capture time; here the file's last-write time stands for it.</summary>
    public DateTime? DateAuthored => _local.LastWriteTime;

    private protected string LocalPath => Device.Local(FullName);
}

public sealed class MediaFileInfo : MediaFileSystemInfo
{
    internal MediaFileInfo(MediaDevice device, FileInfo local) : base(device, local)
    {
    }

    public Stream OpenRead() => File.OpenRead(LocalPath);

    /// <summary>The file itself stands for its thumbnail: a photo is its own picture.</summary>
    public Stream OpenThumbnail() => File.OpenRead(LocalPath);
}

public sealed class MediaDirectoryInfo : MediaFileSystemInfo
{
    internal MediaDirectoryInfo(MediaDevice device, DirectoryInfo local) : base(device, local)
    {
    }

    public IEnumerable<MediaFileInfo> EnumerateFiles()
        => Directory.GetFiles(LocalPath).Order(StringComparer.Ordinal).Select(path => new MediaFileInfo(Device, new FileInfo(path)));

    public IEnumerable<MediaDirectoryInfo> EnumerateDirectories()
        => Directory.GetDirectories(LocalPath).Order(StringComparer.Ordinal).Select(path => new MediaDirectoryInfo(Device, new DirectoryInfo(path)));
}

public sealed class MediaDriveInfo
{
    internal MediaDriveInfo(string name, DriveInfo drive)
    {
        Name = name;
        VolumeLabel = name;
        TotalSize = drive.TotalSize;
        AvailableFreeSpace = drive.AvailableFreeSpace;
    }

    public string Name { get; }
    public string VolumeLabel { get; }
    public long TotalSize { get; }
    public long AvailableFreeSpace { get; }
}
