using System.Diagnostics;
using System.IO;
using MediaDevices;

namespace MediaExplorer.Services;

/// <summary>
/// Reads and copies a file's bytes off the device, in chunks its stream can take.
/// </summary>
internal static class PhoneBytes
{
    private const int Chunk = 256 * 1024;

    /// <summary>Up to <paramref name="count"/> bytes from the start of the file; fewer when the file is shorter.</summary>
    public static byte[] Read(MediaFileInfo file, int count)
    {
        using Stream stream = file.OpenRead();
        using var output = new MemoryStream();
        byte[] buffer = new byte[Math.Min(Chunk, Math.Max(1, count))];
        while (output.Length < count)
        {
            int read = stream.Read(buffer, 0, (int)Math.Min(buffer.Length, count - output.Length));
            if (read <= 0) break;
            output.Write(buffer, 0, read);
        }
        return output.ToArray();
    }

    /// <summary>
    /// The last <paramref name="count"/> bytes of the file. A device stream that can't seek is read
    /// through, keeping only the end.
    /// </summary>
    public static byte[] ReadTail(MediaFileInfo file, int count)
    {
        using Stream stream = file.OpenRead();
        if (stream.CanSeek && stream.Length > count)
            stream.Seek(-count, SeekOrigin.End);

        byte[] ring = new byte[count];
        long total = 0;
        byte[] buffer = new byte[Chunk];
        int read;
        while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
        {
            for (int offset = 0; offset < read;)
            {
                int at = (int)(total % count);
                int run = Math.Min(read - offset, count - at);
                Buffer.BlockCopy(buffer, offset, ring, at, run);
                offset += run;
                total += run;
            }
        }
        if (total <= count) return ring[..(int)total];
        int start = (int)(total % count);
        return [.. ring[start..], .. ring[..start]];
    }

    /// <summary>
    /// Copies the file to <paramref name="destination"/>, reporting the bytes written so far. The copy
    /// goes to a ".part" file first, so a cancelled or broken copy leaves nothing behind under the
    /// real name. Returns the bytes written.
    /// </summary>
    public static long CopyTo(
        MediaFileInfo file, string destination, ulong size,
        CancellationToken cancellationToken, IProgress<long> progress)
    {
        string partial = destination + ".part";
        var timer = Stopwatch.StartNew();
        long copied = 0;
        try
        {
            using (Stream source = file.OpenRead())
            using (var target = new FileStream(partial, FileMode.Create, FileAccess.Write, FileShare.None, Chunk))
            {
                byte[] buffer = new byte[Chunk];
                int read;
                while ((read = source.Read(buffer, 0, buffer.Length)) > 0)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    target.Write(buffer, 0, read);
                    copied += read;
                    progress?.Report(copied);
                }
            }
            cancellationToken.ThrowIfCancellationRequested();
            File.Move(partial, destination, overwrite: true);
        }
        catch
        {
            try { File.Delete(partial); }
            catch (Exception ex) { AppLog.Write($"Couldn't remove {partial}: {ex.Message}"); }
            throw;
        }

        if (size > 0 && (ulong)copied != size)
            AppLog.Write($"{file.Name}: copied {copied:N0} bytes, the listing said {size:N0}.");
        AppLog.Detail($"Copied {file.Name} ({copied:N0} bytes) in {timer.Elapsed.TotalSeconds:0.0} s.");
        return copied;
    }
}
