/*
 * Display state lives in observable properties, and their change hooks react to new values. Each
 * default hook checks or forwards its value to the matching live property and then saves settings.
 * Each live hook refreshes the properties that depend on it, then resets paging and reloads. While
 * _initialized is false or _suspendSettings is set, the hooks stop after their dependent
 * notifications. Out-of-range values are corrected by assigning the property again, which
 * re-enters the same hook with a valid value.
 */
using System;
using System.Windows;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MediaDevices;
using Microsoft.Win32;
using MediaExplorer.Models;

namespace MediaExplorer.ViewModels;

public partial class MainViewModel
{
    partial void OnSelectedDeviceChanged(ConnectedDevice? value)
    {
        // A null device gives an empty name, so the roll kind is always recomputed, even on
        // deselection.
        _rollKind = DeviceFacts.KindFrom(value?.Name ?? "");
        OnPropertyChanged(nameof(RollTitle));
        OnPropertyChanged(nameof(IsSourceConnected));

        // The folder is captured before UpdateLocalFolder so a case-insensitive comparison
        // afterwards reloads the local library only when the folder really changed.
        var previous = _localFolder;
        UpdateLocalFolder(false);
        if (_initialized && IsLocalView && !string.Equals(previous, _localFolder, StringComparison.OrdinalIgnoreCase))
        {
            LoadLocalLibraryAsync(false);
        }

        // Warm the device while the local library is showing.
        if (value != null && IsLocalView)
        {
            // This call is not awaited, so the handler returns without waiting for the warm-up to
            // finish.
            WarmDeviceAsync(value);
        }

        // A new pick after a user disconnect asks for the device back.
        if (_initialized && value != null && _userDisconnected)
        {
            // Clearing the flag first means only the first pick after a disconnect reloads. The
            // camera roll reloads only if it is the view on screen.
            _userDisconnected = false;
            if (!IsLocalView)
            {
                LoadCameraRollAsync(true);
            }
        }
    }

    partial void OnViewSizeChanged(PhotoViewSize value)
    {
        // Metrics and the size flags update even before initialization. Only the thumbnail
        // invalidation waits for it.
        ApplyMetrics(value);
        OnPropertyChanged(nameof(IsSmallView));
        OnPropertyChanged(nameof(IsMediumView));
        OnPropertyChanged(nameof(IsLargeView));

        if (!_initialized || _suspendSettings)
        {
            return;
        }

        // The decode width changed: drop the now-wrong-size thumbnails.
        ThumbnailsInvalidated?.Invoke(this, EventArgs.Empty);
    }

    partial void OnDefaultViewSizeChanged(PhotoViewSize value)
    {
        // An unknown size, such as a cast integer, is replaced by Small. That assignment re-enters
        // this hook, passes the check, and saves if initialized.
        if (value is not (PhotoViewSize.Small or PhotoViewSize.Medium or PhotoViewSize.Large))
        {
            DefaultViewSize = PhotoViewSize.Small;
            return;
        }

        if (!_initialized || _suspendSettings)
        {
            return;
        }

        // Assigning ViewSize runs OnViewSizeChanged, which also invalidates thumbnails.
        if (ViewSize != value)
        {
            ViewSize = value;
        }

        SaveSettings();
    }

    partial void OnMediaFilterChanged(MediaTypeFilter value)
    {
        OnPropertyChanged(nameof(IsAllType));
        OnPropertyChanged(nameof(IsImagesType));
        OnPropertyChanged(nameof(IsVideosType));

        if (!_initialized || _suspendSettings)
        {
            return;
        }

        // A new filter starts again from the first page and expires undo before the roll reloads.
        _pageIndex = 0;
        ExpireUndo();
        LoadCameraRollAsync(true);
    }

    partial void OnDefaultMediaFilterChanged(MediaTypeFilter value)
    {
        if (!_initialized || _suspendSettings)
        {
            return;
        }

        // If the filter already matches, nothing reloads, but the default is still saved.
        if (MediaFilter != value)
        {
            MediaFilter = value;
        }

        SaveSettings();
    }

    partial void OnPageSizeChanged(int value)
    {
        // Anything outside the offered sizes falls back to 20.
        if (value is not (10 or 20 or 50 or 100 or 200))
        {
            // For example, 30 becomes 20, and the re-entered hook then resets to page 0 and
            // reloads.
            PageSize = 20;
            return;
        }

        if (!_initialized || _suspendSettings)
        {
            return;
        }

        // The page index is reset before NotifyPage so the page display reflects page 0 when the
        // visible page reloads.
        _pageIndex = 0;
        ExpireUndo();
        NotifyPage();
        ReloadVisiblePage();
    }

    partial void OnDefaultPageSizeChanged(int value)
    {
        if (value is not (10 or 20 or 50 or 100 or 200))
        {
            DefaultPageSize = 20;
            return;
        }

        if (!_initialized || _suspendSettings)
        {
            return;
        }

        // Assigning PageSize runs its own hook, which reloads the page before the settings are
        // saved.
        if (PageSize != value)
        {
            PageSize = value;
        }

        SaveSettings();
    }
}
