using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;

namespace MediaExplorer.Collections;

/// <summary>
/// An <see cref="ObservableCollection{T}"/> whose whole content can be swapped with one Reset
/// notification, so the grid lays a new page out once instead of once per photo.
/// </summary>
public class RangeObservableCollection<T> : ObservableCollection<T>
{
    public void ReplaceAll(IEnumerable<T> items)
    {
        CheckReentrancy();
        List<T> next = items.ToList();
        Items.Clear();
        foreach (T item in next) Items.Add(item);
        OnPropertyChanged(new PropertyChangedEventArgs(nameof(Count)));
        OnPropertyChanged(new PropertyChangedEventArgs("Item[]"));
        OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
    }
}
