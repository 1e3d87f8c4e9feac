using System;

namespace MediaExplorer.Services;

/// <summary>
/// Opens the connected iPhone in File Explorer.
/// 
/// Drives Explorer through Shell.Application, opened at "This PC", looks for the
/// Apple device among its items, and asks Explorer to open it.
/// </summary>
internal static class PhoneFolder
{
    /// <summary>
    /// Tries to reveal the iPhone in a File Explorer window.
    /// 
    /// Any failure of the shell automation is logged and reported as false, so the
    /// caller should be ready for this to do nothing.
    /// </summary>
    public static bool TryOpenInExplorer()
    {
        try
        {
            var shellType = Type.GetTypeFromProgID("Shell.Application");
            if (shellType is null)
            {
                return false;
            }

            dynamic shell = Activator.CreateInstance(shellType)!;
            dynamic? computer = shell.NameSpace(17); // 17 = This PC

            foreach (var folder in computer.Items())
            {
                string? name = folder.Name;
                if (!MediaExplorer.Models.ConnectedDevice.LooksLikeApple(name))
                {
                    continue;
                }

                // Navigates an Explorer window to it.
                folder.InvokeVerb("open");
                AppLog.Write($"Opened {name} in File Explorer.");
                return true;
            }
        }
        catch (Exception ex)
        {
            AppLog.Write("Couldn't open the phone in File Explorer: " + ex.Message);
        }

        return false;
    }
}
