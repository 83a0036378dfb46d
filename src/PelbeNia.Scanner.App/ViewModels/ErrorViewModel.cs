/*
 * Holds a fixed error code, message, retry flag and optional diagnostic log path for display, and
 * exposes retry as a command only when a retry callback is supplied.
 */
using System.Windows.Input;
using PelbeNia.Scanner.App.Mvvm;

namespace PelbeNia.Scanner.App.ViewModels;

public sealed class ErrorViewModel : ViewModelBase
{
    public ErrorViewModel(
        string code,
        string message,
        bool retryAvailable,
        Action? onRetry,
        string? diagnosticLogPath = null)
    {
        Code = code;
        Message = message;
        RetryAvailable = retryAvailable;
        DiagnosticLogPath = diagnosticLogPath;
        // Depends only on onRetry, not on retryAvailable.
        RetryCommand = onRetry is null ? null : new RelayCommand(onRetry);
    }

    public string Code { get; }

    public string Message { get; }

    public bool RetryAvailable { get; }

    public string? DiagnosticLogPath { get; }

    public ICommand? RetryCommand { get; }
}
