/*
 * Turns photo counts and byte sizes into short display text.
 */
namespace MediaExplorer.Helpers;

internal static class TextFormat
{
    // 1 photo / 5 photos
    public static string PhotoCount(int count) => count == 1 ? "1 photo" : $"{count:N0} photos";

    // 1.4 GB / 512 KB
    public static string FileSize(ulong bytes)
    {
        string[] suffixes = ["bytes", "KB", "MB", "GB"];
        double value = bytes;
        int suffix = 0;
        // Divides by 1024 until the value drops below 1024 or reaches GB, so 1,536,000 bytes shows
        // as 1.5 MB.
        while (value >= 1024 && suffix < suffixes.Length - 1)
        {
            value /= 1024;
            suffix++;
        }

        // Sizes under 1 KB keep the exact byte count.
        return suffix == 0 ? $"{bytes:N0} bytes" : $"{value:0.#} {suffixes[suffix]}";
    }
}
