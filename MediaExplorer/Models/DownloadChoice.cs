using System.Collections.Generic;

namespace MediaExplorer.Models;

/// <summary>What to do after one or more photos have been read off a phone.</summary>
public sealed class DownloadChoice
{
    /// <summary>Folder the photos are saved into, local or network.</summary>
    public required string Folder { get; init; }

    /// <summary>Remove each photo from the phone once it is safely on the computer.</summary>
    public bool DeleteAfter { get; init; }

    /// <summary>Put the capture date into each saved file's name.</summary>
    public bool IncludeDate { get; init; } = true;

    /// <summary>Place each photo in a folder of its own inside <see cref="Folder"/>.</summary>
    public bool OrganizeAlbums { get; init; } = true;

    /// <summary>Save a HEIC photo as JPEG. Off by default.</summary>
    public bool ConvertHeicToJpeg { get; init; }

    /// <summary>The photos to copy, in the order they should be handled.</summary>
    public IReadOnlyList<Models.PhotoItem> Items { get; init; } = System.Array.Empty<PhotoItem>();
}

/// <summary>What a run of copies and removals actually did.</summary>
public sealed class DownloadResult
{
    public int SavedCount { get; init; }
    public long SavedBytes { get; init; }

    /// <summary>How many photos were removed from the phone.</summary>
    public int DeletedCount { get; init; }

    /// <summary>Names that did not make it across.</summary>
    public IReadOnlyList<string> Failed { get; init; } = System.Array.Empty<string>();

    /// <summary>Chosen photos that were not where they were expected, and were not copied.</summary>
    public IReadOnlyList<string> Missed { get; init; } = System.Array.Empty<string>();

    /// <summary>Copied fine but not removed from the phone. The copy is kept, so nothing is lost.</summary>
    public IReadOnlyList<string> DeleteFailed { get; init; } = System.Array.Empty<string>();

    public System.DateTime Started { get; init; }
    public System.DateTime Completed { get; init; }

    /// <summary>How long the whole run took.</summary>
    public System.TimeSpan Elapsed { get; init; }

    /// <summary>Set when the user cancelled.</summary>
    public bool Canceled { get; init; }

    /// <summary>Where the photos went, for the summary line.</summary>
    public string Folder { get; init; }
}
