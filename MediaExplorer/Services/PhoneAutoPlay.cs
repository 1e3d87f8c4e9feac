using Microsoft.Win32;
using MediaExplorer.Models;

namespace MediaExplorer.Services;

/// <summary>
/// Sets what Windows' AutoPlay does when a phone or camera is plugged in, to match the plug-in
/// choice. The user's choice for that event lives under HKCU; nothing happens off Windows.
/// </summary>
internal static class PhoneAutoPlay
{
    private const string AutoPlay = @"Software\Microsoft\Windows\CurrentVersion\Explorer\AutoplayHandlers";
    private const string Choice = AutoPlay + @"\UserChosenExecuteHandlers\CameraAlternate";
    private const string Event = "ShowPicturesOnArrival";

    public static void Apply(DevicePlugInAction action)
    {
        if (!OperatingSystem.IsWindows()) return;

        // Opening here means Windows must leave the phone alone, or it holds the device first.
        string? handler = action switch
        {
            DevicePlugInAction.OpenInMediaExplorer or DevicePlugInAction.TakeNoAction => "MSTakeNoAction",
            DevicePlugInAction.OpenInFileExplorer => "MSOpenFolder",
            DevicePlugInAction.AskWindows => "MSPromptEachTime",
            DevicePlugInAction.ImportWithPhotos => ImportHandler(),
            _ => null,
        };
        if (handler is null)
        {
            AppLog.Write($"AutoPlay was left as it was for {action}: no handler on this PC does it.");
            return;
        }
        using RegistryKey key = Registry.CurrentUser.CreateSubKey(Choice);
        key.SetValue(Event, handler, RegistryValueKind.String);
        AppLog.Write($"AutoPlay for phones set to {handler}.");
    }

    // The installed handler for the event whose action is an import, such as the Photos app's.
    private static string? ImportHandler()
    {
        if (!OperatingSystem.IsWindows()) return null;
        using RegistryKey? handlers = Registry.LocalMachine.OpenSubKey(AutoPlay + @"\EventHandlers\" + Event);
        foreach (string name in handlers?.GetValueNames() ?? [])
        {
            using RegistryKey? handler = Registry.LocalMachine.OpenSubKey(AutoPlay + @"\Handlers\" + name);
            string action = handler?.GetValue("Action") as string ?? "";
            if (action.Contains("Import", StringComparison.OrdinalIgnoreCase)) return name;
        }
        return null;
    }
}
