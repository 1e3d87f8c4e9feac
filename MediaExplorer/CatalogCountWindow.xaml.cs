/*
 * Runs a catalog listing supplied by the caller as a modal dialog, shows its progress text, and
 * hands back either the items or an error message. Listing starts once the content is first
 * rendered. Closing early only requests cancellation, so the dialog closes after the task reacts
 * to the token.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using MediaExplorer.Models;
namespace MediaExplorer;
public partial class CatalogCountWindow : Window
{
private readonly Func<IProgress<string>, CancellationToken, Task<IReadOnlyList<PhotoItem>>> _listCatalog;
private readonly CancellationTokenSource _cancel = new();
private bool _finished;
public CatalogCountWindow(Func<IProgress<string>, CancellationToken, Task<IReadOnlyList<PhotoItem>>> listCatalog)
{
_listCatalog = listCatalog;
InitializeComponent();
}
public IReadOnlyList<PhotoItem>? Items { get; private set; }
public string? Error { get; private set; }
private async void Window_ContentRendered(object sender, EventArgs e)
{
try
{
var progress = new Progress<string>(text => DetailText.Text = text);
Items = await _listCatalog(progress, _cancel.Token);
_finished = true; //set before DialogResult so closing is allowed
// IsVisible guards the assignment, because WPF throws when DialogResult is set on a window that
// isn't shown as a dialog.
if (IsVisible) DialogResult = true;
}
catch (OperationCanceledException)
{
_finished = true;
if (IsVisible) DialogResult = false;
}
catch (Exception ex)
{
Services.AppLog.Write(ex.ToString());
Error = ex.Message;
_finished = true;
if (IsVisible) DialogResult = false;
}
}
private void Cancel_Click(object sender, RoutedEventArgs e) => _cancel.Cancel();
private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
{
if (_finished) return;
_cancel.Cancel(); //let the count stop before closing while it's still running 
// Keeps the window open; the cancellation catch then sets DialogResult, which closes it.
e.Cancel = true;
}
}
