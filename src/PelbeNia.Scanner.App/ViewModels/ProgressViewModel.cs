/*
 * Holds the scan progress that the screen shows and that check-in requests read: phase, collector,
 * percentage, and warning and error counts. Each value raises change notification through
 * SetProperty. Update and SetCounts are the only writers, and Elapsed is refreshed in the view
 * only when Update raises its notification.
 */
using System.Windows.Input;
using PelbeNia.Scanner.App.Mvvm;

namespace PelbeNia.Scanner.App.ViewModels;

public sealed class ProgressViewModel : ViewModelBase
{
    private int _percentComplete;
    private int _warningCount;
    private int _errorCount;
    /// <summary>
    /// Captured when the view model is created, so Elapsed counts from the moment the progress
    /// screen was built.
    /// </summary>
    private readonly DateTimeOffset _startedAt = DateTimeOffset.UtcNow;
    private string _currentPhase = "Preparing";
    private string _currentCollector = string.Empty;

    public ProgressViewModel(string? customerDisplayName,
        string? locationDisplayName,
        string machineLabel,
        Action? onCancel,
        string? focusedModeLabel = null)
    {
        CustomerDisplayName = customerDisplayName;
        LocationDisplayName = locationDisplayName;
        MachineLabel = machineLabel;
        FocusedModeLabel = focusedModeLabel;
        CancelCommand = new RelayCommand(onCancel!);
    }

    public string? CustomerDisplayName { get; }
    public string? LocationDisplayName { get; }
    public string MachineLabel { get; }
    public string? FocusedModeLabel { get; }
    /// <summary>
    /// Lets the view hide the label when no focused mode was given or the label is blank.
    /// </summary>
    public bool HasFocusedModeLabel => !string.IsNullOrWhiteSpace(FocusedModeLabel);

    public string CurrentPhase
    {
        get => _currentPhase;
        private set => SetProperty(ref _currentPhase, value);
    }

    public string CurrentCollector
    {
        get => _currentCollector;
        private set => SetProperty(ref _currentCollector, value);
    }

    public int PercentComplete
    {
        get => _percentComplete;
        private set => SetProperty(ref _percentComplete, value);
    }

    public int WarningCount
    {
        get => _warningCount;
        private set => SetProperty(ref _warningCount, value);
    }

    public int ErrorCount
    {
        get => _errorCount;
        private set => SetProperty(ref _errorCount, value);
    }

    public TimeSpan Elapsed => DateTimeOffset.UtcNow - _startedAt;

    public ICommand CancelCommand { get; }

    /// <summary>
    /// Elapsed has no setter, so its change is announced here. The displayed elapsed time therefore
    /// advances only when progress updates arrive.
    /// </summary>
    public void Update(string phase, string collector, int percentComplete)
    {
        CurrentPhase = phase;
        CurrentCollector = collector;
        PercentComplete = percentComplete;
        OnPropertyChanged(nameof(Elapsed));
    }

    /// <summary>
    /// Called after the run finishes; the values are stored without checks or clamping.
    /// </summary>
    public void SetCounts(int warnings, int errors)
    {
        WarningCount = warnings;
        ErrorCount = errors;
    }
}
