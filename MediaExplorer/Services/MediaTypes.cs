using System.IO;

namespace MediaExplorer.Services;

/// <summary>
/// Which files the app treats as photos and which as videos, by extension alone. Takes a file name
/// or a bare extension (".HEIC").
/// </summary>
public static class MediaTypes
{
    private static readonly HashSet<string> Images = new(StringComparer.OrdinalIgnoreCase)
    {
        ".heic", ".heif", ".jpg", ".jpeg", ".png", ".gif", ".tif", ".tiff", ".bmp", ".webp", ".dng"
    };

    private static readonly HashSet<string> Videos = new(StringComparer.OrdinalIgnoreCase)
    {
        ".mov", ".mp4", ".m4v", ".3gp", ".avi"
    };

    public static bool IsImage(string? name) => Images.Contains(Path.GetExtension(name ?? ""));

    public static bool IsVideo(string? name) => Videos.Contains(Path.GetExtension(name ?? ""));

    public static bool IsMedia(string? name) => IsImage(name) || IsVideo(name);
}
