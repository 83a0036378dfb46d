using PelbeNia.Scanner.Contracts.Collectors;

namespace PelbeNia.Scanner.Collectors;

/// <summary>
/// The result of a collector's internal work, before wrapping in timing
/// and metadata. Returned by <see cref="CollectorBase.CollectAsync"/>.
/// </summary>
public sealed class CollectorOutcome
{
    /// <summary>
    /// Lists default to empty arrays rather than null, so DetermineStatus can read Count without
    /// null checks.
    /// </summary>
    public IReadOnlyList<CollectorWarning> Warnings { get; init; } = Array.Empty<CollectorWarning>();
    public IReadOnlyList<CollectorError> Errors { get; init; } = Array.Empty<CollectorError>();
    public object? Data { get; init; }

    public static CollectorOutcome Success(object? data) =>
        new() { Data = data };

    public static CollectorOutcome WithWarnings(
        object? data,
        IReadOnlyList<CollectorWarning> warnings) =>
        new() { Data = data, Warnings = warnings };

    /// <summary>
    /// Data stays optional so a collector can report errors alongside the partial results it did
    /// gather.
    /// </summary>
    public static CollectorOutcome Failure(
        IReadOnlyList<CollectorError> errors,
        object? data = null) =>
        new() { Data = data, Errors = errors };
}
