/*
 * Adapts a parameterless action and an optional predicate to ICommand. The command parameter is
 * ignored, and a missing predicate means the command can always execute. CanExecuteChanged fires
 * only when RaiseCanExecuteChanged is called.
 */
namespace DALRIRIO.Licensing;

public sealed class RelayCommand : System.Windows.Input.ICommand
{
    private readonly Action _execute;
    private readonly Func<bool>? _canExecute;

    public RelayCommand(Action execute, Func<bool>? canExecute = null)
    {
        _execute = execute ?? throw new ArgumentNullException(nameof(execute));
        _canExecute = canExecute;
    }

    public event EventHandler? CanExecuteChanged;

    public bool CanExecute(object? parameter) => _canExecute?.Invoke() ?? true;

    public void Execute(object? parameter) => _execute();

    public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
}
