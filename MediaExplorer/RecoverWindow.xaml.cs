using System.Collections.Generic;
using System.Windows;

namespace MediaExplorer;

/// <summary>A small confirmation before pulling deleted items back out of the Recycle Bin. Cancel has
/// the focus when it opens, so nothing is recovered without pressing Recover.</summary>
public partial class RecoverWindow : Window
{
    public RecoverWindow(IReadOnlyList<string> names)
    {
        InitializeComponent();
        int total = names.Count;
        Heading.Text = total == 1 ? "Recover this item?" : $"Recover {total:N0} items?";
        Body.Text = total == 1
            ? "This item will be restored from the Windows Recycle Bin."
            : "These items will be restored from the Windows Recycle Bin.";
        Names.ItemsSource = names;
    }

    private void Window_Loaded(object sender, RoutedEventArgs e) => CancelButton.Focus();

    private void Recover_Click(object sender, RoutedEventArgs e) => DialogResult = true;
}
