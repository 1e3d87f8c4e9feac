/*
 * Asks for a vaulted folder's password and hands it to FolderVault.Unlock. Success closes the
 * dialog with a true result, while an empty password or any exception keeps it open with a
 * message.
 */
using System.Windows;
using MediaExplorer.Services;

namespace MediaExplorer;

/// <summary>Asks for the password used to encrypt a vaulted folder, then unlocks it.</summary>
public partial class UnlockVaultWindow : Window
{
    public string Folder { get; }

    public UnlockVaultWindow(string folder)
    {
        Folder = folder;
        InitializeComponent();
    }

    private void Window_Loaded(object sender, RoutedEventArgs e) => PasswordBox.Focus();

    private void Unlock_Click(object sender, RoutedEventArgs e)
    {
        string password = PasswordBox.Password;
        if (password.Length == 0)
        {
            StatusText.Text = "Enter the encryption password.";
            return;
        }

        try
        {
            FolderVault.Unlock(Folder, password);
            DialogResult = true;
        }
        catch (Exception ex)
        {
            // A blank exception message is replaced by a generic wrong-password line, and the raw
            // message is also written to the log.
            StatusText.Text = string.IsNullOrWhiteSpace(ex.Message)
                ? "That password does not unlock this folder." : ex.Message;
            AppLog.Write("Unlock folder encryption: " + ex.Message);
        }
    }
}
