using System.Windows.Media;

namespace MediaExplorer.ViewModels;

/// <summary>
/// The pixels shown in the full-screen viewer, together with their size so the
/// zoom can refine against it.
/// </summary>
public readonly record struct PreviewFrame(ImageSource Image, int PixelWidth, int PixelHeight);
