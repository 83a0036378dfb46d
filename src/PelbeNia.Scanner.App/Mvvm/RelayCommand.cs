using System.Windows.Input;

namespace PelbeNia.Scanner.App.Mvvm;

/// <summary>
/// A command over an action, or over an asynchronous one that cannot be started again while it
/// runs (so a double click does not start a second scan or upload).
/// </summary>
public sealed class RelayCommand : ICommand
{
    private readonly Func<Task> _execute;
    private bool _running;

    public RelayCommand(Action execute)
        : this(() =>
        {
            execute();
            return Task.CompletedTask;
        })
    {
        ArgumentNullException.ThrowIfNull(execute);
    }

    public RelayCommand(Func<Task> execute)
    {
        _execute = execute ?? throw new ArgumentNullException(nameof(execute));
    }

    public event EventHandler? CanExecuteChanged;

    public bool CanExecute(object? parameter) => !_running;

    public async void Execute(object? parameter)
    {
        if (_running)
        {
            return;
        }

        SetRunning(true);
        try
        {
            await _execute();
        }
        finally
        {
            SetRunning(false);
        }
    }

    private void SetRunning(bool running)
    {
        _running = running;
        CanExecuteChanged?.Invoke(this, EventArgs.Empty);
    }
}
