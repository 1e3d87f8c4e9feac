using MediaDevices;

namespace MediaExplorer.Services;

/// <summary>
/// The portable devices Windows lists right now, through the MediaDevices package. Each call lists
/// afresh; the caller disposes the entries it doesn't keep.
/// </summary>
public sealed class MediaDeviceManager
{
    public static MediaDeviceManager Instance { get; } = new();

    private MediaDeviceManager()
    {
    }

    public IEnumerable<MediaDevice> GetDevices() => MediaDevice.GetDevices();
}
