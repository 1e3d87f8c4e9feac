/*
 * Exercises FolderVault's per-folder encryption together with the MediaTagStore and
 * SyncHistoryStore files, all on temporary folders. The static constructor points the XDG config
 * and data variables at one temporary folder for the whole class, so ApplicationData paths resolve
 * there. Each instance writes three files of random bytes (1000 bytes, 1 MiB + 77 bytes and empty)
 * and records their contents. TurnOn creates the vault and encrypts the folder; most tests start
 * with it and compare the files with the recorded bytes. Dispose clears the vault session before
 * deleting the folder, so no unlocked state carries into the next test.
 */
using System.Runtime.Loader;
using System.Security.Cryptography;
using System.Text;
using MediaExplorer.Models;
using MediaExplorer.Services;
using Xunit;

namespace MediaExplorer.Tests;

/// <summary>FolderVault on a temporary folder; the app data (key list, tag files, sync history) goes to a temporary folder too.</summary>
public sealed class FolderVaultTests : IDisposable
{
    private const string Password = "correct horse battery staple";
    /// <summary>
    /// The "N" format gives 32 hex digits without dashes, so each instance gets its own folder.
    /// </summary>
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "vault-test-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Keyed by full path; Snapshot reads the current bytes for the same keys, so before and after
    /// states line up file by file.
    /// </summary>
    private readonly Dictionary<string, byte[]> _originals = new();

