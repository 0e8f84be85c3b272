/*
 * Adapts a delegate and optional enable check to ICommand; no check means always enabled, and
 * CommandManager's requery prompts re-evaluation.
 */
using System.Windows.Input;

namespace PelroVel;

sealed class Command(Action<object?> execute, Func<bool>? enabled = null) : ICommand
{
    public bool CanExecute(object? p) => enabled?.Invoke() ?? true; public void Execute(object? p) => execute(p);
    public event EventHandler? CanExecuteChanged { add => CommandManager.RequerySuggested += value; remove => CommandManager.RequerySuggested -= value; }
}
