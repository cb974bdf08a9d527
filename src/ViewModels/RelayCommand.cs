using System.Windows.Input;

namespace DorbeDor.ViewModels;

/// <summary>
/// Command over a synchronous or asynchronous delegate with an optional guard. WPF asks the guard
/// again whenever <see cref="CommandManager.RequerySuggested"/> fires (the view model raises it
/// with <see cref="CommandManager.InvalidateRequerySuggested"/>).
/// </summary>
public sealed class RelayCommand : ICommand
{
    private readonly Func<object?, Task> execute;
    private readonly Func<object?, bool>? canExecute;

    public RelayCommand(Func<object?, Task> execute, Func<object?, bool>? canExecute = null)
    {
        this.execute = execute;
        this.canExecute = canExecute;
    }

    public RelayCommand(Func<Task> execute, Func<bool>? canExecute = null)
        : this(_ => execute(), canExecute == null ? null : _ => canExecute())
    {
    }

    public RelayCommand(Action execute, Func<bool>? canExecute = null)
        : this(_ =>
        {
            execute();
            return Task.CompletedTask;
        }, canExecute == null ? null : _ => canExecute())
    {
    }

    public event EventHandler? CanExecuteChanged
    {
        add => CommandManager.RequerySuggested += value;
        remove => CommandManager.RequerySuggested -= value;
    }

    public bool CanExecute(object? parameter) => canExecute?.Invoke(parameter) ?? true;

    /// <summary>
    /// Awaited in an async void handler: an exception is rethrown on the dispatcher, where the
    /// application reports it, instead of being lost with the task.
    /// </summary>
    public async void Execute(object? parameter) => await execute(parameter);
}
