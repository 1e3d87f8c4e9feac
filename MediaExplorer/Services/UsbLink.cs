/*
 * Builds a short description of the USB link by combining a speed reported by Windows with the
 * rate last measured by TransferRate. AppleSpeed looks in the registry for device instances under
 * the VID_05AC prefix and reads each one's port number from LocationInformation. It then asks each
 * USB hub, through SetupApi, what sits on that port. The first hub that reports a connected device
 * with vendor 0x05AC supplies the speed text. Registry or interop failures give null, so Describe
 * falls back to the measured rate or a generic sentence.
 */
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace MediaExplorer.Services;

/// <summary>
/// Reports how fast the cable carries data, as Windows enumerates it.
/// </summary>
public static class UsbLink
{
    /// <summary>
    /// A short sentence for the sync window and the device list.
    /// </summary>
    public static string Describe()
    {
        // Null when no matching device was found or the lookup failed.
        var apple = AppleSpeed();
        var measured = TransferRate.Text;
        // Four cases: neither value, only a measured rate, only the link speed (returned alone),
        // or both joined, for example "USB 2.0 high speed (480 Mbps). Recent transfer rate 35.2
        // MB/s."
        if (apple == null && string.IsNullOrWhiteSpace(measured))
        {
            return "USB connection. Windows did not report the cable speed.";
        }

        if (apple == null)
        {
            return $"USB connection. Recent transfer rate {measured}.";
        }

        return string.IsNullOrWhiteSpace(measured) ? apple : $"{apple} Recent transfer rate {measured}.";
    }

