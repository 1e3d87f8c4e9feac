using System.Windows;
using MediaExplorer.Models;
using MediaExplorer.Services;
using MediaExplorer.ViewModels;

namespace MediaExplorer;

/// <summary>
/// The shell's side of <see cref="IUserPrompts"/>: each prompt opens its window, modal over the
/// window that is active at the time (the main window, or the map or viewer it opened).
/// </summary>
public sealed class UserPrompts : IUserPrompts
{
    private readonly Window _main;

    public UserPrompts(Window main) => _main = main;

    /// <summary>The view model these prompts serve; set once it is created, read by the viewer and device info.</summary>
    public MainViewModel Model { get; set; } = null!;

    private Window Owner => Application.Current.Windows.OfType<Window>().FirstOrDefault(window => window.IsActive) ?? _main;

    private bool? Show(Window window)
    {
        window.Owner = Owner;
        return window.ShowDialog();
    }

    public DeleteConfirmation ConfirmDelete(string deviceName, int count, bool localLibrary = false, bool syncEnabled = false)
    {
        var window = new ConfirmDeleteWindow(deviceName, count, localLibrary, syncEnabled);
        return new DeleteConfirmation(Show(window) == true, window.RemoveFromSync);
    }

    public bool ConfirmRecover(IReadOnlyList<string> names) => Show(new RecoverWindow(names)) == true;

    public void ShowError(string message) =>
        MessageBox.Show(Owner, message, "Media Explorer", MessageBoxButton.OK, MessageBoxImage.Warning);

    public void ShowProperties(PhotoItem photo, IReadOnlyList<PhotoProperty> properties, Func<Task<IReadOnlyList<PhotoProperty>>>? loadMore = null) =>
        Show(new PropertiesWindow(photo, properties, loadMore));

    public void ShowViewer(IReadOnlyList<PhotoItem> photos, int startIndex) => Show(new ViewerWindow(Model, photos, startIndex));

    public void ShowMap(IReadOnlyList<PhotoItem> items, Func<PhotoItem, CancellationToken, Task> locate,
        Func<PhotoItem, CancellationToken, Task> thumbnail, Action<PhotoItem> open) =>
        Show(new MapWindow(items, locate, thumbnail, open));

    /// <summary>The download window opens the catalog count itself; its choice is null when closed without downloading.</summary>
    public DownloadChoice AskDownload(DownloadEstimate estimate, IReadOnlyList<PhotoItem> selected,
        Func<IProgress<string>?, CancellationToken, Task<IReadOnlyList<PhotoItem>>> listCatalog)
    {
        var window = new DownloadWindow(estimate, selected, listCatalog);
        Show(window);
        return window.Choice!;
    }

    public DownloadProgressWindow BeginDownload(int total, ulong plannedBytes) => Begin(new DownloadProgressWindow(total, plannedBytes));

    public ConvertChoice AskConvert(IReadOnlyList<PhotoItem> selected, string? localFolder)
    {
        var window = new ConvertWindow(selected, localFolder ?? "");
        Show(window);
        return window.Choice!;
    }

    public DownloadProgressWindow BeginConvert(int total, ulong plannedBytes) => Begin(new DownloadProgressWindow(total, plannedBytes, "Convert"));

    /// <summary>The progress window stays open beside the work that reports into it.</summary>
    private DownloadProgressWindow Begin(DownloadProgressWindow window)
    {
        window.Owner = Owner;
        window.Show();
        return window;
    }

    /// <summary>Device info follows the facts that the view model reads later while it is open.</summary>
    public void ShowDevice(DeviceFacts facts)
    {
        var window = new DeviceInfoWindow(facts);
        EventHandler<DeviceFacts> update = (_, next) => window.Dispatcher.BeginInvoke(() => window.Apply(next));
        Model.DeviceFactsUpdated += update;
        Show(window);
        Model.DeviceFactsUpdated -= update;
    }

    public bool AskUnlockVault(string folder, Func<CancellationToken, Task> afterUnlocked) =>
        Show(new UnlockVaultWindow(folder)) == true && RunUnlocked(folder, afterUnlocked);

    public bool TrySessionUnlockVault(string folder, Func<CancellationToken, Task> afterUnlocked) =>
        FolderVault.UnlockWithSessionPassword(folder) && RunUnlocked(folder, afterUnlocked);

    /// <summary>Runs the work that follows an unlock under the progress window, which may cancel it.</summary>
    private bool RunUnlocked(string folder, Func<CancellationToken, Task> afterUnlocked)
    {
        var window = new UnlockProgressWindow(folder);
        window.Loaded += async (_, _) =>
        {
            try { await afterUnlocked(window.Token); }
            catch (OperationCanceledException) { }
            catch (Exception ex) { AppLog.Write("Unlock folder: " + ex); }
            if (window.IsVisible) window.MarkDone();
        };
        Show(window);
        return true;
    }
}
