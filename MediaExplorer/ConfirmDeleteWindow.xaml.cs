/*
 * Words a delete confirmation for files on this PC, which the text says go to the Recycle Bin, or
 * for photos on a device, which it calls permanent. The caller reads DialogResult and, for local
 * deletes with sync on, RemoveFromSync.
 */
using System.Windows;
namespace MediaExplorer;
public partial class ConfirmDeleteWindow : Window
{
public bool RemoveFromSync => SyncBox.Visibility == Visibility.Visible && SyncBox.IsChecked == true; //only meaningful for local delete when it's in sync
public ConfirmDeleteWindow(string deviceName, int count, bool localLibrary, bool syncEnabled)
{
InitializeComponent();
if (localLibrary)
{
Title = "Delete from this PC";
WarningIcon.Visibility = Visibility.Visible;
Heading.Text = count == 1 ? "Delete this file" : "Delete these files";
Body.Text = count == 1
? "This file will be moved to the Windows Recycle Bin and can be recovered later if needed."
: "These files will be moved to the Windows Recycle Bin and can be recovered later if needed.";
if (syncEnabled)
{
SyncBox.Visibility = Visibility.Visible; //checked by default 
SyncBox.Content = count == 1 ? "Remove file from synchronization." : "Remove files from synchronization.";
}
}
else
{
// A blank device name falls back to "this device" in the heading.
var name = string.IsNullOrWhiteSpace(deviceName) ? "this device" : deviceName;
// N0 adds group separators, so 1500 shows as "Delete 1,500 photos from …" in an English culture.
Heading.Text = count == 1 ? $"Delete this photo from {name}?" : $"Delete {count:N0} photos from {name}?";
Body.Text = "They will be permanently removed from the iPhone or iPad, including Live Photo clips stored with them. This can't be undone.";
}
}
/// <summary>
/// Initial focus goes to Cancel rather than Delete.
/// </summary>
private void Window_Loaded(object sender, RoutedEventArgs e) => CancelButton.Focus();
private void Delete_Click(object sender, RoutedEventArgs e) => DialogResult = true;
}
