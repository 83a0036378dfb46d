using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using PelbeNia.Scanner.Authentication;
using PelbeNia.Scanner.Contracts.Collectors;
using PelbeNia.Scanner.Contracts.Session;
using PelbeNia.Scanner.Logging;

namespace PelbeNia.Scanner.Core;

/// <summary>
/// Everything a single scan execution needs to know up front — the scan session it's authorized under,
/// plus the elevation state and working directory.
///
/// AuthorizedScanProfiles is reconciled against the requested profiles by the orchestrator itself rather
/// than trusting the caller to pass already-filtered profiles — a session could have had profiles
/// revoked via check-in mid-session, and Core should never run a profile the server has since stopped
/// authorizing.
/// </summary>
public sealed class ScanRunRequest
{
    public required AuthorizedScanSessionGrant Session { get; init; }

    /// <summary>The server's current authorized list — used to reconcile against ProfilesToRun.</summary>
    public required IReadOnlyList<ScanProfile> AuthorizedScanProfiles { get; init; }

    /// <summary>What the caller (CLI flags, shell UI) asked to run, before authorization filtering.</summary>
    public required IReadOnlyList<ScanProfile> ProfilesToRun { get; init; }

    public required bool RunningElevated { get; init; }
    public required string WorkingDirectory { get; init; }
}

public sealed class ScanRunResult
{
    public required DateTimeOffset StartedAt { get; init; }
    public required DateTimeOffset CompletedAt { get; init; }

    /// <summary>Scan types, not ScanProfile enum names.
    /// "ScanType" is the collector-group level — server / workstation / network — and is what the
    /// per-collector Results keys use.</summary>
    public required IReadOnlyList<string> ScanTypesCompleted { get; init; }
    public required IReadOnlyList<string> ScanTypesFailed { get; init; }
    /// <summary>Wire values of the requested authorized profiles that completed or failed.</summary>
    public required IReadOnlyList<string> AuthorizedProfilesCompleted { get; init; }
    public required IReadOnlyList<string> AuthorizedProfilesFailed { get; init; }

    public required IReadOnlyList<string> Warnings { get; init; }
    public required IReadOnlyList<string> Errors { get; init; }
    public required IReadOnlyDictionary<string, object> Results { get; init; }
}

/// <summary>
/// Runs a scan session's authorized profiles by delegating to whichever collectors are registered for
/// each profile. The orchestrator's core job is: call collectors' common interface, collect each result,
/// and handle warnings/errors/partial-scan states — never implement collector logic inline and never
/// touch the network.
///
/// System-level info an orchestrator should not read itself (running as Administrator) is injected via
/// ScanRunRequest rather than read inside this class, to keep Core testable with stubbed collectors.
/// </summary>
public sealed class ScanOrchestrator
{
    private readonly IReadOnlyDictionary<ScanProfile, IReadOnlyList<ICollector>> _collectorsByProfile;
    private readonly ISanitizedLogger _logger;
    private readonly TimeProvider _timeProvider;

    public ScanOrchestrator(
        IReadOnlyDictionary<ScanProfile, IReadOnlyList<ICollector>> collectorsByProfile,
        ISanitizedLogger logger,
        TimeProvider? timeProvider = null)
    {
        _collectorsByProfile = collectorsByProfile;
        _logger = logger;
        _timeProvider = timeProvider ?? TimeProvider.System;
    }

