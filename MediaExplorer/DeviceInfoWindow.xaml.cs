/*
 * Shows facts about a connected device and lets the user copy a text summary of them. Apply fills
 * the labels, chooses phone or tablet artwork, and sizes the storage bar. It is public, so it can
 * be called again with new facts.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using MediaExplorer.Services;
using MediaExplorer.Models;

namespace MediaExplorer
{
    public partial class DeviceInfoWindow : Window
    {
        private string _clipboardText = "";

        public DeviceInfoWindow(DeviceFacts facts)
        {
            InitializeComponent();
            Apply(facts);
        }

        public void Apply(DeviceFacts facts)
        {
            Title = "Device Info";
            // A device with no name shows its kind instead.
            NameText.Text = string.IsNullOrWhiteSpace(facts.Name) ? facts.Kind : facts.Name;
            KindText.Text = facts.Kind;
            ModelText.Text = facts.Model;
            MakerText.Text = facts.Manufacturer;
            OsText.Text = facts.OsVersion;
            StorageText.Text = facts.StorageLabel;
            PhotoCountText.Text = facts.PhotoCountLabel;
            VideoCountText.Text = facts.VideoCountLabel;
            _clipboardText = facts.ClipboardText();

            // Tablets get their own artwork; everything else shows the phone.
            PhoneArt.Visibility = facts.IsTablet ? Visibility.Collapsed : Visibility.Visible;
            PadArt.Visibility = facts.IsTablet ? Visibility.Visible : Visibility.Collapsed;

            if (!facts.HasStorage) { StorageBar.Visibility = Visibility.Collapsed; return; }
            StorageBar.Visibility = Visibility.Visible;
            // Used space is clamped to at least zero and free space to at least one, so the star
            // columns always have positive weights. For example, 48 GB used of 64 GB gives a 48:16
            // split, so the bar is three-quarters full. Usage at or beyond capacity leaves only a
            // sliver of free space.
            var used = Math.Max(0L, facts.StorageUsedBytes);
            var free = Math.Max(1L, facts.StorageCapacityBytes - used);
            UsedColumn.Width = new GridLength(Math.Max(used, 1), GridUnitType.Star);
            FreeColumn.Width = new GridLength(free, GridUnitType.Star);
        }

        private async void Copy_Click(object sender, RoutedEventArgs e)
        {
            // Clipboard access can throw, and this is an async void handler, so failures are
            // logged instead of propagating. The "copied" note is shown for 1.2 seconds and then
            // hidden.
            try
            {
                Clipboard.SetText(_clipboardText);
                CopiedText.Visibility = Visibility.Visible;
                await Task.Delay(1200);
                CopiedText.Visibility = Visibility.Collapsed;
            }
            catch (Exception exception) { AppLog.Write(exception.ToString()); }
        }
    }
}
