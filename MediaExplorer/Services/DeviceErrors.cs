namespace MediaExplorer.Services;

/// <summary>
/// Turns the errors given back when a connection to the phone fails into something
/// that says what to do about it.
///
/// Access denied is recognised by the HRESULT 0x80070005 or by its wording in the
/// message text, checked along the whole inner-exception chain.
/// </summary>
internal static class DeviceErrors
{
    /// <summary>
    /// What to tell the user when Windows already has the phone open elsewhere.
    /// </summary>
    public const string AccessDeniedHelp =
        "The iPhone is plugged in, but Windows already has it open. Opening it again makes the phone disconnect.\n\n"
        + "Close every other Media Explorer window and any File Explorer window showing the iPhone. Set When plugged in to Open in Media Explorer, unplug the phone, plug it back in, and tap Refresh once.";

    /// <summary>
    /// Whether the failure, or any exception inside it, is an access-denied refusal.
    /// </summary>
    public static bool IsAccessDenied(Exception exception)
    {
        for (Exception? e = exception; e != null; e = e.InnerException)
        {
            if (e.HResult == unchecked((int)0x80070005))
            {
                return true;
            }

            if (e.Message.Contains("80070005", StringComparison.OrdinalIgnoreCase)
                || e.Message.Contains("ACCESS_DENIED", StringComparison.OrdinalIgnoreCase)
                || e.Message.Contains("Access is denied", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// The message for a failure to reach the device.
    /// </summary>
    public static string Describe(Exception exception)
    {
        if (IsAccessDenied(exception))
        {
            return AccessDeniedHelp;
        }

        return "Couldn't reach the iPhone. Unlock it, keep the screen on, and tap Trust if it asks. Windows needs Apple's phone support, which is installed with the Apple Devices app, iTunes, or iCloud for Windows."
            + Environment.NewLine + Environment.NewLine + exception.Message;
    }
}