    /// <summary>
    /// <paramref name="onProgress"/> is invoked as (phase, currentCollectorName, percentComplete 0-100)
    /// when each collector starts, and with an empty collector name whenever a collector reports progress.
    /// </summary>
    public async Task<ScanRunResult> RunAsync(ScanRunRequest request, Action<string, string, int>? onProgress, CancellationToken cancellationToken)
    {
        DateTimeOffset startedAt = _timeProvider.GetUtcNow();
        var warnings = new List<string>();
        var errors = new List<string>();
        var completedTypes = new HashSet<string>();
        var failedTypes = new HashSet<string>();
        var completedProfileWireValues = new List<string>();
        var failedProfileWireValues = new List<string>();
        var results = new Dictionary<string, object>();

        // Reconcile the requested profiles against what the server currently authorizes (a check-in
        // may have revoked some mid-session). Anything not authorized is skipped with a warning rather
        // than failing the whole run.
        var authorized = new HashSet<ScanProfile>(request.AuthorizedScanProfiles);
        var profilesToRun = new List<ScanProfile>();
        // Requested duplicates are kept, so a profile asked for twice runs twice.
        foreach (ScanProfile profile in request.ProfilesToRun)
        {
            if (!authorized.Contains(profile))
            {
                string skippedReason = $"Profile '{profile}' was requested but is not in this session's authorized_scan_profiles — skipping.";
                warnings.Add(skippedReason);
                _logger.Warn(nameof(ScanOrchestrator), "PROFILE_NOT_AUTHORIZED", skippedReason, request.Session.ScanSessionId);
                continue;
            }

            // Location-scope sessions may not run any device-scope profile — the orchestrator
            // re-checks rather than trusting whatever caller constructed a ScanRunRequest.
            if (request.Session.ScanScope == ScanScope.Location
                && ScanProfileScope.ScopeOf(profile) == ScanScope.Device)
            {
                string refusedReason = $"Profile '{profile}' is device-scope but the session's granted scope is 'location' — refusing to run it.";
                errors.Add(refusedReason);
                _logger.Error(nameof(ScanOrchestrator), "PROFILE_SCOPE_MISMATCH", refusedReason, request.Session.ScanSessionId);
                continue;
            }

            profilesToRun.Add(profile);
        }

        var scanContext = new ScanContext
        {
            ScanSessionId = request.Session.ScanSessionId,
            AssessmentId = request.Session.AssessmentId,
            AssessmentLocationId = request.Session.AssessmentLocationId ?? string.Empty,
            ScanScope = request.Session.ScanScope,
            CollectionSource = request.Session.CollectionSource,
            RunningElevated = request.RunningElevated,
            CancellationToken = cancellationToken,
            WorkingDirectory = request.WorkingDirectory,
            ReportProgress = onProgress is null ? null : (phase, pct) => onProgress(phase, string.Empty, pct),
        };

        foreach (ScanProfile profile in profilesToRun)
        {
            // Several profiles can map to one scan type, and that type can then show up as both
            // completed and failed.
            string scanType = ScanProfileType.ScanTypeOf(profile);
            if (!_collectorsByProfile.TryGetValue(profile, out IReadOnlyList<ICollector>? collectors) || collectors.Count == 0)
            {
                // No collector registered for this profile — skipped with a warning, not an error.
                string missingReason = $"No collectors are registered yet for profile '{profile}'.";
                warnings.Add(missingReason);
                _logger.Warn(nameof(ScanOrchestrator), "NO_COLLECTORS_REGISTERED", missingReason, request.Session.ScanSessionId);
                continue;
            }

            foreach (ICollector collector in collectors)
            {
                // A collector turns its own cancellation into a failed result, so the request is
                // checked here too; otherwise a cancelled scan would end as an ordinary result.
                cancellationToken.ThrowIfCancellationRequested();
                onProgress?.Invoke(profile.ToString(), collector.Metadata.CollectorName, 0);
                _logger.Info(nameof(ScanOrchestrator), "COLLECTOR_START", $"Starting {collector.Metadata.CollectorName}.", request.Session.ScanSessionId);

                // A collector that hangs (e.g. a WMI or RDP-style query that never returns) must not
                // wedge the whole session — the caller's CancellationToken covers user-requested
                // cancellation, but nothing else did. This puts a hard ceiling of 4x the collector's
                // own declared ExpectedDuration (or 60s, whichever is larger, to avoid misfiring on
                // genuinely fast collectors) around each RunAsync call.
                //
                // Known limitation: a raw Task.WhenAny + Task.Delay race does NOT cancel the losing
                // task — this abandons the collector's task and moves on, leaving its underlying work
                // (if truly non-cancellable) to run to completion in the background.
                TimeSpan timeout = TimeSpan.FromSeconds(Math.Max(collector.Metadata.ExpectedDuration.TotalSeconds * 4, 60));
                // Started on the thread pool: a collector that works synchronously would otherwise
                // hold the caller's (UI) thread and finish before the race below could begin.
                Task<CollectorResult> collectorTask = Task.Run(() => collector.RunAsync(scanContext));
                // The delay shares the caller's token, so cancellation also finishes this task and
                // wins the race.
                Task timeoutTask = Task.Delay(timeout, cancellationToken);
                CollectorResult result;

                if (await Task.WhenAny(collectorTask, timeoutTask) == timeoutTask)
                {
                    // User-requested cancellation (not a per-collector timeout) should propagate as
                    // the cancellation it is, not be misreported as a silent hang.
                    cancellationToken.ThrowIfCancellationRequested();

                    string timeoutError = $"Collector '{collector.Metadata.CollectorName}' did not complete within {timeout.TotalSeconds:F0}s " +
                        $"(4x its declared ExpectedDuration of {collector.Metadata.ExpectedDuration.TotalSeconds:F0}s) and was abandoned by the orchestrator. " +
                        "Its background work may continue running to completion rather than being forcibly terminated.";
                    errors.Add(timeoutError);
                    failedTypes.Add(scanType);
                    failedProfileWireValues.Add(ScanProfileWireMapping.ToWireValue(profile));
                    _logger.Error(nameof(ScanOrchestrator), "COLLECTOR_TIMEOUT", timeoutError, request.Session.ScanSessionId);
                    continue;
                }

                try
                {
                    // Awaiting the finished task rethrows the collector's own exception, including
                    // one thrown synchronously from RunAsync that was captured in the task.
                    result = await collectorTask;
                }
                catch (Exception ex)
                {
                    string crashError = $"Collector '{collector.Metadata.CollectorName}' threw an unhandled exception: {ex.Message}";
                    errors.Add(crashError);
                    failedTypes.Add(scanType);
                    failedProfileWireValues.Add(ScanProfileWireMapping.ToWireValue(profile));
                    _logger.Error(nameof(ScanOrchestrator), "COLLECTOR_UNHANDLED_EXCEPTION", crashError, request.Session.ScanSessionId, ex);
                    continue;
                }

                switch (result.Status)
                {
                    case CollectorStatus.Completed:
                    case CollectorStatus.CompletedWithWarnings:
                        // Partial results count as "collected with warnings" — completed here rather
                        // than failed, with the warnings recorded separately below so the operator
                        // still sees what was incomplete.
                        completedTypes.Add(scanType);
                        completedProfileWireValues.Add(ScanProfileWireMapping.ToWireValue(profile));
                        // Results are keyed by scan type, so a later collector with the same scan
                        // type overwrites an earlier one's data; null data is stored as an empty
                        // object.
                        results[scanType] = result.Data ?? new object();
                        break;
                    // Any status other than these three leaves the profile in neither list, but
                    // its warnings and errors are still recorded.
                    case CollectorStatus.Failed:
                        failedTypes.Add(scanType);
                        failedProfileWireValues.Add(ScanProfileWireMapping.ToWireValue(profile));
                        break;
                }

                // Warnings and errors are gathered whatever the status, so a failed collector's
                // reasons still reach the operator.
                foreach (CollectorWarning warning in result.Warnings)
                {
                    warnings.Add($"{collector.Metadata.CollectorName}: {warning.Message}");
                }

                foreach (CollectorError error in result.Errors)
                {
                    errors.Add($"{collector.Metadata.CollectorName}: {error.Message}");
                }
            }
        }

        DateTimeOffset completedAt = _timeProvider.GetUtcNow();

        return new ScanRunResult
        {
            StartedAt = startedAt,
            CompletedAt = completedAt,
            ScanTypesCompleted = completedTypes.ToArray(),
            ScanTypesFailed = failedTypes.ToArray(),
            // Distinct because a profile served by several collectors, or requested more than once,
            // would otherwise appear more than once.
            AuthorizedProfilesCompleted = completedProfileWireValues.ToHashSet().ToArray(),
            AuthorizedProfilesFailed = failedProfileWireValues.ToHashSet().ToArray(),
            Warnings = warnings,
            Errors = errors,
            Results = results,
        };
    }
}
