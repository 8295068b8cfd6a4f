using System.Windows.Input;

namespace ControllerMapper.Core.Mvvm;

/// <summary>An ICommand that runs a delegate, with an optional can-execute check.</summary>
public sealed class RelayCommand : ICommand
{
    private readonly Action<object?> _execute;
    private readonly Func<bool>? _canExecute;

    public RelayCommand(Action execute)
        : this(_ => execute())
    {
    }

    public RelayCommand(Action execute, Func<bool> canExecute)
        : this(_ => execute())
    {
        _canExecute = canExecute;
    }

    public RelayCommand(Action<object?> execute) => _execute = execute;

    public event EventHandler? CanExecuteChanged;

    public bool CanExecute(object? parameter) => _canExecute?.Invoke() ?? true;

    public void Execute(object? parameter)
    {
        if (CanExecute(parameter))
            _execute(parameter);
    }

    public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
}
