using MediaExplorer.Services;

namespace MediaExplorer.Models;

/// <summary>One option in the page-size menu. See <see cref="MemorySettings.PageSize"/>.</summary>
public sealed record PageSizeChoice(int Size, string Label);

/// <summary>One option in the prefetch-limit menu. See <see cref="MemorySettings.PrefetchLimit"/>.</summary>
public sealed record PrefetchChoice(int Limit, string Label);

/// <summary>One option in the sort-order menu. See <see cref="SortSettings.NewestFirst"/>.</summary>
public sealed record OrderChoice(bool NewestFirst, string Label);
