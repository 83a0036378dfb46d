namespace PelbeNia.Scanner.Collectors.EventLog;

/// <summary>
/// Error/warning count summary for one Windows event log (System or Application) over a bounded lookback
/// window. When the log is unreadable (for example the Security log without elevation, or a
/// missing Application provider), <see cref="Available"/> is false and
/// <see cref="UnavailableReason"/> carries a human-readable cause instead of fabricating counts.
/// Message text is truncated to a bounded length before surfacing.
/// </summary>
public sealed class EventLogSummary
{
    /// <summary>The queried log name (for example <c>System</c> or <c>Application</c>).</summary>
    public required string LogName { get; init; }

    /// <summary>True when the log was readable for the queried lookback window.</summary>
    public required bool Available { get; init; }

    /// <summary>Count of events with Error level (2) in the lookback window.</summary>
    public int ErrorCount { get; init; }

    /// <summary>Count of events with Warning level (3) in the lookback window.</summary>
    public int WarningCount { get; init; }

    /// <summary>Provider/source name of the most recent error event, or <see langword="null"/> when none was seen.</summary>
    public string? MostRecentErrorSource { get; init; }

    /// <summary>Short (truncated) message text of the most recent error event, or <see langword="null"/> when none was seen.</summary>
    public string? MostRecentErrorMessage { get; init; }

    /// <summary>
    /// Human-readable cause when <see cref="Available"/> is false; null when the log was readable.
    /// </summary>
    public string? UnavailableReason { get; init; }

    /// <summary>Builds an unavailable result carrying the given cause. Used when the log cannot be queried.</summary>
    public static EventLogSummary Unavailable(string logName, string reason)
        => new()
        {
            LogName = logName,
            Available = false,
            UnavailableReason = reason,
        };
}
