using System.IO;
using System.Windows;

using CommunityToolkit.Mvvm.ComponentModel;

using MediaExplorer.Models;
using MediaExplorer.Services;

namespace MediaExplorer.ViewModels;

public partial class MainViewModel : ObservableObject, IDisposable
{
    private enum DateBucket
    {
        Day,
        Month,
        Year,
    }

    // Counts how many photos and videos the device actually holds by reading it,
    // unless the cached facts already carry a count for a complete catalogue.
    // The result goes into the cached facts and is announced to listeners.
    private async Task EnsureDeviceCountedAsync(ConnectedDevice device)
    {
        // A failed pass still has to come to rest rather than die as a fault.
        try
        {
            // A count counts the device as it is NOW - not the shot that happens
            // to be loaded. The loaded catalogue goes first.
            await PublishIndexCountsAsync(false);
            if (_cachedFacts is { PhotoCount: not null } && _catalogComplete) return;
            (int photos, int videos) = await _camera.CountRollAsync(device.Id);

            // The selection may have moved on while this finished, in which case
            // the figures are for a camera that is no longer the one on show.
            if (_cachedFacts is null) return;
            if (!string.Equals(SelectedDevice?.Id, device.Id, StringComparison.OrdinalIgnoreCase)) return;
            DeviceFacts counted = _cachedFacts with
            {
                PhotoCount = photos,
                VideoCount = videos,
            };
            _cachedFacts = counted;
            DeviceFactsUpdated?.Invoke(this, counted);
        }
        catch (Exception ex)
        {
            AppLog.Write($"Couldn't count photos and videos: {ex.Message}");
        }
    }

    // A local path that can be opened for the item, plus the temporary file to
    // delete afterwards (null when the item's own file is used in place).
    private async Task<(string? Path, string? TempFile)> GetLocalFileAsync(PhotoItem item)
    {
        if (IsDiskFile(item))
        {
            if (FolderVault.IsEncrypted(item.DevicePath))
            {
                if (!FolderVault.CanRead(item.DevicePath))
                    throw new InvalidOperationException($"{item.FileName} is locked.");
                string plain = FolderVault.Materialize(item.DevicePath);
                return (plain, plain);
            }
            return (item.DevicePath, null);
        }

        string temp = Path.Combine(Path.GetTempPath(),
            "MediaExplorerCopy-" + Guid.NewGuid().ToString("N") + Path.GetExtension(item.FileName));
        await _camera.CopyFileAsync(item.DevicePath, temp, item.SizeBytes, null, CancellationToken.None);
        return File.Exists(temp) ? (temp, temp) : (null, temp);
    }
}
