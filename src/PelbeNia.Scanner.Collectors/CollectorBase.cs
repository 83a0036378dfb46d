using System.Diagnostics;
using PelbeNia.Scanner.Contracts.Collectors;

namespace PelbeNia.Scanner.Collectors;

/// <summary>
/// Template base for collectors. Subclasses only need to implement
/// <see cref="CollectAsync"/>; this class wraps the outcome with timing,
/// metadata, and uniform error handling.
/// </summary>
public abstract class CollectorBase : ICollector
{
    public abstract ICollectorMetadata Metadata { get; }

    /// <summary>
    /// Subclasses may throw; RunAsync turns any exception into a Failure outcome, so
    /// implementations need no catch-all of their own.
    /// </summary>
    protected abstract Task<CollectorOutcome> CollectAsync(ScanContext context);

    public async Task<CollectorResult> RunAsync(ScanContext context)
    {
        ArgumentNullException.ThrowIfNull(context);

        // Both a wall-clock start time and a stopwatch are taken: the timestamps are reported as
        // is, while DurationMs comes from the monotonic stopwatch so clock adjustments cannot skew
        // it.
        var startedAt = DateTimeOffset.UtcNow;
        var stopwatch = Stopwatch.StartNew();

        CollectorOutcome outcome;
        try
        {
            outcome = await CollectAsync(context).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // A failing collector must not abort the overall scan.
            outcome = CollectorOutcome.Failure(
                new[]
                {
                    new CollectorError
                    {
                        // The message keeps only the exception type and message, not the stack
                        // trace, so the result stays compact.
                        Code = "unhandled_collector_exception",
                        Message = $"{ex.GetType().Name}: {ex.Message}"
                    }
                });
        }

        // Stopped after the catch so the duration covers failed runs too.
        stopwatch.Stop();
        var completedAt = DateTimeOffset.UtcNow;

        return new CollectorResult
        {
            CollectorName = Metadata.CollectorName,
            CollectorVersion = Metadata.CollectorVersion,
            Status = DetermineStatus(outcome),
            StartedAt = startedAt,
            CompletedAt = completedAt,
            DurationMs = stopwatch.ElapsedMilliseconds,
            RequiresAdmin = Metadata.RequiresAdmin,
            RanElevated = context.RunningElevated,
            Warnings = outcome.Warnings,
            Errors = outcome.Errors,
            Data = outcome.Data
        };
    }

    private static CollectorStatus DetermineStatus(CollectorOutcome outcome)
    {
        // Errors outrank warnings: any error yields Failed even when warnings also exist
        // and data was returned.
        if (outcome.Errors.Count > 0)
        {
            return CollectorStatus.Failed;
        }
        if (outcome.Warnings.Count > 0)
        {
            return CollectorStatus.CompletedWithWarnings;
        }
        return CollectorStatus.Completed;
    }
}
