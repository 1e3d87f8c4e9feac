using System.Windows;
using MediaExplorer.Models;

namespace MediaExplorer;

/// <summary>Lists the items that the next sync would copy.</summary>
public partial class PendingSyncWindow : Window
{
    public PendingSyncWindow(IReadOnlyList<PhotoItem> items)
    {
        InitializeComponent();
        Heading.Text = items.Count == 1 ? "1 item will be copied by the next sync." : $"{items.Count:N0} items will be copied by the next sync.";
        Items.ItemsSource = items;
    }
}