    private static string AppleSpeed()
    {
        try
        {
            // OpenSubKey returns null rather than throwing when the key does not exist.
            using var usb = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Enum\USB");
            if (usb == null)
            {
                return null;
            }

            foreach (var family in usb.GetSubKeyNames())
            {
                // Only subkeys whose name starts with this vendor prefix, in any case, are
                // searched.
                if (!family.StartsWith("VID_05AC", System.StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                using var phone = usb.OpenSubKey(family);
                if (phone == null)
                {
                    continue;
                }

                // The first instance whose port gives a speed ends the whole search; later
                // instances and vendors are not looked at.
                foreach (var instance in phone.GetSubKeyNames())
                {
                    using var detail = phone.OpenSubKey(instance);
                    // A missing subkey or value passes null through, and PortNumber turns that
                    // into null.
                    var port = PortNumber(detail?.GetValue("LocationInformation") as string);
                    if (port == null)
                    {
                        continue;
                    }

                    var speed = HubSpeed(port.Value);
                    if (speed != null)
                    {
                        return speed;
                    }
                }
            }
        }
        catch (System.Exception ex)
        {
            // Logged at detail level only, then the method falls through to null.
            AppLog.Detail($"USB speed was not readable: {ex.Message}");
        }

        return null;
    }

    private static int? PortNumber(string location)
    {
        // "Port_#0001.Hub_#0008" names port 1 on hub instance 8.
        if (string.IsNullOrWhiteSpace(location))
        {
            return null;
        }

        const string Marker = "Port_#";
        var index = location.IndexOf(Marker, System.StringComparison.OrdinalIgnoreCase);
        // Requires four characters after the marker, so "Port_#01" is rejected. For
        // "Port_#0001.Hub_#0008", index 0 + 6 + 4 = 10 fits within the length of 20.
        if (index < 0 || index + Marker.Length + 4 > location.Length)
        {
            return null;
        }

        // Parses exactly those four digits, so "0001" gives 1. The hub number after it is ignored.
        return int.TryParse(location.Substring(index + Marker.Length, 4), out var port)
            ? port
            : null;
    }

    /// <summary>
    /// Tries the port on every hub in enumeration order. Because the hub number is not matched,
    /// only the vendor check in ConnectionSpeed separates the right hub from others with a device
    /// on the same port.
    /// </summary>
    private static string HubSpeed(int port)
    {
        foreach (var hub in SetupApi.HubPaths())
        {
            var speed = SetupApi.ConnectionSpeed(hub, port);
            if (speed != null)
            {
                return speed;
            }
        }

        return null;
    }

    /// <summary>
    /// Talks to the usbhub driver through the documented hub ioctls.
    /// </summary>
    private static class SetupApi
    {
        /// <summary>
        /// The interface class GUID passed both when listing devices and when asking each device
        /// for its interface.
        /// </summary>
        private static readonly System.Guid HubInterface = new("f18a0e88-c30c-11d0-8815-00a0c906bed8");

        [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern nint SetupDiGetClassDevs(in System.Guid classGuid, string enumerator, nint hwndParent, uint flags);

        [DllImport("setupapi.dll", SetLastError = true)]
        private static extern bool SetupDiEnumDeviceInfo(nint handle, uint index, ref SpDeviceInfoData info);

        [DllImport("setupapi.dll", SetLastError = true)]
        private static extern bool SetupDiEnumDeviceInterfaces(nint handle, ref SpDeviceInfoData info, in System.Guid classGuid, uint memberIndex, ref SpDeviceInterfaceData data);

        [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool SetupDiGetDeviceInterfaceDetail(nint handle, ref SpDeviceInterfaceData data, nint detail, int detailSize, ref int required, nint info);

        [DllImport("setupapi.dll", SetLastError = true)]
        private static extern bool SetupDiDestroyDeviceInfoList(nint handle);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern nint CreateFile(string fileName, uint access, uint share, nint security, uint creation, uint flags, nint template);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool DeviceIoControl(nint handle, uint code, nint input, int inputSize, nint output, int outputSize, out uint returned, nint overlapped);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(nint handle);

        /// <summary>
        /// Mirrors of the native SetupAPI structures. CbSize must be set to the managed size before
        /// each call, as done where they are created.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct SpDeviceInfoData
        {
            public int CbSize;
            public System.Guid ClassGuid;
            public uint DevInst;
            public nint Reserved;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct SpDeviceInterfaceData
        {
            public int CbSize;
            public System.Guid InterfaceClassGuid;
            public uint Flags;
            public nint Reserved;
        }

        /// <summary>
        /// Pack = 1 keeps the native packed layout: 4 bytes of index, an 18-byte device descriptor,
        /// then 13 bytes of status fields, 35 bytes in all. Only ConnectionIndex is input; the
        /// driver fills the rest.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private struct ConnectionInfo
        {
            public int ConnectionIndex;
            public byte Length;
            public byte DescriptorType;
            public ushort BcdUsb;
            public byte DeviceClass;
            public byte DeviceSubClass;
            public byte DeviceProtocol;
            public byte MaxPacketSize0;
            public ushort IdVendor;
            public ushort IdProduct;
            public ushort BcdDevice;
            public byte Manufacturer;
            public byte Product;
            public byte SerialNumber;
            public byte NumConfigurations;
            public byte CurrentConfigurationValue;
            public byte Speed;
            public byte DeviceIsHub;
            public ushort DeviceAddress;
            public uint NumberOfOpenPipes;
            public uint ConnectionStatus;
        }

        public static List<string> HubPaths()
        {
            var paths = new List<string>();
            // Both zero and -1 are treated as failure, giving an empty list, so HubSpeed then
            // finds nothing.
            var devices = SetupDiGetClassDevs(HubInterface, null, nint.Zero, 0x12);
            if (devices == nint.Zero || devices == new nint(-1))
            {
                return paths;
            }

            try
            {
                var info = new SpDeviceInfoData { CbSize = Marshal.SizeOf<SpDeviceInfoData>() };
                // The loop stops at the first index SetupDiEnumDeviceInfo rejects. Info is reused
                // because its CbSize stays valid.
                for (uint index = 0; SetupDiEnumDeviceInfo(devices, index, ref info); index++)
                {
                    var data = new SpDeviceInterfaceData { CbSize = Marshal.SizeOf<SpDeviceInterfaceData>() };
                    // Member index 0 asks only for the first hub interface of each device.
                    if (!SetupDiEnumDeviceInterfaces(devices, ref info, HubInterface, 0, ref data))
                    {
                        continue;
                    }

                    var required = 0;
                    // This call only reports the buffer size needed; its false result is expected
                    // and ignored.
                    SetupDiGetDeviceInterfaceDetail(devices, ref data, nint.Zero, 0, ref required, nint.Zero);
                    if (required <= 0)
                    {
                        continue;
                    }

                    var buffer = Marshal.AllocHGlobal(required);
                    try
                    {
                        // The size field counts the padded struct (8 bytes on x64, 6 on x86),
                        // but the path always starts right after the DWORD size.
                        var structSize = nint.Size == 8 ? 8 : 6;
                        const int pathOffset = 4;
                        Marshal.WriteInt32(buffer, structSize);
                        if (SetupDiGetDeviceInterfaceDetail(devices, ref data, buffer, required, ref required, nint.Zero))
                        {
                            // The path is read as a null-terminated UTF-16 string starting right
                            // after the size field.
                            var path = Marshal.PtrToStringUni(buffer + pathOffset);
                            if (!string.IsNullOrWhiteSpace(path))
                            {
                                paths.Add(path);
                            }
                        }
                    }
                    finally
                    {
                        // The buffer is freed on each iteration, whether the detail call succeeded
                        // or not.
                        Marshal.FreeHGlobal(buffer);
                    }
                }
            }
            finally
            {
                // The device list is released even if an exception leaves the loop early.
                SetupDiDestroyDeviceInfoList(devices);
            }

            return paths;
        }

        public static string ConnectionSpeed(string hubPath, int port)
        {
            var handle = CreateFile(hubPath, access: 0, share: 3, nint.Zero, creation: 3, flags: 0, nint.Zero);
            // A failed open gives null, and HubSpeed moves on to the next hub.
            if (handle == nint.Zero || handle == new nint(-1))
            {
                return null;
            }

            try
            {
                // The port number parsed from the registry selects which connection the hub
                // reports on.
                var info = new ConnectionInfo { ConnectionIndex = port };
                var size = Marshal.SizeOf<ConnectionInfo>();
                var buffer = Marshal.AllocHGlobal(size);
                try
                {
                    // One buffer serves as both input and output; the driver overwrites the index
                    // with the full result.
                    Marshal.StructureToPtr(info, buffer, false);

                    // IOCTL_USB_GET_NODE_CONNECTION_INFORMATION_EX (0x220448)
                    if (!DeviceIoControl(handle, 0x220448, buffer, size, buffer, size, out _, nint.Zero))
                    {
                        // Any failure of the call, such as a port number the hub lacks, gives null
                        // so the next hub is tried.
                        return null;
                    }

                    var result = Marshal.PtrToStructure<ConnectionInfo>(buffer);
                    // Both checks must pass: a port holding another vendor's device, or a status
                    // other than 1, gives null and the search moves to the next hub.
                    if (result.ConnectionStatus != 1 || result.IdVendor != 0x05AC)
                    {
                        return null;
                    }

                    // Values beyond 4, such as 5, still give a sentence carrying the raw number.
                    return result.Speed switch
                    {
                        // UsbLowSpeed, UsbFullSpeed, UsbHighSpeed, UsbSuperSpeed, UsbSuperSpeedPlus
                        0 => "USB 1.1 low speed (1.5 Mbps).",
                        1 => "USB 1.1 full speed (12 Mbps).",
                        2 => "USB 2.0 high speed (480 Mbps).",
                        3 => "USB 3 SuperSpeed.",
                        4 => "USB 3 SuperSpeed+.",
                        _ => $"USB connection, speed {result.Speed}."
                    };
                }
                finally
                {
                    Marshal.FreeHGlobal(buffer);
                }
            }
            finally
            {
                // Runs after the inner finally has freed the buffer, so the handle is closed on
                // every path, including the early returns.
                CloseHandle(handle);
            }
        }
    }
}
