using System;
using CommunityToolkit.Mvvm.ComponentModel;
using MediaExplorer.Helpers;
using MediaExplorer.Services;

namespace MediaExplorer.Models;

/// <summary>One photo on the phone. <see cref="ObservableObject"/> because the grid shows <see cref="IsSelected"/>.</summary>
public partial class PhotoItem : ObservableObject
{
    private int _generation;     // bumped on every purge and every reload; a request from a discarded page checks this and stands down
    private int _uses;           // views currently pointed at this item; >0 keeps the thumbnail
    private int _inflightWidth;  // width being decoded right now, 0 when idle
    private int _failedWidth;
    private int _loadedPixelWidth;
    private ushort _orientation;
    private System.Windows.Media.Imaging.BitmapSource _baseImage;

    [ObservableProperty]
    private bool _isSelected;

    [ObservableProperty]
    private bool _isLocked;

    [ObservableProperty]
    private bool _hasTags;

    [ObservableProperty]
    private System.Windows.Media.ImageSource _thumbnail;

    public PhotoItem(string devicePath, string fileName, DateTime capturedAt, ulong sizeBytes, MediaKind kind,
                     string groupHeader = null)
    {
        DevicePath = devicePath;
        FileName = fileName;
        CapturedAt = capturedAt;
        SizeBytes = sizeBytes;
        Kind = kind;
        DateLabel = capturedAt.Year < 1980 ? "Unknown date" : capturedAt.ToString("MMM d, yyyy");
        GroupHeader = string.IsNullOrWhiteSpace(groupHeader) ? FormatDay(capturedAt) : groupHeader;
        FullDateLabel = capturedAt.Year < 1980 ? "Unknown date" : capturedAt.ToString("MMMM d, yyyy  h:mm tt");
        SizeLabel = TextFormat.FileSize(sizeBytes);
        ToolTipLabel = $"{fileName}\n{FullDateLabel}\n{SizeLabel}";
    }

    public string DevicePath { get; }
    public string FileName { get; }
    public DateTime CapturedAt { get; }
    public ulong SizeBytes { get; }
    public MediaKind Kind { get; }
    public bool IsVideo => Kind == MediaKind.Video;
    public string DateLabel { get; }
    public string GroupHeader { get; }

    // The capture date and time in full, for the tooltip.
    public string FullDateLabel { get; }

    /// <summary>The repeated folder heading spelled out.</summary>
    public static string FormatDay(DateTime day)
    {
        if (day.Year < 1980)
            return "Unknown date";

        return $"{day:yyyy} > {day:MMMM} > {day.Day} {day:dddd}";
    }

    public string SizeLabel { get; }
    public string ToolTipLabel { get; }
    public ushort KnownOrientation => _orientation;
    public byte[] ThumbnailBytes { get; private set; }
    public double? Latitude { get; private set; }
    public double? Longitude { get; private set; }
    public bool LocationChecked { get; private set; }

    /// <summary>Keep the point, so a second tap does not go back to the phone.</summary>
    public void RememberLocation(double latitude, double longitude)
    {
        Latitude = latitude;
        Longitude = longitude;
        LocationChecked = true;
    }

    /// <summary>No GPS on this photo. Ask once, not on every tap.</summary>
    public void MarkLocationChecked() => LocationChecked = true;

    public void RememberThumbnail(byte[] bytes)
    {
        if (ThumbnailBytes == null) ThumbnailBytes = bytes;
    }

    public void SetCapturedOrientation(ushort orientation)
    {
        if (orientation > 1) _orientation = orientation;
    }

    public bool NeedsThumbnail(int pixelWidth)
    {
        if (Thumbnail != null && _loadedPixelWidth == pixelWidth) return false;
        if (_failedWidth == pixelWidth) return false;          // do not retry every frame
        if (_inflightWidth == pixelWidth) return false;         // already decoding that exact size
        return true;
    }
    public int BeginLoad(int pixelWidth)
    {
        _inflightWidth = pixelWidth;
        return ++_generation;
    }

    public bool IsCurrent(int generation)
    {
        return generation == _generation;
    }


    public bool TrySetThumbnail(int generation, System.Windows.Media.Imaging.BitmapSource image,
                                int pixelWidth, ushort orientation)
    {
        if (generation != _generation) return false;
        _inflightWidth = 0; _failedWidth = 0; _loadedPixelWidth = pixelWidth;
        _baseImage = image;
        _orientation = orientation > 1 ? orientation : (ushort)1;
        Thumbnail = _orientation > 1 ? BitmapFactory.WithOrientation(image, _orientation) : image;
        return true;
    }
    public void ApplyOrientation(ushort orientation)
    {
        if (orientation <= 1 || _baseImage is not { } baseImage) return;   // unrotated is _baseImage itself
        _orientation = orientation;
        Thumbnail = BitmapFactory.WithOrientation(baseImage, orientation);
    }


    public void MarkFailed(int generation, int pixelWidth)
    {
        if (generation != _generation) return;
        _inflightWidth = 0;
        _failedWidth = pixelWidth;
    }

    //  Reference count for what the grid shows. Retain on every claim, Release on every discard,
    //  and the thumbnail survives until the last holder lets go.
    public void Retain() { _uses++; }

    public void ReleaseUse()
    {
        _uses = Math.Max(0, _uses - 1);
        if (_uses == 0) ReleaseThumbnail();
    }

    // Drop the decoded bitmap and forget any load in flight. Bumping generation
    // makes a worker that finished its scan after the purge find itself stale and
    // leave the field empty, so the bitmap cannot return.
    public void ReleaseThumbnail()
    {
        _generation++;
        _inflightWidth = 0; _failedWidth = 0; _loadedPixelWidth = 0;
        _baseImage = null;
        Thumbnail = null;
    }
}
