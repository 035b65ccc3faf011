/*
 * Wraps an action and an optional guard as an ICommand, and the owner must call
 * RaiseCanExecuteChanged whenever the guard's inputs change.
 */
using System;
using System.Windows.Input;

namespace LanviMex.Core.Wizard;

public sealed class RelayCommand : ICommand
{
    private readonly Action _execute;
    private readonly Func<bool>? _canExecute;

    public RelayCommand(Action execute, Func<bool>? canExecute = null)
    {
        _execute = execute;
        _canExecute = canExecute;
    }

    public event EventHandler? CanExecuteChanged;

    public bool CanExecute(object? parameter) => _canExecute?.Invoke() ?? true;

    public void Execute(object? parameter)
    {
        // The guard is checked again here, so a call made while it is false does nothing.
        if (CanExecute(parameter)) _execute();
    }

    public void RaiseCanExecuteChanged() =>
        CanExecuteChanged?.Invoke(this, EventArgs.Empty);
}
