/*
 * Declares every dialog and window that view models reach through the shell, so view models never
 * build UI themselves. Many methods take callbacks that the shell invokes later, such as loading
 * more property rows, locating and previewing map items, listing the catalog or running work after
 * the vault unlocks. Because of this, device access and cancellation stay with the caller, and the
 * shell only decides when each callback runs. The results come back as choice or confirmation
 * values that the caller acts on.
 */
using MediaExplorer.Models;

namespace MediaExplorer.ViewModels;

// UI interaction abstraction. The shell implements it, so view models stay dialog-free.
public interface IUserPrompts
{
    // Confirms deleting items from the device.
    DeleteConfirmation ConfirmDelete(string deviceName, int count, bool localLibrary = false, bool syncEnabled = false);
    // Confirms recovering the named items.
    bool ConfirmRecover(IReadOnlyList<string> names);
    /// <summary>
    /// It returns nothing, so callers cannot learn how the user responded and simply continue
    /// afterwards.
    /// </summary>
    void ShowError(string message);

    // Shows the properties of a photo; loadMore supplies further rows asynchronously.
    void ShowProperties(PhotoItem photo, IReadOnlyList<PhotoProperty> properties, Func<Task<IReadOnlyList<PhotoProperty>>>? loadMore = null);

    // Opens the viewer at startIndex.
    void ShowViewer(IReadOnlyList<PhotoItem> photos, int startIndex);
    // Shows items on a map: locate fills in an item's position, thumbnail its preview, open opens it.
    void ShowMap(
        IReadOnlyList<PhotoItem> items,
        Func<PhotoItem, CancellationToken, Task> locate,
        Func<PhotoItem, CancellationToken, Task> thumbnail,
        Action<PhotoItem> open);

    // Asks how to download the selection; listCatalog lists the catalog with optional progress.
    DownloadChoice AskDownload(
        DownloadEstimate estimate,
        IReadOnlyList<PhotoItem> selected,
        Func<IProgress<string>?, CancellationToken, Task<IReadOnlyList<PhotoItem>>> listCatalog);
    // Opens the progress window for a download.
    DownloadProgressWindow BeginDownload(int total, ulong plannedBytes);

    // Asks how to convert the selection, optionally into a local folder.
    ConvertChoice AskConvert(IReadOnlyList<PhotoItem> selected, string? localFolder);
    /// <summary>
    /// Conversion uses the same progress window type as downloads and takes the same item total and
    /// planned byte count as BeginDownload.
    /// </summary>
    DownloadProgressWindow BeginConvert(int total, ulong plannedBytes);

    // Shows the connected device's properties.
    void ShowDevice(DeviceFacts facts);

    // Asks for the vault password; afterUnlocked runs once the vault is unlocked.
    bool AskUnlockVault(string folder, Func<CancellationToken, Task> afterUnlocked);
    // Tries to unlock the vault without prompting, then runs afterUnlocked.
    bool TrySessionUnlockVault(string folder, Func<CancellationToken, Task> afterUnlocked);
}
