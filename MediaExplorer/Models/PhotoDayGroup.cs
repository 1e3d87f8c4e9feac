using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;

namespace MediaExplorer.Models;

/// <summary>A calendar day and its photos, ready to show as a heading with a grid beneath.</summary>
public partial class PhotoDayGroup : ObservableObject
{
    [ObservableProperty]
    private bool _isExpanded;

    public PhotoDayGroup(string header, IReadOnlyList<PhotoItem> items, bool expanded,
                         string countLabel = "", string yearLabel = "", string monthLabel = "", string dayLabel = "",
                         bool showMonth = false, bool showDay = false, string folderPath = "")
    {
        Header = header;
        FolderPath = folderPath;
        Items = items;
        CountLabel = countLabel;
        YearLabel = yearLabel;
        MonthLabel = monthLabel;
        DayLabel = dayLabel;
        ShowMonth = showMonth;
        ShowDay = showDay;
        _isExpanded = expanded;
    }

    /// <summary>The folder header, spelled out.</summary>
    public string Header { get; }

    public string FolderPath { get; }
    public IReadOnlyList<PhotoItem> Items { get; }

    /// <summary>The year on its own, empty when the group shows none.</summary>
    public string YearLabel { get; }
    public string MonthLabel { get; }
    public string DayLabel { get; }
    public bool ShowMonth { get; }
    public bool ShowDay { get; }
    public bool HasYear => YearLabel.Length > 0;

    public string CountLabel { get; }

    /// <summary>The toggle mark beside the heading: <c>+</c> when collapsed, <c>−</c> when expanded.</summary>
    public string ExpandMark => IsExpanded ? "−" : "+";

    partial void OnIsExpandedChanged(bool value)
    {
        OnPropertyChanged(nameof(ExpandMark));
    }
}
