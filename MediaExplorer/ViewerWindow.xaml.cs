/*
 * Each move, delete or window load calls ShowCurrent, which cancels the previous token source,
 * replaces it, stops playback and clears the picture before showing the item at _index. Work for
 * an item, whether a preview load or a playback copy, holds the token source that was current when
 * it began. It checks that source after each await, so a late result for an item already left
 * behind is dropped instead of overwriting the newer one. Videos show their thumbnail and play
 * only when automatic play is on or Play is clicked.
 */
using System.Windows;
using System.Windows.Input;
using MediaExplorer.Helpers;
using MediaExplorer.Models;
using MediaExplorer.ViewModels;

namespace MediaExplorer;

/// <summary>
/// Shows one item of the list it was opened with at a time: a photo through
/// <see cref="MainViewModel.LoadPreviewAsync"/>, a video played from the copy that
/// <see cref="MainViewModel.StagePlaybackAsync"/> stages. The list is its own copy, so a delete
/// here only drops the item from it.
/// </summary>
public partial class ViewerWindow : Window
{
    private readonly MainViewModel _model;
    private readonly List<PhotoItem> _photos;
    private int _index;
    private CancellationTokenSource _load = new();

    public ViewerWindow(MainViewModel model, IReadOnlyList<PhotoItem> photos, int startIndex)
    {
        _model = model;
        _photos = photos.ToList();
        // An empty list gives index 0, and ShowCurrent then closes the window; a start of 9 in
        // five items shows the fifth.
        _index = Math.Clamp(startIndex, 0, Math.Max(0, _photos.Count - 1));
        InitializeComponent();
    }

    private void Window_Loaded(object sender, RoutedEventArgs e) => ShowCurrent();

    private async void ShowCurrent()
    {
        _load.Cancel();
        var load = _load = new CancellationTokenSource();
        StopPlayer();
        Picture.Source = null;
        if (_photos.Count == 0) { Close(); return; }
        var photo = _photos[_index];
        Title = photo.FileName;
        // The counter is one-based: index 0 of 5 reads "1 of 5".
        InfoText.Text = $"{_index + 1:N0} of {_photos.Count:N0}  ·  {photo.FullDateLabel}  ·  {photo.SizeLabel}";
        PlayButton.Visibility = photo.IsVideo ? Visibility.Visible : Visibility.Collapsed;
        if (!_model.TryUnlockLockedPhoto(photo)) { StateText.Text = "This item is locked."; return; }
        if (photo.IsVideo)
        {
            Picture.Source = photo.Thumbnail;
            StateText.Text = "";
            if (_model.PlayVideoAutomatically) await PlayAsync(photo, load);
            return;
        }
        StateText.Text = "Loading…";
        try
        {
            var frame = await _model.LoadPreviewAsync(photo, (int)SystemParameters.PrimaryScreenWidth, load.Token);
            if (load.IsCancellationRequested) return;
            Picture.Source = frame.Image;
            StateText.Text = "";
        }
        catch (Exception ex) when (!load.IsCancellationRequested) { StateText.Text = ex.Message; }
        catch (OperationCanceledException) { }
    }

    private async Task PlayAsync(PhotoItem photo, CancellationTokenSource load)
    {
        PlayButton.IsEnabled = false;
        try
        {
            // Created on the UI thread, so each reported byte count is posted back there before it
            // touches StateText.
            var progress = new Progress<long>(bytes => StateText.Text = "Copying " + TextFormat.FileSize((ulong)bytes) + "…");
            var path = await _model.StagePlaybackAsync(photo, progress, load.Token);
            if (load.IsCancellationRequested) return;
            StateText.Text = "";
            Picture.Visibility = Visibility.Collapsed;
            Player.Visibility = Visibility.Visible;
            Player.Source = new Uri(path);
            // The player ignores the clip's own turn, so a portrait video is stood upright here.
            Player.LayoutTransform = new System.Windows.Media.RotateTransform(90 * await Task.Run(() => Services.VideoOrientation.QuarterTurns(path)));
            Player.Play();
        }
        catch (Exception ex) when (!load.IsCancellationRequested) { StateText.Text = ex.Message; }
        catch (OperationCanceledException) { }
        finally { PlayButton.IsEnabled = true; }
    }

    private void StopPlayer()
    {
        Player.Stop();
        Player.Source = null;
        Player.Visibility = Visibility.Collapsed;
        Picture.Visibility = Visibility.Visible;
    }

    private void Step(int by)
    {
        int next = _index + by;
        // There is no wraparound: a step past either end is ignored.
        if (next < 0 || next >= _photos.Count) return;
        _index = next;
        ShowCurrent();
    }

    private async void Delete()
    {
        if (_photos.Count == 0) return;
        StopPlayer();
        if (!await _model.DeleteOneAsync(_photos[_index])) return;
        _photos.RemoveAt(_index);
        // Deleting the last item moves back one; deleting the only item gives -1, and ShowCurrent
        // closes the window before indexing the empty list.
        _index = Math.Min(_index, _photos.Count - 1);
        ShowCurrent();
    }

    private void Previous_Click(object sender, RoutedEventArgs e) => Step(-1);
    private void Next_Click(object sender, RoutedEventArgs e) => Step(1);
    /// <summary>
    /// Uses the current token source, so stepping to another item cancels the copy for this one.
    /// </summary>
    private async void Play_Click(object sender, RoutedEventArgs e) => await PlayAsync(_photos[_index], _load);
    private void Delete_Click(object sender, RoutedEventArgs e) => Delete();

    private void Window_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Left) Step(-1);
        else if (e.Key == Key.Right) Step(1);
        else if (e.Key == Key.Delete) Delete();
        else if (e.Key == Key.Escape) Close();
    }

    private void Window_Closed(object? sender, EventArgs e)
    {
        _load.Cancel();
        Player.Close();
    }
}
