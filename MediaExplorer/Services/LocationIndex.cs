/*
 * Caches GPS coordinates for media files in a JSON file under the user's application data folder,
 * keyed by trimmed, lower-cased path. Every access to the shared dictionary goes through one lock,
 * and the dictionary is loaded lazily on first use. NoteFile reads either the vault's decrypted
 * bytes or the edges of a plain file, asks GeoLocation for coordinates and records a hit or a miss
 * along with the file size. Changes reach disk only when Flush runs while the index is marked
 * dirty.
 */
using System.IO;
using System.Text.Json;

namespace MediaExplorer.Services;

internal static class LocationIndex
{
    private static readonly object Gate = new();
    private static readonly string FilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MediaExplorer", "locations.json");

    private static Dictionary<string, Entry>? _items;
    private static bool _dirty;

    public readonly record struct Hit(bool Has, double Latitude, double Longitude);

    public static bool TryGet(string path, long size, out Hit hit)
    {
        lock (Gate)
        {
            Load();
            // A size of zero or less on either side skips the size check. Otherwise the sizes must
            // match, so an entry stored at 2048 bytes misses when the file is now 4096.
            if (_items!.TryGetValue(Key(path), out var e) && (size <= 0 || e.Size <= 0 || e.Size == size))
            {
                hit = new Hit(e.Has, e.Lat, e.Lon);
                return true;
            }
        }
        hit = default;
        return false;
    }

    public static void NoteIfMissing(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return;

        // When PlainLength yields null, the size falls back to the on-disk length.
        long size = FolderVault.PlainLength(path) ?? new FileInfo(path).Length;
        if (TryGet(path, size, out _)) return;

        NoteFile(path);
    }

    public static void NoteFile(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return;

        // a locked file is never read - it stays unknown until unlocked
        long size; byte[]? bytes;
        if (FolderVault.IsEncrypted(path))
        {
            if (!FolderVault.CanRead(path)) return;
            size = FolderVault.PlainLength(path) ?? 0;
            bytes = FolderVault.ReadAllBytes(path);
        }
        else
        {
            var info = new FileInfo(path);
            size = info.Length;
            bytes = ReadEdges(info);
        }

        if (bytes != null && GeoLocation.TryLocate(bytes, out var lat, out var lon))
            Remember(path, size, lat, lon);
        else
            Remember(path, size, null, null);
    }

    public static void Flush()
    {
        string json;
        lock (Gate)
        {
            if (!_dirty || _items == null) return;
            // Serialization happens under the lock, but the disk write happens outside it. _dirty
            // is cleared here and set again on failure, so the next Flush retries.
            json = JsonSerializer.Serialize(_items);
            _dirty = false;
        }
        try
        {
            var dir = Path.GetDirectoryName(FilePath);
            if (!string.IsNullOrWhiteSpace(dir)) Directory.CreateDirectory(dir);
            File.WriteAllText(FilePath, json);
        }
        catch (Exception ex)
        {
            AppLog.Write("Couldn't save photo locations: " + ex.Message);
            lock (Gate) _dirty = true;
        }
    }

    private static void Remember(string path, long size, double? latitude, double? longitude)
    {
        lock (Gate)
        {
            Load();
            _items![Key(path)] = new Entry
            {
                Size = size,
                Has = latitude.HasValue && longitude.HasValue,
                Lat = latitude ?? 0,
                Lon = longitude ?? 0,
            };
            _dirty = true;
        }
    }

    private static void Load()
    {
        if (_items != null) return;
        try
        {
            // A missing or unreadable file starts an empty index instead of making lookups throw.
            _items = File.Exists(FilePath)
                ? JsonSerializer.Deserialize<Dictionary<string, Entry>>(File.ReadAllText(FilePath)) ?? new(StringComparer.Ordinal)
                : new Dictionary<string, Entry>(StringComparer.Ordinal);
        }
        catch (Exception ex)
        {
            AppLog.Write("Couldn't read photo locations: " + ex.Message);
            _items = new Dictionary<string, Entry>(StringComparer.Ordinal);
        }
    }

    /// <summary>
    /// Paths that differ only in letter case or surrounding whitespace share one entry.
    /// </summary>
    private static string Key(string path) => path.Trim().ToLowerInvariant();

    // Small files are read whole; larger ones only in their first 512 KB,
    // or failing that their last 1 MB.
    private static byte[]? ReadEdges(FileInfo info)
    {
        if (!info.Exists || info.Length <= 0) return null;
        if (info.Length <= 512 * 1024L) return File.ReadAllBytes(info.FullName);

        // For a 3 MB file, this reads bytes 0 to 524287. If they hold no coordinates, the last
        // 1,048,576 bytes are read from offset 2,097,152. For files between 512 KB and 1 MB, the
        // tail is the whole file.
        var bytes = ReadSlice(info.FullName, 0, (int)Math.Min(512 * 1024L, info.Length));
        if (GeoLocation.TryLocate(bytes, out _, out _)) return bytes;

        var tail = (int)Math.Min(1024 * 1024L, info.Length);
        return ReadSlice(info.FullName, info.Length - tail, tail);
    }

    private static byte[] ReadSlice(string path, long offset, int count)
    {
        var buffer = new byte[count];
        using var stream = File.OpenRead(path);
        stream.Seek(offset, SeekOrigin.Begin);
        var read = stream.Read(buffer, 0, buffer.Length);
        // A single Read may return fewer bytes than asked for, so the buffer is cut to the count
        // actually read.
        return read == buffer.Length ? buffer : buffer[..read];
    }

    /// <summary>
    /// Has set to false, with Lat and Lon at zero, records a file that was checked and had no
    /// coordinates.
    /// </summary>
    private sealed class Entry
    {
        public long Size { get; set; }
        public bool Has { get; set; }
        public double Lat { get; set; }
        public double Lon { get; set; }
    }
}
