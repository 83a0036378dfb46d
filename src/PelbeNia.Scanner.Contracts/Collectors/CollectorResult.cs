using PelbeNia.Scanner.Contracts.Session;

namespace PelbeNia.Scanner.Contracts.Collectors;

/// <summary>What every collector run is told about the session it runs in.</summary>
public sealed class ScanContext
{
    public required string ScanSessionId { get; init; }
    public required string AssessmentId { get; init; }
    public required string AssessmentLocationId { get; init; }
    public required ScanScope ScanScope { get; init; }
    public required CollectionSource CollectionSource { get; init; }
    public required bool RunningElevated { get; init; }
    public CancellationToken CancellationToken { get; init; }
    public required string WorkingDirectory { get; init; }
    /// <summary>(phase, percent complete 0-100); null when nobody listens.</summary>
    public Action<string, int>? ReportProgress { get; init; }
}

/// <summary>One collector run: status, timing, warnings, errors and the collected data.</summary>
public sealed class CollectorResult
{
    public required string CollectorName { get; init; }
    public required string CollectorVersion { get; init; }
    public required CollectorStatus Status { get; init; }
    public required DateTimeOffset StartedAt { get; init; }
    public required DateTimeOffset CompletedAt { get; init; }
    public required long DurationMs { get; init; }
    public bool RequiresAdmin { get; init; }
    public bool RanElevated { get; init; }
    public IReadOnlyList<CollectorWarning> Warnings { get; init; } = Array.Empty<CollectorWarning>();
    public IReadOnlyList<CollectorError> Errors { get; init; } = Array.Empty<CollectorError>();
    public object? Data { get; init; }
}

/// <summary>A probe that did not give its data; the run goes on.</summary>
public sealed class CollectorWarning
{
    public required string Code { get; init; }
    public required string Message { get; init; }
}

/// <summary>A failure that makes the collector's result <see cref="CollectorStatus.Failed"/>.</summary>
public sealed class CollectorError
{
    public required string Code { get; init; }
    public required string Message { get; init; }
}
