/*
 * Pairs a retention day count or default date range with its label.
 */
namespace MediaExplorer.ViewModels;

public readonly record struct RetentionChoice(int Days, string Label);

public readonly record struct DateRangeChoice(Models.DefaultDateRange Range, string Label);
