using System;
using CommunityToolkit.Mvvm.ComponentModel;

namespace MediaExplorer.Models;

/// <summary>
/// A device that can be picked as a source - an Apple device or an Android device.
/// </summary>
public partial class ConnectedDevice : ObservableObject
{
    public ConnectedDevice(string id, string name, bool isApple)
    {
        Id = id;
        _name = name;
        IsApple = isApple;
    }

    /// <summary>The device path; the thing the tool actually selects on.</summary>
    public string Id { get; }

    /// <summary>The human-readable name Windows reports for the device.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DisplayLabel))]
    private string _name;

    /// <summary>The label the device is shown by: its name after "Source: ", or "Source" when none is set.</summary>
    public string DisplayLabel => !string.IsNullOrWhiteSpace(Name) ? "Source: " + Name : "Source";

    /// <summary>The same word the source list shows.</summary>
    public override string ToString() => !string.IsNullOrWhiteSpace(Name) ? Name : "iPhone";

    /// <summary>An Apple device, as opposed to Android.</summary>
    public bool IsApple { get; }

    /// <summary>Whether a device's reported name or description names it as Apple.</summary>
    public static bool LooksLikeApple(string? value) =>
        !string.IsNullOrWhiteSpace(value) &&
        (value.Contains("iPhone", StringComparison.OrdinalIgnoreCase) ||
         value.Contains("iPad", StringComparison.OrdinalIgnoreCase) ||
         value.Contains("iPod", StringComparison.OrdinalIgnoreCase) ||
         value.Contains("Apple", StringComparison.OrdinalIgnoreCase));
}
