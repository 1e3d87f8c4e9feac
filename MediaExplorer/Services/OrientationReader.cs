namespace MediaExplorer.Services;

/// <summary>
/// The EXIF orientation of a photo (tag 274, 1..8), read straight from its bytes.
/// </summary>
public static class OrientationReader
{
    /// <summary>The orientation, or 1 (as shot) when the bytes carry none.</summary>
    public static ushort Read(byte[] bytes)
    {
        ExifBlock? exif = ExifBlock.Find(bytes);
        ushort? value = exif?.Short(exif.FirstIfd, 0x0112);
        return value is >= 1 and <= 8 ? value.Value : (ushort)1;
    }
}
