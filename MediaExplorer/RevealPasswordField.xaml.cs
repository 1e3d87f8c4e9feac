using System.Windows;
using System.Windows.Controls;

namespace MediaExplorer;

/// <summary>
/// A password field with an "eye" button that swaps between masked (<see cref="SecretBox" />) and
/// readable (<see cref="PlainBox" />) modes, so you can check what you typed before saving.
/// Two controls are needed because <see cref="PasswordBox" /> can never show its text directly - each
/// mode is plugged into the same spot in XAML and the other is hidden.
/// </summary>
public partial class RevealPasswordField : UserControl
{
    private bool _revealed;
    /// <summary>Guards against the mirroring loop when one box writes into the other.</summary>
    private bool _syncing;

    public RevealPasswordField()
    {
        InitializeComponent();
    }

    /// <summary>The value from whichever box is currently in use.</summary>
    public string Password
    {
        get => _revealed ? PlainBox.Text : SecretBox.Password;
        set
        {
            _syncing = true;
            try
            {
                SecretBox.Password = value ?? "";
                PlainBox.Text = value ?? "";
            }
            finally { _syncing = false; }
        }
    }

    /// <summary>Empties the field and puts it back into masked mode (e.g. after the saved password is removed).</summary>
    public void Clear()
    {
        Password = "";
        if (_revealed)
            SetRevealed(false);
    }

    /// <summary>Puts the caret in the visible box.</summary>
    public void FocusField()
    {
        if (_revealed) PlainBox.Focus(); else SecretBox.Focus();
    }

    private void Reveal_Click(object sender, RoutedEventArgs e)
    {
        string current = Password;       // carry the value across the swap
        SetRevealed(!_revealed);
        Password = current;
        FocusField();
    }

    private void SetRevealed(bool revealed)
    {
        _revealed = revealed;
        SecretBox.Visibility = revealed ? Visibility.Collapsed : Visibility.Visible;
        PlainBox.Visibility = revealed ? Visibility.Visible : Visibility.Collapsed;
        EyeGlyph.Text = revealed ? "\uED1A" : "\uE7B3";   // eye with a slash, or plain eye
    }

    private void Secret_PasswordChanged(object sender, RoutedEventArgs e)
    {
        if (_syncing || _revealed) return;
        _syncing = true;
        try { PlainBox.Text = SecretBox.Password; }
        finally { _syncing = false; }
    }

    private void Plain_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_syncing || !_revealed) return;
        _syncing = true;
        try { SecretBox.Password = PlainBox.Text; }
        finally { _syncing = false; }
    }
}
