using System;

namespace MediaExplorer.Services;

/// <summary>
/// Hands back the speed of the last file copied from the phone.
/// </summary>
public static class TransferRate
{
    public static string Text { get; private set; }

    /// <summary>
    /// Records a completed read, which is the real pace over the USB cable.
    /// </summary>
    public static void Note(long bytes, TimeSpan elapsed)
    {
        if (bytes <= 0 || elapsed.TotalSeconds < 0.4)
        {
            return;
        }

        var bytesPerSecond = bytes / elapsed.TotalSeconds;
        Text = bytesPerSecond >= 1024.0 * 1024
            ? $"{bytesPerSecond / 1024 / 1024:0.0} MB/s"
            : $"{bytesPerSecond / 1024:0} KB/s";
    }
}
