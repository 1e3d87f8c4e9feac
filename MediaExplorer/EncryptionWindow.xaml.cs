using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using MediaExplorer.Services;
using MediaExplorer.ViewModels;

namespace MediaExplorer;

/// <summary>
/// Per-folder encryption settings, reached from the folder settings dialog.
/// The switch is a slider with Off on the left and On on the right. Turning it
/// on creates a key for the folder and encrypts every file already in it; turning
/// it off asks for the password, checks it against the key file, and decrypts
/// the folder.
/// </summary>
public partial class EncryptionWindow : Window
{
    private readonly MainViewModel _model;
    // Guards the slider's ValueChanged so the window can restore the position
    // itself without reacting to its own change.
    private bool _sliderReady;
    private bool _busy;
    private bool _enabled;
    private bool _allEncrypted;

    public EncryptionWindow(MainViewModel model)
    {
        _model = model;
        InitializeComponent();
        PathText.Text = model.LocalFolderLabel;
        _enabled = FolderVault.IsEnabled(model.LocalFolderLabel);
        EncSlider.Value = _enabled ? 1 : 0;
        _sliderReady = true;
        Paint();
        Loaded += async (_, _) => await StartAsync();
    }

    /// <summary>Work the window owes the folder on opening: encrypt anything added
    /// to it since it was turned on.</summary>
    private async Task StartAsync()
    {
        await RefreshCountsAsync();
        if (_enabled && !_allEncrypted && Ready())
            await RunJob(progress => Task.Run(() => FolderVault.EncryptAll(Folder, progress)));
    }

    /// <summary>Theme the window to the switch: green while on, grey while off.</summary>
    private void Paint()
    {
        var on = _enabled;
        EncCard.Background = new SolidColorBrush(on
            ? Color.FromRgb(0xF3, 0xFB, 0xF6)
            : Color.FromRgb(0xF7, 0xF9, 0xFC));
        EncCard.BorderBrush = new SolidColorBrush(on
            ? Color.FromRgb(0x86, 0xD4, 0xA4)
            : Color.FromRgb(0xE1, 0xE7, 0xF0));
        OnLabel.Foreground = new SolidColorBrush(on
            ? Color.FromRgb(0x16, 0xA3, 0x4A)
            : Color.FromRgb(0x8A, 0x94, 0xA6));
        OffLabel.Foreground = new SolidColorBrush(on
            ? Color.FromRgb(0x8A, 0x94, 0xA6)
            : Color.FromRgb(0x3E, 0x51, 0x68));
        CardStatus.Text = on ? "✓  Encryption is Active" : "Encryption is off";
        CardStatus.Foreground = new SolidColorBrush(on
            ? Color.FromRgb(0x16, 0xA3, 0x4A)
            : Color.FromRgb(0x8A, 0x94, 0xA6));
        ConfirmPanel.Visibility = on ? Visibility.Collapsed : Visibility.Visible;
        PasswordLabel.Text = "Password";
        PasswordHint.Text = on
            ? "Enter the password to turn encryption off"
            : "At least 16 characters. Confirm is required when turning encryption on.";
        ChangeButton.IsEnabled = on && !_busy;
    }

    private string Folder => _model.LocalFolderLabel;

    private async Task RefreshCountsAsync()
    {
        var folder = Folder;
        if (!Directory.Exists(folder))
        {
            CountText.Text = "That folder is not on this PC.";
            _allEncrypted = false;
            Paint();
            return;
        }
        var status = await Task.Run(() => FolderVault.Describe(folder));
        CountText.Text = status.Summary;
        _allEncrypted = status.AllEncrypted && status.AnyEncrypted;
        Paint();
    }

    private bool Ready()
    {
        if (string.IsNullOrWhiteSpace(Folder) || !Directory.Exists(Folder))
        {
            SetStatus("That folder is not on this PC.");
            return false;
        }
        return true;
    }

    private void SetStatus(string text, bool error = false)
    {
        StatusText.Text = text;
        StatusText.Foreground = new SolidColorBrush(error
            ? Color.FromRgb(0xB4, 0x23, 0x18)
            : Color.FromRgb(0x3E, 0x51, 0x68));
    }

    /// <summary>
    /// Runs a long job off the UI thread and puts the result back on it. The
    /// status line tells the person what is happening; the controls are held off
    /// meanwhile so a double click cannot start two jobs.
    /// </summary>
    private async Task RunJob(Func<IProgress<string>, Task> job)
    {
        if (_busy) return;
        _busy = true;
        SetBusy(true);
        try
        {
            var progress = new Progress<string>(text =>
            {
                SetStatus(text);
                CardStatus.Text = text;
            });
            await job(progress);
            PasswordField.Clear();
            ConfirmField.Clear();
            SetStatus("");
            await RefreshCountsAsync();
        }
        catch (Exception ex)
        {
            SetStatus(ex.Message, true);
            AppLog.Write($"Folder encryption: {ex.Message}");
        }
        finally
        {
            _busy = false;
            _enabled = FolderVault.IsEnabled(Folder);
            _sliderReady = false;
            EncSlider.Value = _enabled ? 1 : 0;
            _sliderReady = true;
            SetBusy(false);
            await RefreshCountsAsync();
            _model.ReloadLocalAfterVault();
        }
    }

