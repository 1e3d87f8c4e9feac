/*
 * Reads the phone's device name over USB through Apple's MobileDevice and CoreFoundation libraries
 * and caches it for the life of the process. TryRead wraps the work in a lock, a cached result and
 * a ten-second back-off. Read loads the libraries, subscribes to device notifications and runs a
 * CoreFoundation run loop on the calling thread for up to eight seconds. OnDevice is called from
 * that loop; it connects, checks pairing, opens a session, copies the DeviceName value into Found
 * and stops the loop. Found, callback and the logged-once flag are static state shared by Read and
 * the callback.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace MediaExplorer.Services;

/// <summary>
/// Reads the exact iPhone name through Apple's USB control path.
/// </summary>
internal static class AppleDeviceName
{
    public static string TryRead()
    {
        // This fast path runs without the lock. A cached name is returned for the rest of the
        // process, and during back-off null is returned at once.
        if (!string.IsNullOrWhiteSpace(_name))
            return _name;

        if (DateTime.UtcNow < _nextAttemptUtc)
            return null;

        lock (Gate)
        {
            // The checks are repeated inside the lock because another thread may have finished a
            // read while this one was waiting.
            if (!string.IsNullOrWhiteSpace(_name))
                return _name;

            if (DateTime.UtcNow < _nextAttemptUtc)
                return null;

            try
            {
                string name = Read();
                // An empty result and an exception both start a ten-second back-off, so calls made
                // within that window return null without touching the USB stack.
                if (!string.IsNullOrWhiteSpace(name))
                    _name = name.Trim();
                else
                    _nextAttemptUtc = DateTime.UtcNow.AddSeconds(10);
            }
            catch (Exception ex)
            {
                _nextAttemptUtc = DateTime.UtcNow.AddSeconds(10);
                AppLog.Write("iPhone name was not readable over USB: " + ex.Message);
            }

            // After a failed attempt this returns null, because _name is set only on success.
            return _name;
        }
    }

    static string Read()
    {
        string dir = @"C:\Program Files\Common Files\Apple\Mobile Device Support";
        // Without the library installed the lookup is skipped, and the install hint is logged only
        // once per process.
        if (!File.Exists(Path.Combine(dir, "MobileDevice.dll")))
        {
            if (!_loggedMissingLibrary)
            {
                _loggedMissingLibrary = true;
                AppLog.Write("Apple Mobile Device Support is not installed, so this PC cannot remember Allow. Install Apple Devices, then tap Allow once.");
            }
            return null;
        }

        // This lets the Apple libraries load their own dependencies from the same folder. It is
        // reset to the default search order in the outer finally block.
        SetDllDirectory(dir);
        try
        {
            // If either library fails to load from that folder, the read gives up with null.
            if (LoadLibrary(Path.Combine(dir, "CoreFoundation.dll")) == IntPtr.Zero
                || LoadLibrary(Path.Combine(dir, "MobileDevice.dll")) == IntPtr.Zero)
                return null;

            // Found is cleared so that a name from an earlier attempt is not returned. The
            // delegate is kept in a static field so it stays alive while native code can still
            // call it.
            Found = null;
            callback = OnDevice;
            int code = AMDeviceNotificationSubscribe(callback, 0, 0, IntPtr.Zero, out IntPtr subscription);
            if (code != 0)
                return null;

            IntPtr defaultMode = CFStringCreateWithCString(IntPtr.Zero, "kCFRunLoopDefaultMode", Utf8);
            // The loop runs on this thread for at most 8 seconds and returns early when OnDevice
            // calls StopLoop. Device notifications are delivered while it runs.
            try { CFRunLoopRunInMode(defaultMode, 8, 0); }
            finally
            {
                if (defaultMode != IntPtr.Zero)
                    CFRelease(defaultMode);
                // Unsubscribing in finally ends notifications even if the loop throws.
                AMDeviceNotificationUnsubscribe(subscription);
            }

            return Found;
        }
        finally { SetDllDirectory(null); }
    }

    static void OnDevice(ref AMDeviceNotificationCallbackInfo info, IntPtr user)
    {
        // Disconnect messages and any notification that arrives after a name was found are
        // ignored, so the first device that yields a name wins.
        if (info.Device == IntPtr.Zero || info.Message == NotificationDisconnected || Found != null)
            return;

        try
        {
            if (AMDeviceConnect(info.Device) != 0)
            { StopLoop(); return; }

            // A nonzero pairing code is logged, and the device is dropped before any session is
            // attempted.
            int pair = AMDeviceValidatePairing(info.Device);
            if (pair != 0)
            {
                AppLog.Write("Couldn't read Settings > About > Name (pairing " + pair.ToString() + ").");
                AMDeviceDisconnect(info.Device);
                StopLoop();
                return;
            }

            int started = AMDeviceStartSession(info.Device);
            if (started != 0)
            { AppLog.Write("Couldn't read Settings > About > Name (" + started.ToString() + ")."); AMDeviceDisconnect(info.Device); StopLoop(); return; }

            try
            {
                // The key string is released right after the lookup, and the returned value is
                // released inside CopyString.
                IntPtr key = CFStringCreateWithCString(IntPtr.Zero, "DeviceName", Utf8);
                IntPtr value = AMDeviceCopyValue(info.Device, IntPtr.Zero, key);
                if (key != IntPtr.Zero)
                    CFRelease(key);

                string name = CopyString(value);
                if (!string.IsNullOrWhiteSpace(name))
                    Found = name;
            }
            finally
            {
                // The session and connection are closed and the loop is stopped whether or not a
                // name was read. Read therefore returns after the first connected device is
                // handled.
                AMDeviceStopSession(info.Device);
                AMDeviceDisconnect(info.Device);
                StopLoop();
            }
        }
        catch (Exception ex)
        {
            AppLog.Write("USB device name lookup failed: " + ex.Message);
            // Stopping the loop on an exception keeps Read from waiting the full 8 seconds.
            StopLoop();
        }
    }

    /// <summary>
    /// Converts a CoreFoundation string to a trimmed .NET string. The value is released whenever it
    /// is non-null, because the Copy call that produced it hands ownership to the caller.
    /// </summary>
    static string CopyString(IntPtr value)
    {
        if (value == IntPtr.Zero)
            return null;

        try
        {
            byte[] output = new byte[512];
            // A zero result means the conversion failed, for example when the UTF-8 text plus its
            // terminator does not fit in 512 bytes.
            if (CFStringGetCString(value, output, output.Length, Utf8) == 0)
                return null;

            // The text ends at the first zero byte. A buffer with no zero byte is read in full.
            int length = Array.IndexOf(output, (byte)0);
            if (length < 0)
                length = output.Length;

            string text = Encoding.UTF8.GetString(output, 0, length).Trim();
            return text.Length == 0 ? null : text;
        }
        finally { CFRelease(value); }
    }


    static void StopLoop()
    {
        // Stopping the calling thread's run loop ends CFRunLoopRunInMode in Read when the callback
        // runs on that loop.
        IntPtr loop = CFRunLoopGetCurrent();
        if (loop != IntPtr.Zero)
            CFRunLoopStop(loop);
    }

    /// <summary>
    /// Field order and sizes must match the native notification record, which is why the layout is
    /// sequential.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct AMDeviceNotificationCallbackInfo
    {
        public IntPtr Device;
        public uint Message;
        public IntPtr Subscription;
    }

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void DeviceNotificationCallback(
        ref AMDeviceNotificationCallbackInfo info,
        IntPtr user);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern bool SetDllDirectory(string path);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern IntPtr LoadLibrary(string path);

    [DllImport("MobileDevice.dll", CallingConvention = CallingConvention.Cdecl)]
    static extern int AMDeviceNotificationSubscribe(
        DeviceNotificationCallback callback,
        uint unused0,
        uint unused1,
        IntPtr user,
        out IntPtr notification);

    [DllImport("MobileDevice.dll", CallingConvention = CallingConvention.Cdecl)]
    static extern int AMDeviceNotificationUnsubscribe(IntPtr notification);

    [DllImport("MobileDevice.dll", CallingConvention = CallingConvention.Cdecl)]
    static extern int AMDeviceConnect(IntPtr device);

    [DllImport("MobileDevice.dll", CallingConvention = CallingConvention.Cdecl)]
    static extern int AMDeviceDisconnect(IntPtr device);

    [DllImport("MobileDevice.dll", CallingConvention = CallingConvention.Cdecl)]
    static extern int AMDeviceValidatePairing(IntPtr device);

    [DllImport("MobileDevice.dll", CallingConvention = CallingConvention.Cdecl)]
    static extern int AMDevicePair(IntPtr device);

    [DllImport("MobileDevice.dll", CallingConvention = CallingConvention.Cdecl)]
    static extern int AMDeviceStartSession(IntPtr device);

    [DllImport("MobileDevice.dll", CallingConvention = CallingConvention.Cdecl)]
    static extern int AMDeviceStopSession(IntPtr device);

    [DllImport("MobileDevice.dll", CallingConvention = CallingConvention.Cdecl)]
    static extern IntPtr AMDeviceCopyValue(IntPtr device, IntPtr domain, IntPtr key);

    [DllImport("CoreFoundation.dll", CallingConvention = CallingConvention.Cdecl)]
    static extern IntPtr CFStringCreateWithCString(IntPtr allocator, string text, uint encoding);

    [DllImport("CoreFoundation.dll", CallingConvention = CallingConvention.Cdecl)]
    static extern byte CFStringGetCString(IntPtr value, byte[] buffer, nint length, uint encoding);

    [DllImport("CoreFoundation.dll", CallingConvention = CallingConvention.Cdecl)]
    static extern void CFRelease(IntPtr value);

    [DllImport("CoreFoundation.dll", CallingConvention = CallingConvention.Cdecl)]
    static extern int CFRunLoopRunInMode(IntPtr mode, double seconds, int returnAfterSourceHandled);

    [DllImport("CoreFoundation.dll", CallingConvention = CallingConvention.Cdecl)]
    static extern IntPtr CFRunLoopGetCurrent();

    [DllImport("CoreFoundation.dll", CallingConvention = CallingConvention.Cdecl)]
    static extern void CFRunLoopStop(IntPtr loop);

    /// <summary>
    /// Utf8 is passed to every CFString conversion. NotificationDisconnected is the message value
    /// that OnDevice skips.
    /// </summary>
    private const uint Utf8 = 0x08000100;
    private const uint NotificationDisconnected = 2;
    /// <summary>
    /// Gate serialises reads, _name caches the result for the process, and _nextAttemptUtc holds
    /// the back-off deadline.
    /// </summary>
    private static readonly object Gate = new();
    private static string _name;
    private static DateTime _nextAttemptUtc = DateTime.MinValue;
    private static DeviceNotificationCallback callback;
    private static string Found;
    private static bool _loggedMissingLibrary;
}
