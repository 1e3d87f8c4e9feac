using System;
using System.Collections.Generic;
using System.Linq;

namespace MediaExplorer.Models;

/// <summary>
/// The estimate of a download: how many images and videos it would take, and their combined size.
/// </summary>
public sealed class DownloadEstimate
{
    public int ImageCount { get; init; }
    public int VideoCount { get; init; }
    public ulong ImageBytes { get; init; }
    public ulong VideoBytes { get; init; }

    public int TotalCount => ImageCount + VideoCount;
    public ulong TotalBytes => ImageBytes + VideoBytes;

    /// <summary>Whether the sizes are known.</summary>
    public bool SizeKnown => TotalBytes != 0;

    /// <summary>The estimate of the images and videos the download would copy from the given items.</summary>
    public static DownloadEstimate From(IReadOnlyList<PhotoItem> items)
    {
        var images = items.Where(item => item.Kind == MediaKind.Image).ToList();
        var videos = items.Where(item => item.Kind == MediaKind.Video).ToList();
        return new DownloadEstimate
        {
            ImageCount = images.Count,
            VideoCount = videos.Count,
            ImageBytes = images.Aggregate(0UL, (sum, item) => sum + item.SizeBytes),
            VideoBytes = videos.Aggregate(0UL, (sum, item) => sum + item.SizeBytes),
        };
    }
}
