/*
 * Keeps a tag list for each media path, plus created and last-used times for each tag. It loads
 * lazily from a JSON file in the user's application data, and every public member takes one lock.
 * Items under folders that FolderVault reports as enabled are split into per-folder sealed files
 * named by a hash of the folder path. Those items join the in-memory working set only after
 * OpenFolder or ProtectFolder, and leave it at CloseAll. Edits change the in-memory document and
 * then call Save, which sends each item to the shared file or to its open folder's sealed file. A
 * failed first load turns off saving for the rest of the process, so unreadable files on disk stay
 * as they are.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace MediaExplorer.Services;

// Persistent media tags, kept in the user's application data so tags outlive each run.
public static class MediaTagStore
{
    /// <summary>
    /// Guards _doc, _open and _loadFailed; every public member locks it, and the private helpers
    /// expect to be called with it held.
    /// </summary>
    private static readonly object Gate = new();
    /// <summary>
    /// CamelCase on write and case-insensitive on read, so both "items" and "Items" deserialize
    /// into TagDocument.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };
    /// <summary>
    /// Normalized paths of encrypted folders unlocked this session; their items are in the working
    /// set and Save writes them to their sealed files.
    /// </summary>
    private static readonly HashSet<string> _open = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Null until the first EnsureLoaded and never null afterwards, which is why later code
    /// dereferences it with `!`.
    /// </summary>
    private static TagDocument? _doc;
    /// <summary>
    /// Set once when the shared file can't be read; it stops Save and keeps ReleaseFolder from
    /// deleting sealed files.
    /// </summary>
    private static bool _loadFailed;

    private static string StorePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "MediaExplorer", "tags.json");

    /// <summary>
    /// Count is how many items carry the tag; the times are null for tags found in items but
    /// without a meta entry.
    /// </summary>
    public readonly record struct TagInfo(string Name, int Count, DateTime? CreatedUtc, DateTime? LastUsedUtc);

    /// <summary>
    /// Returns a copy, so callers can't change the stored list; items under a locked folder are not
    /// in the working set and give an empty list.
    /// </summary>
    public static IReadOnlyList<string> GetTags(string mediaKey)
    {
        if (string.IsNullOrWhiteSpace(mediaKey)) return Array.Empty<string>();
        lock (Gate)
        {
            EnsureLoaded();
            return _doc!.Items.TryGetValue(Normalize(mediaKey), out var list)
                ? list.ToList() : new List<string>();
        }
    }

    /// <summary>
    /// Built from meta keys rather than items; PruneMeta keeps the two in step after edits.
    /// </summary>
    public static IReadOnlyList<string> AllTags()
    {
        lock (Gate)
        {
            EnsureLoaded();
            return _doc!.Meta.Keys.OrderBy(tag => tag, StringComparer.OrdinalIgnoreCase).ToList();
        }
    }

    /// <summary>
    /// Takes a snapshot through AllTags, then matches substrings and ranks prefix matches first.
    /// Example: prefix "sun" over "Beach Sunset", "Sunday" and "sunrise" gives "Sunday", "sunrise",
    /// "Beach Sunset". An empty or null prefix returns the first tags alphabetically.
    /// </summary>
    public static IReadOnlyList<string> Suggest(string? prefix, int limit = 12)
    {
        var all = AllTags();
        var needle = (prefix ?? "").Trim();
        if (needle.Length == 0)
            return all.Take(limit).ToList();

        return all
            .Where(tag => tag.Contains(needle, StringComparison.OrdinalIgnoreCase))
            .OrderBy(tag => tag.StartsWith(needle, StringComparison.OrdinalIgnoreCase) ? 0 : 1)
            .ThenBy(tag => tag, StringComparer.OrdinalIgnoreCase)
            .Take(limit)
            .ToList();
    }

    /// <summary>
    /// Replaces the item's whole tag set. Example: [" \"Cat\" ", "cat", "", "Dog"] normalizes to
    /// "Cat", "cat", "", "Dog"; the empty tag is dropped and the case-insensitive distinct keeps
    /// the first "Cat", giving ["Cat", "Dog"]. An empty result removes the item entry.
    /// </summary>
    public static void SetTags(string mediaKey, IEnumerable<string> tags)
    {
        if (string.IsNullOrWhiteSpace(mediaKey)) return;
        var clean = tags.Select(NormalizeTag).Where(tag => tag.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(tag => tag, StringComparer.OrdinalIgnoreCase).ToList();
        lock (Gate)
        {
            EnsureLoaded();
            if (!CanEdit(mediaKey)) return;
            var key = Normalize(mediaKey);
            if (clean.Count == 0) _doc!.Items.Remove(key);
            else
            {
                _doc!.Items[key] = clean;
                var now = DateTime.UtcNow;
                foreach (var tag in clean) TouchMeta(tag, now, used: true);
            }
            // Drops meta for tags the old set had that no item uses any more.
            PruneMeta();
            Save();
        }
    }

    /// <summary>
    /// Adds one tag and leaves the others alone; a tag already present in any casing is not added
    /// again, but its LastUsedUtc is still refreshed.
    /// </summary>
    public static void AddTag(string mediaKey, string tag)
    {
        var value = NormalizeTag(tag);
        if (value.Length == 0 || string.IsNullOrWhiteSpace(mediaKey)) return;
        lock (Gate)
        {
            EnsureLoaded();
            // An encrypted folder must be unlocked this session before it accepts new tags.
            if (!CanEdit(mediaKey)) return;
            var key = Normalize(mediaKey);
            if (!_doc!.Items.TryGetValue(key, out var list))
            {
                list = new List<string>();
                _doc.Items[key] = list;
            }
            if (!list.Any(existing => string.Equals(existing, value, StringComparison.OrdinalIgnoreCase)))
            {
                list.Add(value);
                // Keeps each list sorted the same way SetTags stores it.
                list.Sort(StringComparer.OrdinalIgnoreCase);
            }
            TouchMeta(value, DateTime.UtcNow, used: true);
            Save();
        }
    }

    // Remove tags for files that no longer exist.
    public static void ForgetFiles(IEnumerable<string> mediaKeys)
    {
        lock (Gate)
        {
            EnsureLoaded();
            var changed = false;
            foreach (var key in mediaKeys)
            {
                // Blank keys and keys under a folder that isn't open are skipped, so the rest of
                // the batch still goes through.
                if (string.IsNullOrWhiteSpace(key) || !CanEdit(key)) continue;
                if (_doc!.Items.Remove(Normalize(key))) changed = true;
            }
            // Nothing removed means no PruneMeta and no disk write.
            if (!changed) return;
            PruneMeta();
            Save();
        }
    }

    /// <summary>
    /// Removes every case-insensitive match; an item left with no tags loses its entry, so no empty
    /// lists are stored or saved.
    /// </summary>
    public static void RemoveTag(string mediaKey, string tag)
    {
        var value = NormalizeTag(tag);
        if (value.Length == 0 || string.IsNullOrWhiteSpace(mediaKey)) return;
        lock (Gate)
        {
            EnsureLoaded();
            if (!CanEdit(mediaKey)) return;
            var key = Normalize(mediaKey);
            if (!_doc!.Items.TryGetValue(key, out var list)) return;
            // RemoveAll changes the list stored in the dictionary, not a copy.
            list.RemoveAll(existing => string.Equals(existing, value, StringComparison.OrdinalIgnoreCase));
            if (list.Count == 0) _doc.Items.Remove(key);
            PruneMeta();
            Save();
        }
    }

    /// <summary>
    /// Matches by substring, so "sun" matches a stored "Sunset"; an empty or blank tag returns
    /// true, which makes it a pass-all filter.
    /// </summary>
    public static bool HasTag(string mediaKey, string tag)
    {
        var value = NormalizeTag(tag);
        if (value.Length == 0) return true;
        lock (Gate)
        {
            EnsureLoaded();
            return _doc!.Items.TryGetValue(Normalize(mediaKey), out var list)
                && list.Any(existing => existing.Contains(value, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(existing, value, StringComparison.OrdinalIgnoreCase));
        }
    }

    /// <summary>
    /// True only when the item is in the working set with at least one tag; locked-folder items
    /// read as false.
    /// </summary>
    public static bool HasAnyTags(string mediaKey)
    {
        if (string.IsNullOrWhiteSpace(mediaKey)) return false;
        lock (Gate)
        {
            EnsureLoaded();
            return _doc!.Items.TryGetValue(Normalize(mediaKey), out var list) && list.Count > 0;
        }
    }

    /// <summary>
    /// Counts usage across the working set with case-insensitive grouping. Example: items a:[X, Y]
    /// and b:[x] give X:2 and Y:1. Tags used by items but missing from meta are added as orphans
    /// with null times.
    /// </summary>
    public static IReadOnlyList<TagInfo> Inventory()
    {
        lock (Gate)
        {
            EnsureLoaded();
            var counts = _doc!.Items.Values.SelectMany(tags => tags)
                .GroupBy(tag => tag, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(group => group.Key, group => group.Count(), StringComparer.OrdinalIgnoreCase);
            var metaItems = _doc.Meta.Select(pair =>
            {
                counts.TryGetValue(pair.Key, out var count);
                return new TagInfo(pair.Key, count, pair.Value.CreatedUtc, pair.Value.LastUsedUtc);
            });
            var orphans = counts.Keys.Where(name => !_doc.Meta.ContainsKey(name))
                .Select(name => new TagInfo(name, counts[name], null, null));
            return metaItems.Concat(orphans)
                .OrderBy(item => item.Name, StringComparer.OrdinalIgnoreCase).ToList();
        }
    }

    /// <summary>
    /// Renames across all items in the working set; names equal apart from case return early. Lists
    /// are rewritten in place and merged, so [Cat, Kitty] renamed Kitty→Cat becomes [Cat].
    /// </summary>
    public static void RenameTag(string oldName, string newName)
    {
        var oldTag = NormalizeTag(oldName);
        var newTag = NormalizeTag(newName);
        if (oldTag.Length == 0 || newTag.Length == 0
            || string.Equals(oldTag, newTag, StringComparison.OrdinalIgnoreCase)) return;
        lock (Gate)
        {
            EnsureLoaded();
            // Iterates a snapshot of the pairs, so removing an entry inside the loop is allowed.
            foreach (var item in _doc!.Items.ToList())
            {
                var changed = false;
                var tags = item.Value.ToList();
                for (var i = 0; i < tags.Count; i++)
                {
                    if (!string.Equals(tags[i], oldTag, StringComparison.OrdinalIgnoreCase)) continue;
                    tags[i] = newTag;
                    changed = true;
                }
                if (!changed) continue;
                item.Value.Clear();
                item.Value.AddRange(tags.Distinct(StringComparer.OrdinalIgnoreCase)
                    .OrderBy(tag => tag, StringComparer.OrdinalIgnoreCase));
                if (item.Value.Count == 0) _doc.Items.Remove(item.Key);
            }
            // When both names had meta, the merged entry keeps the earlier CreatedUtc and the
            // later LastUsedUtc of the two.
            if (_doc.Meta.TryGetValue(oldTag, out var old))
            {
                _doc.Meta.Remove(oldTag);
                if (_doc.Meta.TryGetValue(newTag, out var existing))
                {
                    existing.CreatedUtc = Earlier(existing.CreatedUtc, old.CreatedUtc);
                    existing.LastUsedUtc = Later(existing.LastUsedUtc, old.LastUsedUtc);
                }
                else
                    _doc.Meta[newTag] = old;
            }
            // Makes sure the new name has meta without marking it used; PruneMeta then drops it if
            // no item carries the tag.
            TouchMeta(newTag, DateTime.UtcNow, used: false);
            PruneMeta();
            Save();
        }
    }

    /// <summary>
    /// Strips the tag from every item in the working set, removes items left empty, and drops its
    /// meta entry.
    /// </summary>
    public static void DeleteTag(string tag)
    {
        var value = NormalizeTag(tag);
        if (value.Length == 0) return;
        lock (Gate)
        {
            EnsureLoaded();
            foreach (var key in _doc!.Items.Keys.ToList())
            {
                var list = _doc.Items[key];
                list.RemoveAll(existing => string.Equals(existing, value, StringComparison.OrdinalIgnoreCase));
                if (list.Count == 0) _doc.Items.Remove(key);
            }
            _doc.Meta.Remove(value);
            Save();
        }
    }

    // Unlock an encrypted folder for this session: its private tags join the working set.
    // Items whose folder is locked are hidden from reads, aggregations and new edits.
    public static void OpenFolder(string folder)
    {
        if (string.IsNullOrWhiteSpace(folder)) return;
        lock (Gate)
        {
            EnsureLoaded();
            var home = Normalize(folder);
            // A folder already open returns here, so a second call can't overwrite in-memory edits
            // with the older sealed contents.
            if (!_open.Add(home)) return;
            var loaded = ReadSealed(home);
            // A sealed file that can't be read leaves the folder closed, so no save writes over it.
            if (loaded == null && File.Exists(SealedPath(home))) _open.Remove(home);
            if (loaded == null) return;
            var doc = _doc!;
            // Sealed entries replace working-set entries with the same key.
            foreach (var pair in loaded.Items) doc.Items[pair.Key] = pair.Value;
            foreach (var pair in loaded.Meta) doc.Meta[pair.Key] = pair.Value;
        }
    }

    /// <summary>
    /// Save runs before the items are removed; in the other order Save would write each open
    /// folder's sealed file with no items in it. Returns without loading anything when the store
    /// was never loaded.
    /// </summary>
    public static void CloseAll()
    {
        lock (Gate)
        {
            if (_doc == null || _open.Count == 0) return;
            Save();
            foreach (var folder in _open.ToList()) RemoveItemsUnder(folder);
            _open.Clear();
        }
    }

    // A newly protected folder stays open for this session; its tags move to its sealed file.
    public static void ProtectFolder(string folder)
    {
        // Needs FolderVault to already count the folder as enabled, so EncryptedHome claims its
        // items; Save then writes them to the sealed file and leaves them out of the shared file.
        if (string.IsNullOrWhiteSpace(folder) || !FolderVault.IsEnabled(folder)) return;
        lock (Gate)
        {
            EnsureLoaded();
            _open.Add(Normalize(folder));
            Save();
        }
    }

    // Turning protection off gives the tags back to the shared file and retires the seal.
    public static void ReleaseFolder(string folder)
    {
        // A folder that isn't open first has its sealed tags merged in; a sealed file that exists
        // but can't be read stops everything, leaving the seal and the tags as they were.
        if (string.IsNullOrWhiteSpace(folder)) return;
        lock (Gate)
        {
            EnsureLoaded();
            var home = Normalize(folder);
            if (!_open.Contains(home))
            {
                var loaded = ReadSealed(home);
                if (loaded == null && File.Exists(SealedPath(home))) return;
                if (loaded != null)
                {
                    var doc = _doc!;
                    foreach (var pair in loaded.Items) doc.Items[pair.Key] = pair.Value;
                    foreach (var pair in loaded.Meta) doc.Meta[pair.Key] = pair.Value;
                }
            }
            // Out of _open, these items are no longer sent to a sealed file; Save puts them in the
            // shared file only if EncryptedHome returns null for them.
            _open.Remove(home);
            // The seal is kept when the first load failed, since Save won't write the shared file
            // either.
            if (!_loadFailed) DeleteSealed(home);
            Save();
        }
    }

    // Items under an encrypted folder that is not open this session cannot be edited,
    // so the shared file is never rewritten over their sealed tags.
    private static bool CanEdit(string mediaKey)
    {
        // Items outside every enabled folder are always editable.
        var home = EncryptedHome(mediaKey);
        return home == null || _open.Contains(home);
    }

    // The encrypted home folder an item belongs to, or null for everything else.
    private static string? EncryptedHome(string path)
    {
        // The first enabled root that contains the item wins.
        var item = Normalize(path);
        foreach (var root in FolderVault.EnabledFolders())
        {
            var home = Normalize(root);
            if (IsUnder(item, home)) return home;
        }
        return null;
    }

    /// <summary>
    /// The separator is appended so that "C:\Media2\a.jpg" is not counted as under "C:\Media". Only
    /// backslash is treated as the separator here.
    /// </summary>
    private static bool IsUnder(string path, string folder)
    {
        return string.Equals(path, folder, StringComparison.OrdinalIgnoreCase)
            || path.StartsWith(folder.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Also prunes meta, so tags used only by the removed items disappear from AllTags and
    /// Inventory.
    /// </summary>
    private static void RemoveItemsUnder(string folder)
    {
        foreach (var item in _doc!.Items.Keys.Where(item => IsUnder(item, folder)).ToList())
            _doc.Items.Remove(item);
        PruneMeta();
    }

    /// <summary>
    /// Settable properties let the JSON serializer fill it; TryLoadDocument and ReadSealed rebuild
    /// both dictionaries with the case-insensitive comparer after deserializing.
    /// </summary>
    private sealed class TagDocument
    {
        public Dictionary<string, List<string>> Items { get; set; } = new(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, TagMeta> Meta { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    }

    private sealed class TagMeta
    {
        public DateTime? CreatedUtc { get; set; }
        public DateTime? LastUsedUtc { get; set; }
    }

    /// <summary>
    /// A new entry gets both times set to utc whatever `used` is; an existing entry only gets a
    /// missing CreatedUtc filled, and LastUsedUtc moves only when `used` is true.
    /// </summary>
    private static void TouchMeta(string tag, DateTime utc, bool used)
    {
        if (!_doc!.Meta.TryGetValue(tag, out var meta))
        {
            meta = new TagMeta { CreatedUtc = utc, LastUsedUtc = utc };
            _doc.Meta[tag] = meta;
            return;
        }
        meta.CreatedUtc ??= utc;
        if (used) meta.LastUsedUtc = utc;
    }

    /// <summary>
    /// Removes meta for tags no item uses, then gives each used tag an entry, without changing
    /// LastUsedUtc on ones that exist.
    /// </summary>
    private static void PruneMeta()
    {
        var used = _doc!.Items.Values.SelectMany(tags => tags).ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var old in _doc.Meta.Keys.ToList())
            if (!used.Contains(old)) _doc.Meta.Remove(old);
        foreach (var tag in used) TouchMeta(tag, DateTime.UtcNow, used: false);
    }

    /// <summary>
    /// Null means unknown, so the other value wins; Later below follows the same rule.
    /// </summary>
    private static DateTime? Earlier(DateTime? a, DateTime? b)
    {
        if (a == null) return b;
        if (b == null) return a;
        return a < b ? a : b;
    }

    private static DateTime? Later(DateTime? a, DateTime? b)
    {
        if (a == null) return b;
        if (b == null) return a;
        return a > b ? a : b;
    }

    /// <summary>
    /// _doc is set to an empty document before the try, so a failed read still leaves a working set
    /// and later calls don't retry the load.
    /// </summary>
    private static void EnsureLoaded()
    {
        if (_doc != null) return;
        _doc = new TagDocument();
        try
        {
            var path = StorePath;
            if (File.Exists(path))
            {
                string raw = File.ReadAllText(path);
                // The structured form with items and meta is tried first; anything else is read as
                // a flat map of path to tags.
                if (TryLoadDocument(raw, out var loadedDoc) && loadedDoc != null)
                {
                    _doc = loadedDoc;
                }
                else
                {
                    // The flat map is cleaned like SetTags input, keys are normalized, and each
                    // tag gets fresh meta with both times set to now.
                    var loaded = JsonSerializer.Deserialize<Dictionary<string, List<string>>>(raw);
                    var now = DateTime.UtcNow;
                    foreach (var pair in loaded ?? new())
                    {
                        var tags = (pair.Value ?? new List<string>()).Select(NormalizeTag).Where(tag => tag.Length > 0)
                            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                        if (tags.Count == 0) continue;
                        _doc.Items[Normalize(pair.Key)] = tags;
                        foreach (var tag in tags) TouchMeta(tag, now, used: true);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            AppLog.Write("Couldn't load media tags: " + ex.Message);
            _loadFailed = true;
        }
        // Runs after success or failure; after a failure its Save call returns at once because
        // _loadFailed is set.
        HideLockedFolders();
    }

    // On load, items under encrypted folders that are not open leave the working set; a folder
    // without a sealed file first gets one written from the tags found in the shared file.
    private static void HideLockedFolders()
    {
        if (_doc == null) return;
        // Collects each distinct enabled folder that has items here but isn't open this session.
        var folders = _doc.Items.Keys.Select(EncryptedHome)
            .Where(home => !string.IsNullOrEmpty(home) && !_open.Contains(home!))
            .Select(home => home!).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        if (folders.Count == 0) return;
        foreach (var home in folders)
        {
            // A sealed file is written from the shared file's tags only when none exists, so an
            // existing seal is never overwritten from here.
            if (!File.Exists(SealedPath(home)))
            {
                var doc = new TagDocument();
                foreach (var pair in _doc.Items.Where(pair => IsUnder(pair.Key, home)).ToList())
                    doc.Items[pair.Key] = pair.Value.ToList();
                CopyUsedMeta(_doc, doc);
                WriteSealed(home, doc);
            }
            RemoveItemsUnder(home);
        }
        // Rewrites the shared file without the items that were just moved out.
        Save();
    }

    private static bool TryLoadDocument(string json, out TagDocument? document)
    {
        document = null;
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            // Seeing an items property marks the structured form; without it, false sends
            // EnsureLoaded to the flat-map reader.
            if (!root.TryGetProperty("items", out _) && !root.TryGetProperty("Items", out _))
                return false;
            document = JsonSerializer.Deserialize<TagDocument>(json, JsonOptions);
            if (document == null) return false;
            // Rebuilt so that lookups stay case-insensitive after deserialization.
            document.Items = new Dictionary<string, List<string>>(document.Items, StringComparer.OrdinalIgnoreCase);
            document.Meta = new Dictionary<string, TagMeta>(document.Meta, StringComparer.OrdinalIgnoreCase);
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Items under an open folder go to that folder's sealed document; items under an enabled
    /// folder that isn't open are left out, so they live only in its sealed file; all others go to
    /// the shared file. Each open folder gets its sealed file rewritten, even with no items.
    /// </summary>
    private static void Save()
    {
        // A tag file that couldn't be read is kept as it is, not written over with what this session has.
        if (_loadFailed) return;
        try
        {
            var shared = new TagDocument();
            var encrypted = new Dictionary<string, TagDocument>(StringComparer.OrdinalIgnoreCase);
            foreach (var folder in _open) encrypted[folder] = new TagDocument();
            foreach (var pair in _doc!.Items)
            {
                // FirstOrDefault gives null when no open folder contains the item.
                var owner = _open.FirstOrDefault(folder => IsUnder(pair.Key, folder));
                if (!string.IsNullOrEmpty(owner) && encrypted.TryGetValue(owner!, out var sealedDoc))
                {
                    // Working-set paths are already normalized in memory.
                    sealedDoc.Items[pair.Key] = pair.Value.ToList();
                }
                else if (EncryptedHome(pair.Key) == null)
                {
                    shared.Items[pair.Key] = pair.Value.ToList();
                }
            }
            // Each document gets meta only for the tags its own items use.
            CopyUsedMeta(_doc, shared);
            foreach (var doc in encrypted.Values) CopyUsedMeta(_doc, doc);
            WriteJson(StorePath, shared);
            // The shared file is written before the sealed files; an exception stops the rest and
            // is logged.
            foreach (var pair in encrypted) WriteSealed(pair.Key, pair.Value);
        }
        catch (Exception ex)
        {
            AppLog.Write("Couldn't save media tags: " + ex.Message);
        }
    }

    /// <summary>
    /// Copies TagMeta references rather than clones; the targets are only serialized.
    /// </summary>
    private static void CopyUsedMeta(TagDocument source, TagDocument target)
    {
        var used = target.Items.Values.SelectMany(tags => tags).ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var pair in source.Meta)
            if (used.Contains(pair.Key)) target.Meta[pair.Key] = pair.Value;
    }

    private static void WriteJson(string path, TagDocument document)
    {
        // The application data subfolder is created on the first write.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var tmp = path + ".tmp";
        // Writing to a temporary file and then moving it over the target means a failed write
        // leaves the old file whole.
        File.WriteAllText(tmp, JsonSerializer.Serialize(document, JsonOptions));
        File.Move(tmp, path, overwrite: true);
    }

    private static string SealedPath(string folder)
    {
        // The file name is the SHA-256 of the normalized folder path as 64 lowercase hex
        // characters, so the path itself never appears in the file name.
        var key = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Normalize(folder)))).ToLowerInvariant();
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "MediaExplorer", "tags", key + ".bmaenc");
    }

    /// <summary>
    /// Returns null both when the file is missing and when reading fails; callers tell these apart
    /// with File.Exists on SealedPath.
    /// </summary>
    private static TagDocument? ReadSealed(string folder)
    {
        try
        {
            var sealedPath = SealedPath(folder);
            if (!File.Exists(sealedPath)) return null;
            // The stored bytes go through FolderVault.OpenForFolder before they are parsed as
            // JSON.
            var plain = FolderVault.OpenForFolder(folder, File.ReadAllBytes(sealedPath));
            var document = JsonSerializer.Deserialize<TagDocument>(Encoding.UTF8.GetString(plain), JsonOptions);
            if (document == null) return null;
            document.Items = new Dictionary<string, List<string>>(document.Items ?? new(), StringComparer.OrdinalIgnoreCase);
            document.Meta = new Dictionary<string, TagMeta>(document.Meta ?? new(), StringComparer.OrdinalIgnoreCase);
            return document;
        }
        catch (Exception ex)
        {
            AppLog.Write("Couldn't read encrypted tags: " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Exceptions are not caught here; in Save they are caught and logged.
    /// </summary>
    private static void WriteSealed(string folder, TagDocument document)
    {
        var plain = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(document, JsonOptions));
        var sealedBytes = FolderVault.SealForFolder(folder, plain);
        var sealedPath = SealedPath(folder);
        Directory.CreateDirectory(Path.GetDirectoryName(sealedPath)!);
        var tmp = sealedPath + ".tmp";
        File.WriteAllBytes(tmp, sealedBytes);
        File.Move(tmp, sealedPath, overwrite: true);
    }

    /// <summary>
    /// Failures are logged and ignored, so ReleaseFolder still goes on to Save.
    /// </summary>
    private static void DeleteSealed(string folder)
    {
        try
        {
            var sealedPath = SealedPath(folder);
            if (File.Exists(sealedPath)) File.Delete(sealedPath);
        }
        catch (Exception ex)
        {
            AppLog.Write("Couldn't remove encrypted tags: " + ex.Message);
        }
    }

    /// <summary>
    /// Resolves relative paths and drops trailing separators, so "C:\Media\" becomes "C:\Media"; a
    /// path GetFullPath rejects falls back to the trimmed input.
    /// </summary>
    private static string Normalize(string path)
    {
        try { return Path.GetFullPath(path).TrimEnd('\\', '/'); }
        catch (Exception) { return path.Trim(); }
    }

    /// <summary>
    /// Trims whitespace first and then quotes: " \"Cat\" " becomes "Cat", and null becomes empty,
    /// which callers treat as no tag.
    /// </summary>
    private static string NormalizeTag(string? tag) => (tag ?? "").Trim().Trim('"');
}
