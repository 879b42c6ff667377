/*
 * Wraps a parameterless action and an optional enablement check as an ICommand; command parameters
 * are ignored, and a missing check means the command is always enabled.
 */
using System;
using System.Windows.Input;

namespace ReceiptCapture;

public sealed class RelayCommand : ICommand
{
    private readonly Action _execute;
    private readonly Func<bool>? _canExecute;

    public RelayCommand(Action execute, Func<bool>? canExecute = null)
    {
        _execute = execute;
        _canExecute = canExecute;
    }

    public event EventHandler? CanExecuteChanged
    {
        // WPF re-queries CanExecute whenever CommandManager suggests it, so no change notification
        // has to be raised by hand.
        add => CommandManager.RequerySuggested += value;
        remove => CommandManager.RequerySuggested -= value;
    }

    public bool CanExecute(object? parameter) => _canExecute?.Invoke() ?? true;

    public void Execute(object? parameter) => _execute();
}
