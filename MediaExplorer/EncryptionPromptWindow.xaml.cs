/*
 * Shows a confirmation prompt whose heading, body and accept label are supplied by the caller.
 * Accepting closes it with a true result, and focus starts on Cancel once the window loads.
 */
using System.Windows;

namespace MediaExplorer;

public partial class EncryptionPromptWindow : Window
{
    public EncryptionPromptWindow(string heading, string body, string accept, bool danger)
    {
        InitializeComponent();
        Heading.Text = heading;
        Body.Text = body;
        AcceptButton.Content = accept;
        if (danger) AcceptButton.Tag = "danger";
    }

    private void Window_Loaded(object sender, RoutedEventArgs e) => CancelButton.Focus();

    private void Accept_Click(object sender, RoutedEventArgs e) => DialogResult = true;
}
