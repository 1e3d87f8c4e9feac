/*
 * Collects the current password and a confirmed new one, and exposes them only after validation
 * passes and DialogResult is set to true.
 */
using System;
using System.Windows;
namespace MediaExplorer;
public partial class ChangeKeyWindow : Window
{
public string CurrentPassword { get; private set; } = "";
public string NewPassword { get; private set; } = "";
public ChangeKeyWindow() => InitializeComponent();
private void Window_Loaded(object sender, RoutedEventArgs e) => CurrentField.FocusField();
private void Accept_Click(object sender, RoutedEventArgs e)
{
var current = CurrentField.Password;
var newPassword = NewField.Password;
var confirm = ConfirmField.Password;
if (current.Length == 0) { ShowError("Enter the current password."); return; }
// The new password needs 16 or more characters and must match the confirmation exactly, so a
// 15-character entry is rejected even when both boxes agree.
if (newPassword.Length < 16 || !string.Equals(newPassword, confirm, StringComparison.Ordinal))
{ ShowError("Enter the same new password in both boxes. It needs at least 16 characters."); return; }
CurrentPassword = current;
NewPassword = newPassword;
DialogResult = true;
}
private void ShowError(string message)
{
ErrorText.Text = message;
ErrorText.Visibility = Visibility.Visible;
}
}
