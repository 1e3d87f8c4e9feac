/*
 * Stores one resumable sync position, meaning a device, folder, media filter, date range, item
 * list and next index, as compact JSON in a single file under application data. Every public
 * operation takes the same Gate lock, so a save, clear and resume check never interleave within
 * the process. TryResume hands the checkpoint back only when all five keys match the caller's and
 * NextIndex points inside Items. Save replaces any earlier checkpoint, and Clear deletes the file.
 * Read and write failures are logged rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace MediaExplorer.Services;

public sealed class SyncCheckpoint
{
    public string DeviceId { get; set; } = "";

    public string Folder { get; set; } = "";

    public string Media { get; set; } = "";

    public string RangeFrom { get; set; } = "";

    public string RangeTo { get; set; } = "";

    /// <summary>
    /// Position in Items of the next item to process; TryResume accepts only 0 &lt;= NextIndex &lt;
    /// Items.Count.
    /// </summary>
    public int NextIndex { get; set; }

    public List<SyncCheckpointItem> Items { get; set; } = new();
}

public sealed class SyncCheckpointItem
{
    public string Path { get; set; } = "";

    public string Name { get; set; } = "";

    public DateTime Captured { get; set; }

    public ulong Size { get; set; }

    /// <summary>
    /// When this property is absent from the JSON, the initializer's "Image" stays, because the
    /// serializer builds the object with its parameterless constructor.
    /// </summary>
    public string Kind { get; set; } = "Image";
}

public static class SyncCheckpointStore
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = false };
    private static readonly object Gate = new();

    private static readonly string FilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "MediaExplorer", "sync-checkpoint.json");

    public static SyncCheckpoint TryResume(string deviceId, string folder, string media, string rangeFrom, string rangeTo)
    {
        lock (Gate)
        {
            var checkpoint = Read();
            // A missing, unreadable or empty checkpoint offers nothing to resume.
            if (checkpoint == null || checkpoint.Items.Count == 0)
            {
                return null;
            }

            // Device, folder and media are compared without case, but the range strings must match
            // exactly; for example, a stored RangeFrom "2024-01-01" does not match "2024-1-1".
            if (
                !string.Equals(checkpoint.DeviceId, deviceId, StringComparison.OrdinalIgnoreCase)
                || !string.Equals(checkpoint.Folder, folder, StringComparison.OrdinalIgnoreCase)
                || !string.Equals(checkpoint.Media, media, StringComparison.OrdinalIgnoreCase)
                || !string.Equals(checkpoint.RangeFrom, rangeFrom, StringComparison.Ordinal)
                || !string.Equals(checkpoint.RangeTo, rangeTo, StringComparison.Ordinal)
            )
            {
                return null;
            }

            // A finished run fails this test: with 10 items and NextIndex 10 the result is null
            // rather than a checkpoint with nothing left.
            return checkpoint.NextIndex < 0 || checkpoint.NextIndex >= checkpoint.Items.Count
                ? null
                : checkpoint;
        }
    }

    public static void Save(SyncCheckpoint checkpoint)
    {
        lock (Gate)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
                // The whole file is overwritten, so only the latest saved checkpoint survives.
                File.WriteAllText(FilePath, JsonSerializer.Serialize(checkpoint, JsonOptions));
            }
            catch (Exception ex)
            {
                AppLog.Write($"Couldn't save the sync position: {ex.Message}");
            }
        }
    }

    public static void Clear()
    {
        lock (Gate)
        {
            try
            {
                if (File.Exists(FilePath))
                {
                    File.Delete(FilePath);
                }
            }
            catch (Exception ex)
            {
                AppLog.Write($"Couldn't clear the sync position: {ex.Message}");
            }
        }
    }

    /// <summary>
    /// Takes no lock itself, so callers must already hold Gate. A missing file and a failed read
    /// both give null.
    /// </summary>
    private static SyncCheckpoint Read()
    {
        try
        {
            return !File.Exists(FilePath)
                ? null
                : JsonSerializer.Deserialize<SyncCheckpoint>(File.ReadAllText(FilePath), JsonOptions);
        }
        catch (Exception ex)
        {
            AppLog.Write($"Couldn't read the sync position: {ex.Message}");
            return null;
        }
    }
}
