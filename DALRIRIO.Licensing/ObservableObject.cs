/*
 * Base for view models that raise property-change notifications and keep validation errors for
 * each property name, exposed through INotifyDataErrorInfo. SetProperty notifies only on an actual
 * change. SetErrors raises ErrorsChanged and a HasErrors notification only when a property's error
 * list really changes.
 */
using System.Collections;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using WpfApplication = System.Windows.Application;

namespace DALRIRIO.Licensing;

public abstract class ObservableObject : INotifyPropertyChanged, INotifyDataErrorInfo
{
    private readonly Dictionary<string, List<string>> _errors = new(StringComparer.Ordinal);

    public event PropertyChangedEventHandler? PropertyChanged;
    public event EventHandler<DataErrorsChangedEventArgs>? ErrorsChanged;

    public bool HasErrors => _errors.Count > 0;

    protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
            return false;

        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }

    protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    public IEnumerable GetErrors(string? propertyName)
    {
        // A null or empty name asks for the errors of the whole object, flattened across all
        // properties.
        if (string.IsNullOrEmpty(propertyName))
            return _errors.SelectMany(pair => pair.Value).ToList();
        return _errors.TryGetValue(propertyName, out var messages)
            ? messages
            : Array.Empty<string>();
    }

    protected void SetErrors(string propertyName, IEnumerable<string> errors)
    {
        // Stores a copy of the errors. An unchanged list (same messages in the same order), or
        // clearing a property that had no errors, returns without any event, so repeated
        // validation does not re-render bound errors.
        var list = errors.ToList();
        var hadErrors = _errors.ContainsKey(propertyName);
        if (list.Count == 0)
        {
            if (!hadErrors)
                return;

            _errors.Remove(propertyName);
        }
        else
        {
            if (hadErrors && _errors[propertyName].SequenceEqual(list))
                return;
            _errors[propertyName] = list;
        }

        ErrorsChanged?.Invoke(this, new DataErrorsChangedEventArgs(propertyName));
        OnPropertyChanged(nameof(HasErrors));
    }

    protected void ClearErrors(string propertyName) => SetErrors(propertyName, Array.Empty<string>());
}
