using System.Diagnostics;
using System.Windows;
using System.Windows.Navigation;
using MediaExplorer.Models;
using MediaExplorer.Services;

namespace MediaExplorer;

/// <summary>Lists a photo's properties at once, then the fuller list that <c>loadMore</c> reads (the same rows first).</summary>
public partial class PropertiesWindow : Window
{
    private readonly Func<Task<IReadOnlyList<PhotoProperty>>>? _loadMore;

    public PropertiesWindow(PhotoItem photo, IReadOnlyList<PhotoProperty> properties, Func<Task<IReadOnlyList<PhotoProperty>>>? loadMore)
    {
        InitializeComponent();
        _loadMore = loadMore;
        Heading.Text = photo.FileName;
        Rows.ItemsSource = properties;
    }

    private async void Window_Loaded(object sender, RoutedEventArgs e)
    {
        if (_loadMore is null) return;
        MoreText.Visibility = Visibility.Visible;
        try
        {
            Rows.ItemsSource = await _loadMore();
        }
        catch (Exception ex) { AppLog.Write("Couldn't read more properties: " + ex.Message); }
        MoreText.Visibility = Visibility.Collapsed;
    }

    private void Link_RequestNavigate(object sender, RequestNavigateEventArgs e) =>
        Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
}
