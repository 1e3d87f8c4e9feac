/*
 * Shows the app version, the runtime and OS, the chosen local folder and the log path in an about
 * dialog, and lets the user copy all of it to the clipboard. The update check runs the
 * published-app lookup on a background thread and compares the displayed version with the
 * published one. If the user agrees, it downloads the installer into the temp folder and opens it
 * through the shell. The _checking flag and the disabled button stop a second click from starting
 * an overlapping check while awaits are pending.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using DALRIRIO.Licensing;
namespace MediaExplorer;
public partial class AboutWindow : Window
{
/// <summary>
/// Set while an update check runs; the finally block clears it, so every exit path allows checking
/// again.
/// </summary>
private bool _checking;
public AboutWindow(string localFolder)
{
InitializeComponent();
var version = Assembly.GetExecutingAssembly().GetName().Version;
VersionText.Text = "Version " + (version is null ? "" : $"{version.Major}.{version.Minor}.{version.Build}");
ConfigText.Text = string.Join(Environment.NewLine,
"DALRIRIO License: " + LicenseContacts.SelectedEnvironment + " (" + LicenseContacts.LicenseManagerBaseUrl + ")",
".NET: " + Environment.Version?.ToString(),
"Windows: " + Environment.OSVersion.VersionString,
"Local folder: " + (string.IsNullOrWhiteSpace(localFolder) ? "Not chosen" : localFolder),
"Log: " + Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MediaExplorer", "log.txt"));
ComponentText.Text = string.Join(Environment.NewLine, "WPF on .NET 9", "LibHeifSharp and libheif for HEIC", "MediaDevices for the iPhone camera roll", "System.Drawing for JPEG, PNG, and GIF", "DALRIRIO Licensing");
}
private void Copy_Click(object sender, RoutedEventArgs e)
=> Clipboard.SetText(string.Join(Environment.NewLine, "Media Explorer", VersionText.Text, "", ConfigText.Text, "", ComponentText.Text));
private async void CheckUpdates_Click(object sender, RoutedEventArgs e)
{
if (_checking) return;
_checking = true;
UpdateButton.IsEnabled = false;
try
{
// Strips the prefix the constructor wrote, so "Version 1.4.2" gives "1.4.2"; with no assembly
// version this is an empty string.
var current = VersionText.Text.Replace("Version ", "").Trim();
PublishedApplication? app;
try
{
// Task.Run keeps the lookup off the UI thread, and any exception it throws ends the check with a
// warning.
app = await Task.Run(() => LicenseManagerClient.FindPublishedApplication("MediaExplorer"));
}
catch (Exception ex)
{
MessageBox.Show(this, "Couldn't check for updates. " + ex.Message, "Media Explorer", MessageBoxButton.OK, MessageBoxImage.Warning);
return;
}
if (app == null || string.IsNullOrWhiteSpace(app.Version))
{
MessageBox.Show(this, "Couldn't check for updates. Connect to the internet and try again.", "Media Explorer", MessageBoxButton.OK, MessageBoxImage.Warning);
return;
}
// When the comparison doesn't report the current version as older, nothing is offered or
// downloaded.
if (!LicenseContacts.IsOlderVersion(current, app.Version))
{
MessageBox.Show(this, "Media Explorer is up to date.", "Media Explorer", MessageBoxButton.OK, MessageBoxImage.Information);
return;
}
if (MessageBox.Show(this, "Version " + app.Version + " is available. Download and install it now?",
"Media Explorer", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
var url = LicenseManagerClient.InstallerUrl(app.Installer);
if (url == null)
{
MessageBox.Show(this, "The update is listed, but the download address is missing.", "Media Explorer", MessageBoxButton.OK, MessageBoxImage.Warning);
return;
}
// Only the file name of the installer entry is kept, which places the download in the temp folder;
// File.Create overwrites any file already there with that name.
var destination = Path.Combine(Path.GetTempPath(), Path.GetFileName(app.Installer));
try
{
// The five-minute timeout bounds the request, and the using declarations close both streams before
// the installer is started below.
using var client = new HttpClient { Timeout = TimeSpan.FromMinutes(5) };
await using var source = await client.GetStreamAsync(url);
await using var target = File.Create(destination);
await source.CopyToAsync(target);
}
catch (Exception ex)
{
MessageBox.Show(this, "Couldn't download the update. " + ex.Message, "Media Explorer", MessageBoxButton.OK, MessageBoxImage.Warning);
return;
}
// UseShellExecute has Windows open the downloaded file through its registered handler.
Process.Start(new ProcessStartInfo(destination) { UseShellExecute = true });
MessageBox.Show(this, "The installer is opening. Finish it to update Media Explorer, then open the app again.", "Media Explorer", MessageBoxButton.OK, MessageBoxImage.Information);
}
finally
{
_checking = false;
UpdateButton.IsEnabled = true;
}
}
}
