using System;

namespace MediaExplorer.Models;

/// <summary>
/// One device's facts, with the byte figures still raw so the sizes can be shown plainly.
/// </summary>
public sealed record DeviceFacts(
    string Name,
    string Kind,
    string? Model,
    string? Manufacturer,
    string Description,
    string OsVersion,
    string StorageUsed,
    string StorageFree,
    string StorageCapacity,
    long StorageUsedBytes,
    long StorageCapacityBytes,
    int? PhotoCount,
    int? VideoCount)
{
    /// <summary>Whether the device is a tablet rather than a phone.</summary>
    public bool IsTablet => Kind == "iPad";

    /// <summary>Whether storage figures are known for the device.</summary>
    public bool HasStorage => StorageCapacityBytes > 0;

    /// <summary>How full the storage is, between 0 and 1, for the width of the storage bar.</summary>
    public double StorageUsedFraction =>
        StorageCapacityBytes > 0 ? Math.Clamp((double)StorageUsedBytes / StorageCapacityBytes, 0, 1) : 0;

    /// <summary>The picture count as shown, or "Counting…" while it is not known yet.</summary>
    public string PhotoCountLabel => PhotoCount?.ToString("N0") ?? "Counting…";

    /// <summary>The video count as shown, or "Counting…" while it is not known yet.</summary>
    public string VideoCountLabel => VideoCount?.ToString("N0") ?? "Counting…";

    /// <summary>"1.2 GB used, 4.0 GB free of 64 GB", or "—" when there are no storage figures.</summary>
    public string StorageLabel => StorageCapacity == "—"
        ? "—"
        : $"{StorageUsed} used, {StorageFree} free of {StorageCapacity}";

    /// <summary>Each fact as its own "label: value" line.</summary>
    public string ClipboardText() =>
        string.Join(Environment.NewLine,
            "Device name: " + Name,
            "Device: " + Kind,
            "Make: " + Manufacturer,
            "Model: " + Model,
            "iOS: " + OsVersion,
            "Storage used: " + StorageUsed,
            "Storage remaining: " + StorageFree,
            "Storage capacity: " + StorageCapacity,
            "Photos: " + PhotoCountLabel,
            "Videos: " + VideoCountLabel,
            "Description: " + Description);

    /// <summary>The device family implied by a model or system-info name: an iPad, else an iPhone.</summary>
    public static string KindFrom(string text) =>
        text.Contains("iPad", StringComparison.OrdinalIgnoreCase) ? "iPad" : "iPhone";
}
