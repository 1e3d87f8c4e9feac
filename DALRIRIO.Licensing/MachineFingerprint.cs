/*
 * Identifies this computer. On Windows the machine id is a hash of the hardware identifiers that
 * WMI reports (system UUID, board serial, processor id), so it survives reinstalls of the app.
 * Elsewhere it is a hash of the operating system's machine id, or of the host name when there is
 * none. The hardware profile adds the details that request codes carry.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace DALRIRIO.Licensing;

public static class MachineFingerprint
{
    /// <summary>32 upper-case hex characters, the same on every call on the same computer.</summary>
    public static string ComputeMachineId()
    {
        var source = OperatingSystem.IsWindows()
            ? string.Join("|",
                Wmi("Win32_ComputerSystemProduct", "UUID"),
                Wmi("Win32_BaseBoard", "SerialNumber"),
                Wmi("Win32_Processor", "ProcessorId"))
            : ReadFirst("/etc/machine-id", "/var/lib/dbus/machine-id");
        if (string.IsNullOrWhiteSpace(source.Replace("|", "")))
            source = Environment.MachineName;
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("DALRIRIO|" + source)))[..32];
    }

    /// <summary>The first value of a WMI property, or empty when WMI cannot give it.</summary>
    internal static string Wmi(string wmiClass, string property)
    {
        if (!OperatingSystem.IsWindows())
            return string.Empty;
        try
        {
            using var searcher = new System.Management.ManagementObjectSearcher($"SELECT {property} FROM {wmiClass}");
            foreach (var entry in searcher.Get())
            {
                using (entry)
                {
                    if (entry[property]?.ToString()?.Trim() is { Length: > 0 } value)
                        return value;
                }
            }
        }
        catch
        {
            // WMI unavailable: the id falls back to what else is known.
        }
        return string.Empty;
    }

    private static string ReadFirst(params string[] paths)
    {
        foreach (var path in paths)
        {
            try
            {
                if (File.Exists(path))
                    return File.ReadAllText(path).Trim();
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
        return string.Empty;
    }
}

/// <summary>The computer details a request code carries.</summary>
public sealed class MachineHardwareProfile
{
    public string MachineId { get; init; } = string.Empty;
    public string MachineName { get; init; } = string.Empty;
    public string OsDescription { get; init; } = string.Empty;
    public string Processor { get; init; } = string.Empty;
    public int ProcessorCount { get; init; }

    public static MachineHardwareProfile Collect() => new()
    {
        MachineId = MachineFingerprint.ComputeMachineId(),
        MachineName = Environment.MachineName,
        OsDescription = System.Runtime.InteropServices.RuntimeInformation.OSDescription,
        Processor = MachineFingerprint.Wmi("Win32_Processor", "Name"),
        ProcessorCount = Environment.ProcessorCount
    };
}
