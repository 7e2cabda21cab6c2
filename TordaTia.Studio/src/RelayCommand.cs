using System;
using System.Threading.Tasks;
using System.Windows.Input;

namespace TordaTia.Studio;

/// <summary>Runs an async command as a menu click does, reporting failures
/// to a handler instead of letting them escape async void.</summary>
internal sealed class RelayCommand(Func<Task?>? execute, Func<bool>? canExecute, Action<Exception> onError)
    : ICommand
{
    private Func<Task?>? _execute = execute;
    private Func<bool>? _canExecute = canExecute;

    public event EventHandler? CanExecuteChanged;

    public bool CanExecute(object? parameter)
        => _execute is not null && (_canExecute?.Invoke() ?? true);

    public async void Execute(object? parameter)
    {
        // The check is repeated at run time, so a released or disabled command does nothing even
        // if invoked directly.
        if (!CanExecute(parameter))
            return;
        try
        {
            // The call sits inside try, so an exception thrown before a Task is returned also
            // reaches onError.
            await _execute!.Invoke()!;
        }
        catch (Exception failure)
        {
            onError(failure);
        }
    }

    public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);

    /// <summary>The menu is being rebuilt and this copy leaves it: from now on
    /// it can no longer execute.</summary>
    public void Release()
    {
        // Dropping the delegates makes CanExecute false for good. The raise lets bound controls
        // grey out.
        _execute = null;
        _canExecute = null;
        RaiseCanExecuteChanged();
    }
}
