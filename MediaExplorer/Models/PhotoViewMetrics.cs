using System.Windows;

namespace MediaExplorer.Models;

/// <summary>
/// Nominal per-view pixel geometry for the result grid's item and thumbnail sizes.
/// </summary>
public static class PhotoViewMetrics
{
    /// <summary>Per-view item size, in screen design units (width × height).</summary>
    public static Size ItemSize(PhotoViewSize size) => size switch
    {
        PhotoViewSize.Small => new Size(122, 168),
        PhotoViewSize.Medium => new Size(180, 226),
        PhotoViewSize.Thumbnail => new Size(232, 278),
        PhotoViewSize.Large => new Size(344, 400),
        _ => new Size(232, 278)
    };

    /// <summary>
    /// Thumbnail decode size (pixels) per view.
    /// </summary>
    public static int ThumbPixels(PhotoViewSize size) => size switch
    {
        PhotoViewSize.Small => 120,
        PhotoViewSize.Medium => 180,
        PhotoViewSize.Thumbnail => 240,
        PhotoViewSize.Large => 400,
        _ => 240
    };
}
