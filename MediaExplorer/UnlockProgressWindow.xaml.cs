/*
 * A cancellable progress dialog for unlocking a folder. The worker reads Token and calls MarkDone
 * from any thread to close the dialog with a true result. The Cancel button, or closing the window
 * before MarkDone, signals cancellation.
 */
using System.Windows;
using System.ComponentModel;
namespace MediaExplorer;
/// <summary>Shown while a folder is being unlocked; the user may cancel.</summary>
public partial class UnlockProgressWindow : Window
{
    private readonly CancellationTokenSource _cancel = new();
    private bool _done;
    public CancellationToken Token => _cancel.Token;
    public UnlockProgressWindow(string folder) { InitializeComponent(); PathText.Text = folder; }
    public void MarkDone()
    {
        _done = true;
        if (Dispatcher.CheckAccess()) { DialogResult = true; return; }
        Dispatcher.Invoke(() => DialogResult = true);
    }
    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        _cancel.Cancel();
        CancelButton.IsEnabled = false;
        CancelButton.Content = "Canceling…";
    }
    private void Window_Closing(object sender, CancelEventArgs e)
    {
        // MarkDone sets _done before closing, so the close it triggers does not cancel work that
        // already finished.
        if (!_done) _cancel.Cancel();
    }
}
