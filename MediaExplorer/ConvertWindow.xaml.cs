/*
 * Collects the settings for converting selected photos while copying them: source and destination
 * type, source and destination folders, and whether originals are kept. The selection is filtered
 * by the chosen source extension both for the live count and again when Convert is pressed. The
 * confirmed settings are exposed through Choice with DialogResult true; closing sets DialogResult
 * false and leaves Choice null.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using MediaExplorer.Services;
using MediaExplorer.Models;
using Microsoft.Win32;

namespace MediaExplorer
{
    /// <summary>Asks where convert-while-copying should save files and whether the source should be kept.</summary>
    public partial class ConvertWindow : Window
    {
        private readonly IReadOnlyList<PhotoItem> _selected;
        private string _sourceFolder;
        private string _destFolder;

        public ConvertChoice? Choice { get; private set; }

        /// <summary>
        /// Maps a combo label to a file extension, case-insensitively, with any unknown label
        /// falling through to ".heic". A null label becomes "HEIC" for the source and "JPG" for the
        /// destination, so a missing destination selection yields ".jpg".
        /// </summary>
        static string Extension(string? label, bool source) => (label ?? (source ? "HEIC" : "JPG")).ToLowerInvariant() switch { "png" => ".png", "gif" => ".gif", "jpg" => ".jpg", _ => ".heic" };

        public ConvertWindow(IReadOnlyList<PhotoItem> selected, string localFolder)
        {
            _selected = selected;
            // A blank folder is stored as an empty string, so Convert stays disabled until a
            // folder is picked. The destination starts out the same as the source.
            _sourceFolder = string.IsNullOrWhiteSpace(localFolder) ? "" : localFolder;
            _destFolder = _sourceFolder;
            InitializeComponent();
            SourceType.ItemsSource = new[] { "HEIC", "JPG", "PNG", "GIF" };
            DestType.ItemsSource = new[] { "JPG", "PNG", "GIF" };
            SourceType.SelectedIndex = 0;
            DestType.SelectedIndex = 0;
            SourceFolderText.Text = string.IsNullOrWhiteSpace(_sourceFolder) ? "No folder selected" : _sourceFolder;
            DestFolderText.Text = SourceFolderText.Text;
            // Type_Changed does nothing before the window has loaded, so the selection set just
            // above does not update the counts and they are computed here instead.
            RefreshCounts();
        }

        private void RefreshCounts()
        {
            // Recount the source extension and enable Convert only when both folders are set.
            var source = Extension(SourceType.SelectedItem as string, true);
            var matching = _selected.Where(item => ImageConvert.Matches(item.FileName, source)).ToList();
            // Uses N0 grouping for the count, so 1234 matches shows as "1,234 files" in an English
            // culture.
            SourceCount.Text = matching.Count == 1 ? "1 file" : $"{matching.Count:N0} files";
            DestTypeText.Text = DestType.SelectedItem as string ?? "JPG";
            ReadyText.Text = matching.Count == 0 ? "None of the selected items are " + ((SourceType.SelectedItem as string) ?? "HEIC") + "." : $"{matching.Count:N0} selected {(matching.Count == 1 ? "item" : "items")} will be converted.";
            ConvertButton.IsEnabled = matching.Count > 0 && !string.IsNullOrWhiteSpace(_sourceFolder) && !string.IsNullOrWhiteSpace(_destFolder);
        }

        private void Type_Changed(object sender, SelectionChangedEventArgs e) { if (IsLoaded) RefreshCounts(); }

        private void BrowseSource_Click(object sender, RoutedEventArgs e)
        {
            var folder = Pick(_sourceFolder); if (folder is null) return;
            // The destination follows the new source only while it is still empty, so a
            // destination chosen earlier is kept.
            _sourceFolder = folder; SourceFolderText.Text = folder; if (string.IsNullOrWhiteSpace(_destFolder)) { _destFolder = folder; DestFolderText.Text = folder; } RefreshCounts();
        }

        private void BrowseDest_Click(object sender, RoutedEventArgs e)
        {
            var folder = Pick(_destFolder); if (folder is null) return;
            _destFolder = folder; DestFolderText.Text = folder; RefreshCounts();
        }

        private string? Pick(string current)
        {
            // A folder that no longer exists is not passed as the starting directory. Cancelling
            // the dialog returns null, and callers then leave their folder unchanged.
            var dialog = new OpenFolderDialog { Title = "Choose a folder", InitialDirectory = System.IO.Directory.Exists(current) ? current : "" };
            return dialog.ShowDialog(this) == true ? dialog.FolderName : null;
        }

        private void Keep_Changed(object sender, RoutedEventArgs e)
        {
            // Skips events raised while the XAML initialises, so no prompt appears before the
            // window is shown.
            if (!IsLoaded) return;
            // Turning keep off removes the source — confirm before the user's files disappear.
            if (KeepBox.IsChecked == true) KeepWarning.Visibility = Visibility.Collapsed;
            else if (MessageBox.Show(this, "Original files will be removed after they are converted. Do you want to continue?", "Keep original source", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes) KeepWarning.Visibility = Visibility.Visible;
            else KeepBox.IsChecked = true;
        }

        private void Convert_Click(object sender, RoutedEventArgs e)
        {
            var source = Extension(SourceType.SelectedItem as string, true);
            var dest = Extension(DestType.SelectedItem as string, false);
            // Filters the selection again instead of reusing the count, so the items always match
            // the type selected when Convert is pressed.
            var matching = _selected.Where(item => ImageConvert.Matches(item.FileName, source)).ToList();
            if (matching.Count == 0) return;
            // Only a checkbox that is explicitly false drops the originals; an unchecked-to-null
            // state still keeps them.
            Choice = new ConvertChoice { SourceExtension = source, DestinationExtension = dest, SourceFolder = _sourceFolder, DestinationFolder = _destFolder, KeepOriginal = KeepBox.IsChecked != false, Items = matching };
            DialogResult = true;
        }

        private void Close_Click(object sender, RoutedEventArgs e) => DialogResult = false;
        private void Header_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e) { if (e.ButtonState == System.Windows.Input.MouseButtonState.Pressed) DragMove(); }
    }
}
