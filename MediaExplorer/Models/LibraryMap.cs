/*
 * Mutable settings records for one device: its identity, a chosen folder with its own sync
 * options, and a list of further folders that each carry the same options. Lists start empty and
 * dates stay null until set.
 */
using System;
using System.Collections.Generic;

namespace MediaExplorer.Models;

public sealed class LibraryMap
{
    public string DeviceId { get; set; } = "";
    public string DeviceName { get; set; } = "";
    public string Folder { get; set; } = "";
    public List<string> ExpandedFolders { get; set; } = [];
    public List<string> ExcludedFiles { get; set; } = [];
    /// <summary>
    /// Each entry repeats the folder-level options below for another folder, without the device
    /// identity and the HEIC conversion flag.
    /// </summary>
    public List<FolderSync> Places { get; set; } = [];
    public bool SyncEnabled { get; set; }
    public bool ClearBeforeSync { get; set; }
    public bool ConvertHeicToJpeg { get; set; }
    public DateTime? LastSyncedUtc { get; set; }
    public DateTime? SyncCompletedUtc { get; set; }
    public SyncFrequency Frequency { get; set; }
    public MediaTypeFilter Media { get; set; }
    public DateTime? RangeFrom { get; set; }
    public DateTime? RangeTo { get; set; }
}

/// <summary>
/// A per-folder copy of the sync options in LibraryMap; nothing here links it back to its device.
/// </summary>
public sealed class FolderSync
{
    public string Folder { get; set; } = "";
    public List<string> ExpandedFolders { get; set; } = [];
    public List<string> ExcludedFiles { get; set; } = [];
    public bool SyncEnabled { get; set; }
    public bool ClearBeforeSync { get; set; }
    public DateTime? LastSyncedUtc { get; set; }
    public DateTime? SyncCompletedUtc { get; set; }
    public SyncFrequency Frequency { get; set; }
    public MediaTypeFilter Media { get; set; }
    public DateTime? RangeFrom { get; set; }
    public DateTime? RangeTo { get; set; }
}
