using System.Collections.Generic;

namespace MediaExplorer.Models;

/// <summary>
/// One conversion choice: replace every file of this source extension with the destination extension.
/// </summary>
public sealed class ConvertChoice
{
    /// <summary>The extension being replaced.</summary>
    public required string SourceExtension { get; init; }

    /// <summary>The extension being converted to.</summary>
    public required string DestinationExtension { get; init; }

    /// <summary>The root the sources live under.</summary>
    public required string SourceFolder { get; init; }

    /// <summary>The root the converted files are written under.</summary>
    public required string DestinationFolder { get; init; }

    /// <summary>Whether the source files are kept after the conversion.</summary>
    public bool KeepOriginal { get; init; } = true;

    /// <summary>The media items the choice converts.</summary>
    public IReadOnlyList<PhotoItem> Items { get; init; } = [];
}
