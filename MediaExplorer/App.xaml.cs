using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using DALRIRIO.Licensing;
namespace MediaExplorer;
public partial class App : Application
{
private static Mutex? _instance; //keeps the instance available
private bool _ownsInstance; //this copy owns the mutex
private readonly LicenseService _license;
public App()
{
LicenseInstall.RegistryKeyPath = @"Software\DALRIRIO\MediaExplorer"; //separate slot
LicenseInstall.DataDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DALRIRIO.MediaExplorer");
_license = new LicenseService("MediaExplorer");
DispatcherUnhandledException += OnDispatcherUnhandledException;
AppDomain.CurrentDomain.UnhandledException += (_, args) =>
{
var ex = args.ExceptionObject as Exception;
Services.AppLog.Write(ex?.ToString() ?? "Media Explorer stopped.");
MessageBox.Show(ex?.Message ?? "Media Explorer stopped.", "Media Explorer",
MessageBoxButton.OK, MessageBoxImage.Error);
};
}
protected override void OnStartup(StartupEventArgs e)
{
_instance = new Mutex(true, "Local\\MediaExplorer.SingleInstance", out var owns); //only one instance at a time
if (!owns)
{
ActivateExisting();
Shutdown();
return;
}
_ownsInstance = true;
ShutdownMode = ShutdownMode.OnExplicitShutdown; //app stays open while the license is checked
Services.AppLog.Reset(); //starts a fresh log each launch
Services.AppLog.Write("Media Explorer started.");
base.OnStartup(e);
try
{
Services.AppLog.Write("Checking the license.");
var splash = new SplashWindow(); //shown while the license is read
splash.Show();
//reads license without blocking UI thread
var licenseCheck = Task.Run(() => _license.CheckAndSynchronize());
var frame = new System.Windows.Threading.DispatcherFrame();
licenseCheck.ContinueWith(_ => frame.Continue = false,
TaskScheduler.FromCurrentSynchronizationContext());
System.Windows.Threading.Dispatcher.PushFrame(frame);
splash.Close();
licenseCheck.GetAwaiter().GetResult(); //propagate errors
var licenseGranted = _license.Status.AllowsAppUse;
Services.AppLog.Write(licenseGranted ? "License allows the camera roll." : "A license is required.");
var window = new MainWindow(_license);
MainWindow = window;
ShutdownMode = ShutdownMode.OnMainWindowClose;
if (!licenseGranted)
{
window.Opacity = 0.55; //dimmed window in the background
window.Show();
window.ShowLicense(); //modal appears over the main window
return;
}
window.Show();
}
catch (Exception ex)
{
Services.AppLog.Write(ex.ToString());
throw;
}
}
private static void ActivateExisting() //brings the running copy's window to the front
{
foreach (var process in Process.GetProcessesByName("MediaExplorer"))
{
if (process.Id == Environment.ProcessId || process.MainWindowHandle == IntPtr.Zero) continue;
ShowWindow(process.MainWindowHandle, 9); // restore if minimized
SetForegroundWindow(process.MainWindowHandle);
return;
}
}
protected override void OnExit(ExitEventArgs e)
{
Services.LocationIndex.Flush(); //save pending changes
Services.VideoThumbnail.Shutdown();
if (_ownsInstance)
{
Services.AppLog.Write("Media Explorer closed.");
try { _instance?.ReleaseMutex(); }
catch (Exception ex) { Services.AppLog.Write("Couldn't release the app lock: " + ex.Message); }
_instance?.Dispose();
_instance = null;
_ownsInstance = false;
}
base.OnExit(e);
Environment.Exit(0); //safety net that stops any background thread that's still running
}
private static void OnDispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
{
Services.AppLog.Write(e.Exception.ToString());
MessageBox.Show(e.Exception.Message, "Media Explorer", MessageBoxButton.OK, MessageBoxImage.Error);
e.Handled = true;
}
[System.Runtime.InteropServices.DllImport("user32.dll")] private static extern bool SetForegroundWindow(nint hWnd);
[System.Runtime.InteropServices.DllImport("user32.dll")] private static extern bool ShowWindow(nint hWnd, int command);
}
