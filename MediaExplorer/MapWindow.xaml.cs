using System.Windows;
using System.Windows.Controls;
using MediaExplorer.Models;
using MediaExplorer.Services;

namespace MediaExplorer;

/// <summary>
/// Places items on the world map: each is located in turn and pinned once it has a position. A
/// hovered pin shows the item's thumbnail; a clicked pin opens the item.
/// </summary>
public partial class MapWindow : Window
{
    private readonly IReadOnlyList<PhotoItem> _items;
    private readonly Func<PhotoItem, CancellationToken, Task> _locate;
    private readonly Func<PhotoItem, CancellationToken, Task> _thumbnail;
    private readonly CancellationTokenSource _cancel = new();
    private CancellationTokenSource? _hover;

    public MapWindow(IReadOnlyList<PhotoItem> items, Func<PhotoItem, CancellationToken, Task> locate,
        Func<PhotoItem, CancellationToken, Task> thumbnail, Action<PhotoItem> open)
    {
        _items = items;
        _locate = locate;
        _thumbnail = thumbnail;
        InitializeComponent();
        Map.PinHovered += Map_PinHovered;
        Map.PinClicked += pin => open(pin.Photo);
    }

    private async void Window_Loaded(object sender, RoutedEventArgs e)
    {
        var pins = new List<MapPin>();
        for (int i = 0; i < _items.Count; i++)
        {
            StatusText.Text = $"Locating {i + 1:N0} of {_items.Count:N0}…";
            var photo = _items[i];
            try { await _locate(photo, _cancel.Token); }
            catch (OperationCanceledException) { return; }
            catch (Exception ex) { AppLog.Write("Couldn't locate " + photo.FileName + ": " + ex.Message); }
            if (photo.Latitude is not double latitude || photo.Longitude is not double longitude) continue;
            pins.Add(new MapPin { Photo = photo, Latitude = latitude, Longitude = longitude });
            Map.SetPins(pins);
            Map.ShowLoadedPins();
        }
        StatusText.Text = $"{pins.Count:N0} of {_items.Count:N0} items have a location.";
    }

    private async void Map_PinHovered(MapPin? pin, Point at)
    {
        _hover?.Cancel();
        Preview.Visibility = pin is null ? Visibility.Collapsed : Visibility.Visible;
        if (pin is null) return;
        Preview.DataContext = pin.Photo;
        Canvas.SetLeft(Preview, at.X + 12);
        Canvas.SetTop(Preview, at.Y + 12);
        _hover = new CancellationTokenSource();
        try { await _thumbnail(pin.Photo, _hover.Token); }
        catch (OperationCanceledException) { }
        catch (Exception ex) { AppLog.Write("Map preview: " + ex.Message); }
    }

    private void Window_Closed(object? sender, EventArgs e)
    {
        _cancel.Cancel();
        _hover?.Cancel();
    }
}