    static FolderVaultTests()
    {
        // The static constructor runs once for the class, so every test shares this folder. The
        // tag and sync history files written in it are never deleted and stay there from test to
        // test.
        var appData = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "vault-test-appdata-" + Guid.NewGuid().ToString("N"))).FullName;
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", appData);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", appData);
    }

    public FolderVaultTests()
    {
        Directory.CreateDirectory(Path.Combine(_folder, "album"));
        // One file spans two chunks, one is empty.
        foreach (var (name, size) in new[] { ("a.jpg", 1000), ("album/b.heic", (1 << 20) + 77), ("c.mov", 0) })
        {
            // For the empty file the array has length 0 and NextBytes leaves it empty.
            var bytes = new byte[size];
            Random.Shared.NextBytes(bytes);
            var path = Path.Combine(_folder, name);
            File.WriteAllBytes(path, bytes);
            _originals[path] = bytes;
        }
    }

    public void Dispose()
    {
        FolderVault.ClearSession();
        Directory.Delete(_folder, true);
    }

    private void TurnOn()
    {
        // Create must come before EncryptAll, and both use this folder and the class password.
        FolderVault.Create(_folder, Password);
        FolderVault.EncryptAll(_folder, null);
    }

    private Dictionary<string, byte[]> Snapshot() => _originals.Keys.ToDictionary(path => path, File.ReadAllBytes);

    /// <summary>
    /// The collection expression spreads names after ApplicationData and "MediaExplorer", so
    /// AppFile("tags", x) gives &lt;ApplicationData&gt;/MediaExplorer/tags/x.
    /// </summary>
    private static string AppFile(params string[] names) =>
        Path.Combine([Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MediaExplorer", .. names]);

    // The folder's sealed tag file, named by the hash of its path.
    private string SealedTags => AppFile("tags", Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(_folder))).ToLowerInvariant() + ".bmaenc");

    // Runs the action while another program holds the file open.
    private static void WhileBusy(string file, Action action)
    {
        // FileShare.None keeps every other open of the file failing until the action returns and
        // the handle is disposed.
        using (File.Open(file, FileMode.Open, FileAccess.Read, FileShare.None)) action();
    }

    [Fact]
    public void TurningOnEncryptsEveryFileAndReadsBackOnlyWhileUnlocked()
    {
        TurnOn();

        Assert.True(FolderVault.IsEnabled(_folder));
        Assert.True(FolderVault.Describe(_folder) is { AllEncrypted: true, AnyEncrypted: true });
        foreach (var (path, original) in _originals)
        {
            Assert.NotEqual(original, File.ReadAllBytes(path));
            Assert.Equal(original.Length, FolderVault.PlainLength(path));
            Assert.Equal(original, FolderVault.ReadAllBytes(path));
            // Materialize writes the plaintext to a temporary file; DeleteTemp must remove it
            // again.
            var temp = FolderVault.Materialize(path);
            Assert.Equal(original, File.ReadAllBytes(temp));
            FolderVault.DeleteTemp(temp);
            Assert.False(File.Exists(temp));
        }

        // Once locked, CanRead is false and ReadAllBytes throws InvalidOperationException instead
        // of returning ciphertext.
        FolderVault.Lock();
        var locked = _originals.Keys.First();
        Assert.False(FolderVault.CanRead(locked));
        Assert.Throws<InvalidOperationException>(() => FolderVault.ReadAllBytes(locked));
    }

    [Fact]
    public void WrongPasswordIsRefusedAndChangesNothing()
    {
        TurnOn();
        FolderVault.Lock();
        // Taken while locked, so the refused password calls below must leave every file byte for
        // byte as it was.
        var before = Snapshot();

        Assert.False(FolderVault.TryVerifyPassword(_folder, "not the password at all"));
        Assert.ThrowsAny<Exception>(() => FolderVault.Unlock(_folder, "not the password at all"));
        Assert.ThrowsAny<Exception>(() => FolderVault.Disable(_folder, "not the password at all", null));

        Assert.False(FolderVault.IsUnlocked(_folder));
        Assert.True(FolderVault.IsEnabled(_folder));
        foreach (var (path, bytes) in before)
            Assert.Equal(bytes, File.ReadAllBytes(path));
    }

    [Fact]
    public void ChangedPasswordOpensTheFilesAndTheOldOneNoLonger()
    {
        const string next = "another password of some length";
        TurnOn();
        // The change needs the current password; afterwards only the new one verifies and unlocks.
        FolderVault.ChangeKey(_folder, Password, next, null);
        FolderVault.Lock();

        Assert.False(FolderVault.TryVerifyPassword(_folder, Password));
        FolderVault.Unlock(_folder, next);
        foreach (var (path, original) in _originals)
            Assert.Equal(original, FolderVault.ReadAllBytes(path));
    }

    [Fact]
    public void TurningOffRestoresTheOriginalBytes()
    {
        TurnOn();
        FolderVault.Lock();

        // Disable works from the locked state when given the right password and must write back
        // the exact original bytes.
        FolderVault.Disable(_folder, Password, null);

        Assert.False(FolderVault.IsEnabled(_folder));
        Assert.DoesNotContain(FolderVault.EnabledFolders(), folder => folder.Contains(_folder));
        foreach (var (path, original) in _originals)
            Assert.Equal(original, File.ReadAllBytes(path));
    }

    [Fact]
    public void FileAddedAfterwardsIsEncrypted()
    {
        TurnOn();
        var added = Path.Combine(_folder, "album", "d.jpg");
        var bytes = new byte[5000];
        Random.Shared.NextBytes(bytes);
        File.WriteAllBytes(added, bytes);

        // The file is written in plain after TurnOn; only this call encrypts it, and afterwards it
        // reads back through the vault.
        FolderVault.EncryptIfEnabled(_folder, added);

        Assert.True(FolderVault.IsEncrypted(added));
        Assert.NotEqual(bytes, File.ReadAllBytes(added));
        Assert.Equal(bytes, FolderVault.ReadAllBytes(added));
    }

    [Fact]
    public void TagsOfAnEncryptedFolderSurviveLockAndUnlock()
    {
        TurnOn();
        // MediaTagStore matches items under a folder by a backslash, as on Windows.
        var item = _folder + "\\a.jpg";
        MediaTagStore.AddTag(item, "beach");

        FolderVault.Lock();
        // While the folder is locked its tags read as empty; unlocking brings the same tag back.
        Assert.Empty(MediaTagStore.GetTags(item));

        FolderVault.Unlock(_folder, Password);
        Assert.Equal(["beach"], MediaTagStore.GetTags(item));
    }

    [Fact]
    public void TagFilterFindsTheTaggedItemsAndDropsOneWhoseTagIsRemoved()
    {
        // The local view keeps an item when MediaTagStore.HasTag(path, filter) holds.
        var items = new[] { "a.jpg", "c.mov", "d.jpg" }.Select(name => Path.Combine(_folder, name)).ToArray();
        MediaTagStore.AddTag(items[0], "trip");
        MediaTagStore.AddTag(items[1], "trip");
        // items[..2] is the first two paths, a.jpg and c.mov, both tagged; d.jpg has no tag.
        Assert.Equal(items[..2], items.Where(item => MediaTagStore.HasTag(item, "trip")));

        MediaTagStore.RemoveTag(items[0], "trip");
        Assert.Equal([items[1]], items.Where(item => MediaTagStore.HasTag(item, "trip")));
    }

    [Fact]
    public void RenamedTagStaysOnItsItems()
    {
        var item = Path.Combine(_folder, "a.jpg");
        MediaTagStore.SetTags(item, ["dunes", "sunset"]);

        // The rename is global, not tied to one item, and the item keeps its other tag in the same
        // order.
        MediaTagStore.RenameTag("dunes", "sand");

        Assert.Equal(["sand", "sunset"], MediaTagStore.GetTags(item));
    }

    [Fact]
    public void TagFileBusyAtStartIsNotOverwrittenByTheNextTag()
    {
        MediaTagStore.AddTag(Path.Combine(_folder, "a.jpg"), "harbour");
        // A second copy of the store, as at the app's next start.
        var store = new AssemblyLoadContext("next start").LoadFromAssemblyPath(typeof(MediaTagStore).Assembly.Location)
            .GetType(typeof(MediaTagStore).FullName!)!;

        // The second copy first looks at tags while tags.json cannot be opened. Its next AddTag
        // must not write out a file that lacks the earlier "harbour" tag.
        WhileBusy(AppFile("tags.json"), () => store.GetMethod("HasAnyTags")!.Invoke(null, [_folder]));
        store.GetMethod("AddTag")!.Invoke(null, [Path.Combine(_folder, "c.mov"), "pier"]);

        Assert.Contains("harbour", File.ReadAllText(AppFile("tags.json")));
    }

    [Fact]
    public void SealedTagsBusyAtUnlockSurviveTheNextLock()
    {
        TurnOn();
        var item = _folder + "\\a.jpg";
        MediaTagStore.AddTag(item, "beach");
        FolderVault.Lock();

        // Unlocking while the sealed tag file is busy must not lose the tag, even after a further
        // lock and unlock.
        WhileBusy(SealedTags, () => FolderVault.Unlock(_folder, Password));
        FolderVault.Lock();
        FolderVault.Unlock(_folder, Password);

        Assert.Equal(["beach"], MediaTagStore.GetTags(item));
    }

    [Fact]
    public void SealedTagsBusyWhenTurningOffAreNotDeleted()
    {
        TurnOn();
        MediaTagStore.AddTag(_folder + "\\a.jpg", "beach");
        FolderVault.Lock();

        // Turning the vault off while the sealed file is busy must leave that file in place rather
        // than delete it.
        WhileBusy(SealedTags, () => FolderVault.Disable(_folder, Password, null));

        Assert.True(File.Exists(SealedTags));
    }

    [Fact]
    public void SyncHistoryCutShortIsNotOverwrittenByTheNextRun()
    {
        SyncHistoryStore.Append(new SyncHistoryEntry { DeviceName = "Anna's iPhone" });
        // Dropping the last five characters leaves a truncated file; the next Append must leave it
        // exactly as cut.
        var cut = File.ReadAllText(AppFile("sync-history.json"))[..^5];
        File.WriteAllText(AppFile("sync-history.json"), cut);

        SyncHistoryStore.Append(new SyncHistoryEntry { DeviceName = "Ben's iPhone" });

        Assert.Equal(cut, File.ReadAllText(AppFile("sync-history.json")));
    }
}
