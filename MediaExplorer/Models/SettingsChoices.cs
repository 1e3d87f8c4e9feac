using MediaExplorer.Services;

namespace MediaExplorer.Models;

/// <summary>One option in the page-size menu. See <see cref="MemorySettings.PageSize"/>.</summary>
public sealed record PageSizeChoice(int Size, string Label);

/// <summary>One option in the prefetch-limit menu. See <see cref="MemorySettings.PrefetchLimit"/>.</summary>
public sealed record PrefetchChoice(int Limit, string Label);

/// <summary>One option in the sort-order menu. See <see cref="SortSettings.NewestFirst"/>.</summary>
public sealed record OrderChoice(bool NewestFirst, string Label);

/// <summary>One option in the view-size menu.</summary>
public sealed record ViewChoice(PhotoViewSize Size, string Label);

/// <summary>Which media the grid is showing, and what it is called in the menu. See <see cref="MediaTypeFilter"/>.</summary>
public sealed record MediaChoice(MediaTypeFilter Filter, string Label);
