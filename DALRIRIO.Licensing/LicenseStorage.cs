/*
 * Where licensing keeps its state for the current user. The app names its own registry key and
 * data folder through LicenseInstall before the service starts. The encrypted license lives in
 * HKCU under that key on Windows, and in a file in the data folder elsewhere. The heartbeat file
 * records the last successful seat check-in, and the marker hub removes backup copies of the
 * license that older builds left in the data folder.
 */
using System.IO;
using Microsoft.Win32;

namespace DALRIRIO.Licensing;

/// <summary>Per-application storage locations, set by the app at start.</summary>
public static class LicenseInstall
{
    public static string RegistryKeyPath { get; set; } = @"Software\DALRIRIO\Licensing";

    public static string DataDirectory { get; set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DALRIRIO", "Licensing");
}

/// <summary>The encrypted license blob in HKCU\RegistryKeyPath (a file off Windows).</summary>
public sealed class HkcuLicenseStore
{
    private const string ValueName = "License";

    private static string FilePath => Path.Combine(LicenseInstall.DataDirectory, "license.dat");

    public string? Read()
    {
        if (OperatingSystem.IsWindows())
        {
            using var key = Registry.CurrentUser.OpenSubKey(LicenseInstall.RegistryKeyPath);
            return key?.GetValue(ValueName) as string;
        }
        return File.Exists(FilePath) ? File.ReadAllText(FilePath) : null;
    }

    public void Write(string blob)
    {
        if (OperatingSystem.IsWindows())
        {
            using var key = Registry.CurrentUser.CreateSubKey(LicenseInstall.RegistryKeyPath);
            key.SetValue(ValueName, blob);
            return;
        }
        Directory.CreateDirectory(LicenseInstall.DataDirectory);
        File.WriteAllText(FilePath, blob);
    }

    public void Clear()
    {
        if (OperatingSystem.IsWindows())
        {
            using var key = Registry.CurrentUser.OpenSubKey(LicenseInstall.RegistryKeyPath, writable: true);
            key?.DeleteValue(ValueName, throwOnMissingValue: false);
            return;
        }
        if (File.Exists(FilePath))
            File.Delete(FilePath);
    }

    public bool Exists() => !string.IsNullOrWhiteSpace(Read());
}

/// <summary>Remembers that this computer has checked in a seat with the license manager.</summary>
public static class LicenseHeartbeatStore
{
    private static string FilePath => Path.Combine(LicenseInstall.DataDirectory, "license-heartbeat.bin");

    /// <summary>Writes the machine id, application and time of the check-in.</summary>
    public static void RememberSuccess(string applicationName, string machineId)
    {
        try
        {
            Directory.CreateDirectory(LicenseInstall.DataDirectory);
            File.WriteAllLines(FilePath, [machineId, applicationName, DateTimeOffset.UtcNow.ToString("O")]);
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    public static bool HasCheckedIn(string machineId)
    {
        try
        {
            return File.Exists(FilePath) &&
                   string.Equals(File.ReadLines(FilePath).FirstOrDefault(), machineId, StringComparison.OrdinalIgnoreCase);
        }
        catch (IOException)
        {
            return false;
        }
    }

    public static bool Exists() => File.Exists(FilePath);

    public static void Clear()
    {
        try { if (File.Exists(FilePath)) File.Delete(FilePath); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}
