using MediaExplorer.Models;

namespace MediaExplorer.Services;

/// <summary>
/// One answer from the phone's library: its photos, and whether there are more.
/// </summary>
public readonly record struct CameraPage(
    IReadOnlyList<PhotoItem> Photos,
    bool PhoneLocked,
    bool HasMore,
    int CachedCount = 0,
    bool CatalogComplete = false);

/// <summary>
/// One step of the background catalog.
/// </summary>
public readonly record struct PrefetchStep(int PageNumber, int? TotalPages, int CachedItems, bool Finished);
