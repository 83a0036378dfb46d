namespace PelbeNia.Scanner.Collectors.Server;

/// <summary>
/// Compact service inventory summary — counts by state and totals only, plus the critical services that are
/// stopped.
/// </summary>
public sealed class ServiceInventorySummary
{
    /// <summary>Counts keyed by service state string.</summary>
    public IReadOnlyDictionary<string, int> CountsByState { get; init; } = new Dictionary<string, int>();

    /// <summary>Total number of services enumerated.</summary>
    public int TotalCount { get; init; }

    /// <summary><c>true</c> when service enumeration was available on this platform/session; <c>false</c> otherwise.</summary>
    public required bool Available { get; init; }

    /// <summary>Critical services that are stopped, by Windows service name.</summary>
    public IReadOnlyList<string> CriticalServicesStopped { get; init; } = Array.Empty<string>();

    /// <summary>Reason the inventory was unavailable, when <see cref="Available"/> is <c>false</c>.</summary>
    public string? UnavailableReason { get; init; }
}
