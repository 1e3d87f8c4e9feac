using System.Text.RegularExpressions;
using MediaDevices;
using MediaExplorer.Models;

namespace MediaExplorer.Services;

/// <summary>
/// The label a device is shown under. A name the owner gave the phone ("Anna's iPhone") beats the
/// model names Windows reports for it ("Apple iPhone", "iPhone 15 Pro", "Internal Storage").
/// </summary>
internal static class DeviceNaming
{
    private static readonly Regex ModelName = new(
        @"^(Apple\s+)?(iPhone|iPad|iPod)(\s+(\d+|Pro|Max|Plus|mini|SE|XR|XS|X|Air|touch|\(\d+(st|nd|rd|th)\s+generation\)))*$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    private static readonly string[] Generic =
        ["Apple", "Apple Inc.", "Apple Computer, Inc.", "Internal Storage", "USB device", "Portable Device", "MTP device"];

    /// <summary>True for a name someone chose, false for a model or storage name, or none.</summary>
    public static bool IsPersonal(string? name)
    {
        if (string.IsNullOrWhiteSpace(name)) return false;
        string trimmed = name.Trim();
        return !ModelName.IsMatch(trimmed)
            && !Generic.Any(generic => generic.Equals(trimmed, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// The label for a device in the source list, from what the listing says. An Apple device
    /// (Apple's USB vendor id 05AC, or an Apple name) without a personal name is called by its kind.
    /// </summary>
    public static string FromListing(string deviceId, string displayName)
    {
        if (IsPersonal(displayName)) return displayName.Trim();
        bool apple = deviceId.Contains("vid_05ac", StringComparison.OrdinalIgnoreCase)
            || ConnectedDevice.LooksLikeApple(displayName);
        return apple ? DeviceFacts.KindFrom(displayName) : displayName.Trim();
    }

    /// <summary>
    /// The best label an open device gives: its friendly name, a storage name, or its description,
    /// whichever is personal first; otherwise the listing's label.
    /// </summary>
    public static string FromDevice(MediaDevice device, IEnumerable<string?> drives)
    {
        string friendly = Read(() => device.FriendlyName);
        foreach (string? candidate in new[] { friendly }.Concat(drives).Append(Read(() => device.Description)))
        {
            if (IsPersonal(candidate)) return candidate!.Trim();
        }
        string shown = new[] { friendly, Read(() => device.Model), Read(() => device.Description) }
            .FirstOrDefault(value => !string.IsNullOrWhiteSpace(value)) ?? "USB device";
        return FromListing(device.DeviceId ?? "", shown);
    }

    private static string Read(Func<string?> read)
    {
        try { return read()?.Trim() ?? ""; }
        catch (Exception ex) { AppLog.Write($"A device name was unavailable: {ex.Message}"); return ""; }
    }
}