    private void SetBusy(bool busy)
    {
        ChangeButton.IsEnabled = !busy && _enabled;
        EncSlider.IsEnabled = !busy;
        OffLabel.IsEnabled = !busy;
        OnLabel.IsEnabled = !busy;
    }

    private void EncSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (!_sliderReady || _busy) return;
        var on = EncSlider.Value >= 0.5;
        if (on == _enabled) return;
        if (on) _ = TurnOnAsync();
        else _ = TurnOffAsync();
    }

    /// <summary>Off / On labels switch the slider directly.</summary>
    private void TurnOff_Click(object sender, RoutedEventArgs e)
    {
        if (EncSlider.Value > 0) EncSlider.Value = 0;
    }

    private void TurnOn_Click(object sender, RoutedEventArgs e)
    {
        if (EncSlider.Value < 1) EncSlider.Value = 1;
    }

    /// <summary>Clicking anywhere on the toggle snaps it to the nearer side.</summary>
    private void EncSlider_EndClick(object sender, MouseButtonEventArgs e)
    {
        if (EncSlider.ActualWidth <= 0 || _busy) return;
        var x = e.GetPosition(EncSlider).X;
        var threshold = Math.Max(36, EncSlider.ActualWidth * 0.42);
        if (x <= threshold)
            EncSlider.Value = 0;
        else if (x >= EncSlider.ActualWidth - threshold)
            EncSlider.Value = 1;
    }

    private async Task TurnOnAsync()
    {
        var folder = Folder;

        if (!FolderVault.IsEnabled(folder))
        {
            // A new key is about to be written into the folder, so both password
            // boxes must agree before anything happens.
            var password = PasswordField.Password;
            if (password.Length < 16 || !string.Equals(password, ConfirmField.Password, StringComparison.Ordinal))
            {
                SetStatus("Enter the same password in both boxes. It needs at least 16 characters.", true);
                ResetSlider(false);
                return;
            }
        }

        if (!Ready())
        {
            ResetSlider(false);
            return;
        }

        if (FolderVault.IsEnabled(folder))
        {
            // Re-enabled with the key already there; only the newly added files are
            // left to encrypt.
            _enabled = true;
            Paint();
            if (!_allEncrypted)
                await RunJob(progress => Task.Run(() => FolderVault.EncryptAll(folder, progress)));
            return;
        }

        var chosen = PasswordField.Password;
        await RunJob(progress => Task.Run(() =>
        {
            progress.Report("Creating the encryption key...");
            FolderVault.Create(folder, chosen);
            progress.Report("Encrypting images and videos...");
            FolderVault.EncryptAll(folder, progress);
        }));
    }

    private async Task TurnOffAsync()
    {
        if (!Ready())
        {
            ResetSlider(true);
            return;
        }
        var folder = Folder;
        if (!FolderVault.IsEnabled(folder))
        {
            _enabled = false;
            Paint();
            return;
        }

        var password = PasswordField.Password;
        if (password.Length == 0)
        {
            SetStatus("Enter the password to turn encryption off.", true);
            ResetSlider(true);
            return;
        }

        // Check the password against the key file before touching anything, so a
        // wrong password cannot start decrypting files.
        var ok = await Task.Run(() => FolderVault.TryVerifyPassword(folder, password));
        if (!ok)
        {
            SetStatus("Wrong password entered.", true);
            ResetSlider(true);
            return;
        }

        SetStatus("");

        var confirmed = new EncryptionPromptWindow(
            "Turn off encryption?",
            "This decrypts every image and video in this folder and turns encryption off.",
            "Turn off", true) { Owner = this }.ShowDialog() == true;
        if (!confirmed)
        {
            ResetSlider(true);
            return;
        }

        await RunJob(progress => Task.Run(() =>
        {
            FolderVault.Disable(folder, password, progress);
        }));
    }

    /// <summary>Puts the switch back where it was after a cancelled change.</summary>
    private void ResetSlider(bool on)
    {
        _enabled = on;
        _sliderReady = false;
        EncSlider.Value = on ? 1 : 0;
        _sliderReady = true;
        Paint();
    }

    private async void ChangeKey_Click(object sender, RoutedEventArgs e)
    {
        if (!Ready()) return;
        var folder = Folder;
        if (!FolderVault.IsEnabled(folder))
        {
            SetStatus("Turn encryption on before changing the key.");
            return;
        }
        var dialog = new ChangeKeyWindow { Owner = this };
        if (dialog.ShowDialog() != true) return;
        var current = dialog.CurrentPassword;
        var next = dialog.NewPassword;
        await RunJob(progress => Task.Run(() =>
        {
            FolderVault.ChangeKey(folder, current, next, progress);
        }));
    }

    /// <summary>Opens the folder on a right click of the path.</summary>
    private void Folder_RightClick(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        FolderReveal.Open(Folder);
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        if (!_busy) Close();
    }

    private void Window_Closing(object sender, CancelEventArgs e)
    {
        if (_busy) e.Cancel = true;
    }
}
