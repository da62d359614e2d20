/*
 * Runs an asynchronous delegate as a WPF command that stays disabled while a run is in flight.
 * Execute sets a busy flag before awaiting, CanExecute reports false until the finally block
 * clears it, and each change raises CanExecuteChanged so bound buttons refresh.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Input;

namespace SELTAVEX.ControlCenter.ViewModels;

public sealed class HuntersClubLiveAsyncCommand : ICommand
{
    private readonly Func<Task> _execute;
    private readonly Func<bool>? _canExecute;
    private bool _running;

    public HuntersClubLiveAsyncCommand(Func<Task> execute, Func<bool>? canExecute = null)
    {
        _execute = execute;
        _canExecute = canExecute;
    }

    public event EventHandler? CanExecuteChanged;

    public bool CanExecute(object? parameter)
        => !_running && (_canExecute?.Invoke() ?? true);

    /// <summary>
    /// Because this is async void, a failing delegate still clears the busy flag in finally. Its
    /// exception then surfaces on the caller's synchronization context.
    /// </summary>
    public async void Execute(object? parameter)
    {
        if (!CanExecute(parameter))
        {
            return;
        }

        _running = true;
        RaiseCanExecuteChanged();
        try
        {
            await _execute();
        }
        finally
        {
            _running = false;
            RaiseCanExecuteChanged();
        }
    }

    public void RaiseCanExecuteChanged()
        => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
}
