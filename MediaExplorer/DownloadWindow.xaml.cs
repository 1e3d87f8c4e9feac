/*
 * Lets the user choose a target folder and transfer options, and hands them back in Choice when
 * the dialog closes with a true result. The item list starts as the caller's selection. Ticking
 * the all-images or all-videos box replaces that kind's items with items from a catalogue, which
 * is fetched once through the supplied callback and then cached. ApplyResolved rebuilds the list
 * and the summary text after every scope change. Download_Click snapshots that list into the
 * returned choice.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using MediaExplorer.Helpers;
using MediaExplorer.Models;
using Microsoft.Win32;

namespace MediaExplorer;

public partial class DownloadWindow : Window
{
    private readonly IReadOnlyList<PhotoItem> _selected;
    /// <summary>
    /// This callback is never called here; it is passed to CatalogCountWindow, which runs the
    /// catalogue listing.
    /// </summary>
    private readonly Func<IProgress<string>, System.Threading.CancellationToken, Task<IReadOnlyList<PhotoItem>>> _listCatalog;

    /// <summary>
    /// Stays null until the first successful fetch and is never cleared after that, so later ticks
    /// reuse it.
    /// </summary>
    private IReadOnlyList<PhotoItem>? _catalog;
    /// <summary>
    /// Holds the items the Download button would send; ApplyResolved replaces this list on each
    /// scope change.
    /// </summary>
    private List<PhotoItem> _resolved;
    private string _folder = "";
    /// <summary>
    /// Set while the code itself unticks a box, so that Unchecked event returns early instead of
    /// re-entering the fetch logic.
    /// </summary>
    private bool _suppress;

    public DownloadWindow(
        DownloadEstimate estimate,
        IReadOnlyList<PhotoItem> selected,
        Func<IProgress<string>, System.Threading.CancellationToken, Task<IReadOnlyList<PhotoItem>>> listCatalog)
    {
        _selected = selected;
        _listCatalog = listCatalog;
        _resolved = selected.ToList();

        InitializeComponent();
        // Both broad flags are false because no scope box is ticked yet, so the ready text
        // describes only the selection.
        ApplyEstimate(estimate, false, false);
        SetFolder(SuggestedFolder());
        // Attached only after the fields and initial text are set, so these handlers never run
        // during construction.
        AllImagesBox.Checked += Scope_Changed;
        AllImagesBox.Unchecked += Scope_Changed;
        AllVideosBox.Checked += Scope_Changed;
        AllVideosBox.Unchecked += Scope_Changed;
    }

    public DownloadChoice? Choice { get; private set; }

    private void ChooseFolder_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog
        {
            Title = "Choose a folder for the download",
            Multiselect = false,
            InitialDirectory = _folder
        };
        // A cancelled dialog or a blank folder name leaves the current folder unchanged.
        if (dialog.ShowDialog(this) != true || string.IsNullOrWhiteSpace(dialog.FolderName)) return;
        SetFolder(dialog.FolderName);
    }

    private void AutoSuggest_Click(object sender, RoutedEventArgs e) => SetFolder(SuggestedFolder());

    private void Close_Click(object sender, RoutedEventArgs e) => DialogResult = false;

    private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ButtonState == MouseButtonState.Pressed) DragMove();
    }

    private void Download_Click(object sender, RoutedEventArgs e)
    {
        // A blank folder produces no choice, and the dialog stays open.
        if (string.IsNullOrWhiteSpace(_folder)) return;
        // Items is a fresh copy, so later changes to _resolved do not reach the returned choice.
        Choice = new DownloadChoice
        {
            Folder = _folder,
            DeleteAfter = DeleteAfterBox.IsChecked == true,
            IncludeDate = IncludeDateBox.IsChecked == true,
            OrganizeAlbums = AlbumsBox.IsChecked == true,
            ConvertHeicToJpeg = HeicBox.IsChecked == true,
            Items = _resolved.ToList()
        };
        DialogResult = true;
    }

    private void SetFolder(string folder)
    {
        _folder = folder;
        FolderText.Text = folder;
        FolderText.Foreground = new SolidColorBrush(Color.FromRgb(22, 50, 79));
        // Checks only the item count, because a folder has just been set; ApplyResolved checks
        // both.
        DownloadButton.IsEnabled = _resolved.Count > 0;
    }

    private static string SuggestedFolder()
    {
        var downloads = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
        // Falls back to Documents when the profile has no Downloads folder; the app subfolder is
        // appended either way but is not created here.
        if (!Directory.Exists(downloads)) downloads = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        return Path.Combine(downloads, "Media Explorer");
    }

    private static void ShowChip(UIElement chip, System.Windows.Controls.TextBlock label, ulong bytes)
    {
        // A zero byte count hides the chip rather than showing a zero size.
        if (bytes == 0)
        {
            chip.Visibility = Visibility.Collapsed;
            return;
        }
        label.Text = TextFormat.FileSize(bytes);
        chip.Visibility = Visibility.Visible;
    }

    // Ticking a type's box resolves it into real rows. The first resolve walks
    // the whole catalogue in a progress window, and its result is reused for
    // every later tick. Unticking just re-reads what the window already holds.
    private void Scope_Changed(object sender, RoutedEventArgs e)
    {
        if (_suppress) return;
        var images = AllImagesBox.IsChecked == true;
        var videos = AllVideosBox.IsChecked == true;
        // Fetches only when a box is ticked and nothing is cached; unticks and later ticks go
        // straight to ApplyResolved.
        if ((images || videos) && _catalog is null)
        {
            var counting = new CatalogCountWindow(_listCatalog) { Owner = this };
            if (counting.ShowDialog() != true || counting.Items is null)
            {
                // If the count window was cancelled or returned no items, the triggering box is
                // unticked again; for example, closing it after ticking All images returns the
                // list to the selection.
                _suppress = true;
                if (sender is System.Windows.Controls.CheckBox box) box.IsChecked = false;
                _suppress = false;
                ApplyResolved();
                // Runs after ApplyResolved so this message overwrites the ready text it just
                // wrote.
                if (!string.IsNullOrWhiteSpace(counting.Error))
                    ReadyText.Text = "The camera roll could not be counted. The selected items are still ready.";
                return;
            }
            _catalog = counting.Items;
        }
        ApplyResolved();
    }

    private void ApplyResolved()
    {
        var images = AllImagesBox.IsChecked == true;
        var videos = AllVideosBox.IsChecked == true;
        // Each kind comes either from the catalogue, when its box is ticked, or from the
        // selection. For example, 3 selected images and 2 selected videos, with All images ticked
        // over a 100-image catalogue, gives 102 items.
        var photoSide = images ? (_catalog ?? Array.Empty<PhotoItem>()).Where(item => item.Kind == MediaKind.Image)
                               : _selected.Where(item => item.Kind == MediaKind.Image);
        var videoSide = videos ? (_catalog ?? Array.Empty<PhotoItem>()).Where(item => item.Kind == MediaKind.Video)
                               : _selected.Where(item => item.Kind == MediaKind.Video);
        _resolved = photoSide.Concat(videoSide).ToList();
        ApplyEstimate(DownloadEstimate.From(_resolved), images, videos);
        DownloadButton.IsEnabled = _resolved.Count > 0 && !string.IsNullOrWhiteSpace(_folder);
    }

    private void ApplyEstimate(DownloadEstimate estimate, bool broadImages, bool broadVideos)
    {
        ReadyText.Text = DescribeReady(estimate, broadImages, broadVideos);
        // A count of one gets singular wording; zero and larger counts use the plural, grouped per
        // the current culture.
        ImageCount.Text = estimate.ImageCount == 1 ? "1 image" : $"{estimate.ImageCount:N0} images";
        VideoCount.Text = estimate.VideoCount == 1 ? "1 video" : $"{estimate.VideoCount:N0} videos";
        ShowChip(ImageSizeChip, ImageSize, estimate.ImageBytes);
        ShowChip(VideoSizeChip, VideoSize, estimate.VideoBytes);
        TotalSize.Text = estimate.SizeKnown ? "~" + TextFormat.FileSize(estimate.TotalBytes) : "Not reported";
        // A card is highlighted only when its kind is the only one present, so mixed or empty
        // lists leave both cards plain.
        Highlight(PhotoStat, estimate.ImageCount > 0 && estimate.VideoCount == 0);
        Highlight(VideoStat, estimate.VideoCount > 0 && estimate.ImageCount == 0);
    }

    private static string DescribeReady(DownloadEstimate estimate, bool broadImages, bool broadVideos)
    {
        if (!broadImages && !broadVideos)
            return estimate.TotalCount == 1
                ? "1 item is selected and ready to transfer to your PC."
                : $"{estimate.TotalCount:N0} items are selected and ready to transfer to your PC.";
        if (broadImages && estimate.VideoCount == 0) return "All images are ready to transfer to your PC.";
        if (broadVideos && estimate.ImageCount == 0) return "All videos are ready to transfer to your PC.";
        // Both halves are spelled out; for example, All images ticked with 2 selected videos reads
        // "All images and 2 selected videos are ready…".
        var images = broadImages ? "All images"
            : estimate.ImageCount == 1 ? "1 selected image" : $"{estimate.ImageCount:N0} selected images";
        var videos = broadVideos ? "all videos"
            : estimate.VideoCount == 1 ? "1 selected video" : $"{estimate.VideoCount:N0} selected videos";
        return images + " and " + videos + " are ready to transfer to your PC.";
    }

    private static void Highlight(System.Windows.Controls.Border card, bool active)
    {
        card.Background = new SolidColorBrush(Color.FromRgb(
            active ? (byte)243 : (byte)245, 247, active ? (byte)255 : (byte)251));
        // An inactive card's border reuses its background brush, so no separate border shows.
        card.BorderBrush = active
            ? new SolidColorBrush(Color.FromRgb(27, 111, 234))
            : card.Background;
    }
}
