namespace MediaExplorer.Models;

/// <summary>A <see cref="DevicePlugInAction"/> paired with the label the menu shows for it.</summary>
public sealed record PlugInOption(DevicePlugInAction Action, string Label);
