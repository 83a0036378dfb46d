/*
 * Feeds ScanOrchestrator dictionaries of stub collectors keyed by ScanProfile. It checks how
 * requested profiles are reconciled with the grant and scope, and how collector outcomes become
 * completed and failed scan types. It also checks that collectors run off the caller's thread and
 * that cancellation ends the run. StubCollector wraps a delegate and counts its runs; Returning
 * builds one that reports a fixed status, data and warning. The last test checks
 * AssessmentDataMapper on a hand-built run result, including which payload sections stay null.
 */
using PelbeNia.Scanner.Authentication;
using PelbeNia.Scanner.Collectors.Pii;
using PelbeNia.Scanner.Collectors.Wifi;
using PelbeNia.Scanner.Contracts.Collectors;
using PelbeNia.Scanner.Contracts.Session;
using PelbeNia.Scanner.Core;
using PelbeNia.Scanner.Tests.Support;
using PelbeNia.Scanner.Upload;

namespace PelbeNia.Scanner.Tests.Core;

public sealed class ScanOrchestratorTests
{
    /// <summary>
    /// All stubs share the Wi-Fi metadata, yet the first test expects the scan type "workstation",
    /// so scan type names follow the profile a collector is registered under.
    /// </summary>
    private sealed class StubCollector(Func<ScanContext, Task<CollectorResult>> run) : ICollector
    {
        public int Runs { get; private set; }
        public ICollectorMetadata Metadata { get; } = new WifiCollectorMetadata();

        public Task<CollectorResult> RunAsync(ScanContext context)
        {
            Runs++;
            return run(context);
        }
    }

    /// <summary>
    /// Each call makes a new stub; registering one instance under two profiles is how the duplicate
    /// test is set up.
    /// </summary>
    private static StubCollector Returning(CollectorStatus status, object? data = null, string? warning = null) => new(_ => Task.FromResult(new CollectorResult
    {
        CollectorName = "Stub",
        CollectorVersion = "1",
        Status = status,
        StartedAt = DateTimeOffset.UtcNow,
        CompletedAt = DateTimeOffset.UtcNow,
        DurationMs = 0,
        Data = data,
        Warnings = warning is null ? [] : [new CollectorWarning { Code = "w", Message = warning }],
    }));

    /// <summary>
    /// Scope drives the other fields: only location scope gets a location id, and only device scope
    /// is a customer device that asks for a customer device record.
    /// </summary>
    internal static AuthorizedScanSessionGrant Grant(ScanScope scope) => new()
    {
        ScanSessionId = "session-1",
        AssessmentId = "assessment-1",
        AssessmentLocationId = scope == ScanScope.Location ? "location-1" : null,
        ScanScope = scope,
        CollectionSource = scope == ScanScope.Device ? CollectionSource.CustomerDevice : CollectionSource.TechnicianDevice,
        CreateCustomerDevice = scope == ScanScope.Device,
        TenantDisplayName = "MSP",
        CustomerDisplayName = "Customer",
        ConsentVersion = "1.0",
        ConsentText = "text",
        UploadToken = "token",
        UploadTokenExpiresAt = DateTimeOffset.UtcNow.AddHours(1),
        CheckInIntervalSeconds = 30,
    };

    /// <summary>
    /// Authorized and requested profiles are passed separately, so a test can request more than the
    /// grant allows.
    /// </summary>
    private static Task<ScanRunResult> RunAsync(Dictionary<ScanProfile, IReadOnlyList<ICollector>> collectors, ScanScope scope, ScanProfile[] authorized, ScanProfile[] requested, CancellationToken ct = default) =>
        new ScanOrchestrator(collectors, new ListLogger()).RunAsync(new ScanRunRequest
        {
            Session = Grant(scope),
            AuthorizedScanProfiles = authorized,
            ProfilesToRun = requested,
            RunningElevated = false,
            WorkingDirectory = Path.GetTempPath(),
        }, null, ct);

    [Fact]
    public async Task Requested_profiles_are_reconciled_with_the_grant_and_the_scope()
    {
        var server = Returning(CollectorStatus.Completed, new object());
        var collectors = new Dictionary<ScanProfile, IReadOnlyList<ICollector>>
        {
            [ScanProfile.WorkstationStandard] = [Returning(CollectorStatus.Completed, new object())],
            [ScanProfile.ServerStandard] = [server],
        };

        var device = await RunAsync(collectors, ScanScope.Device,
            [ScanProfile.WorkstationStandard, ScanProfile.NetworkDiscovery],
            [ScanProfile.WorkstationStandard, ScanProfile.ServerStandard, ScanProfile.NetworkDiscovery]);

        // ServerStandard was requested but not authorized, so its collector never runs.
        Assert.Equal(0, server.Runs);
        Assert.Contains(device.Warnings, w => w.Contains("'ServerStandard' was requested but is not in this session's authorized_scan_profiles"));
        // NetworkDiscovery is authorized but has no collectors registered, which yields a warning,
        // not an error.
        Assert.Contains(device.Warnings, w => w.Contains("No collectors are registered yet for profile 'NetworkDiscovery'"));
        Assert.Equal(new[] { "workstation" }, device.ScanTypesCompleted);

        var location = await RunAsync(collectors, ScanScope.Location, [ScanProfile.WorkstationStandard], [ScanProfile.WorkstationStandard]);
        // Under location scope the workstation profile is refused with an error, and nothing
        // completes.
        Assert.Contains(location.Errors, e => e.Contains("device-scope but the session's granted scope is 'location'"));
        Assert.Empty(location.ScanTypesCompleted);
    }

    [Fact]
    public async Task Collector_outcomes_decide_completed_and_failed_and_duplicates_are_reported_once()
    {
        var wifi = Returning(CollectorStatus.CompletedWithWarnings, new { snapshot = 1 }, "no BSS list");
        var collectors = new Dictionary<ScanProfile, IReadOnlyList<ICollector>>
        {
            [ScanProfile.WifiSnapshot] = [wifi],
            [ScanProfile.WifiWalkthrough] = [wifi],
            [ScanProfile.ExternalIpDetection] = [new StubCollector(_ => Task.FromException<CollectorResult>(new InvalidOperationException("boom")))],
            [ScanProfile.NetworkDiscovery] = [Returning(CollectorStatus.Failed)],
        };
        // WifiSnapshot appears twice and both Wi-Fi profiles share one stub. The expected result
        // lists "wifi" once and each profile once.
        ScanProfile[] profiles = [ScanProfile.WifiSnapshot, ScanProfile.WifiSnapshot, ScanProfile.WifiWalkthrough, ScanProfile.ExternalIpDetection, ScanProfile.NetworkDiscovery];

        var result = await RunAsync(collectors, ScanScope.Location, profiles, profiles);

        // CompletedWithWarnings counts as completed; a thrown exception and a Failed status both
        // count as failed.
        Assert.Equal(new[] { "wifi" }, result.ScanTypesCompleted);
        Assert.Equal(new[] { "wifi_snapshot", "wifi_walkthrough" }, result.AuthorizedProfilesCompleted);
        Assert.Equal(new[] { "external_ip", "network" }, result.ScanTypesFailed);
        Assert.Contains(result.Errors, e => e.Contains("threw an unhandled exception: boom"));
        Assert.Contains("Wifi: no BSS list", result.Warnings);
        Assert.True(result.Results.ContainsKey("wifi"));
        // A failed collector leaves no entry in Results, even though its profile is listed as
        // failed.
        Assert.False(result.Results.ContainsKey("network"));
    }

    [Fact]
    public async Task A_collector_that_works_synchronously_leaves_the_callers_thread_free()
    {
        using var release = new ManualResetEventSlim();
        var completed = Returning(CollectorStatus.Completed, new object());
        // The stub blocks synchronously before returning. The wait is capped at ten seconds so the
        // test still ends if the collector runs inline.
        var blocking = new StubCollector(context => { release.Wait(TimeSpan.FromSeconds(10)); return completed.RunAsync(context); });
        var collectors = new Dictionary<ScanProfile, IReadOnlyList<ICollector>> { [ScanProfile.WorkstationStandard] = [blocking] };

        var run = RunAsync(collectors, ScanScope.Device, [ScanProfile.WorkstationStandard], [ScanProfile.WorkstationStandard]);

        // The task must still be incomplete here, which shows RunAsync returned before the blocked
        // collector finished.
        Assert.False(run.IsCompleted);
        release.Set();
        Assert.Equal(new[] { "workstation" }, (await run).ScanTypesCompleted);
    }

    [Fact]
    public async Task Cancellation_propagates_out_of_the_run()
    {
        using var cts = new CancellationTokenSource();
        // Cancelled while the first collector runs, which, like CollectorBase, reports rather than throws.
        var swallowing = new StubCollector(_ => { cts.Cancel(); return Task.FromResult(new CollectorResult { CollectorName = "Stub", CollectorVersion = "1", Status = CollectorStatus.Failed, StartedAt = default, CompletedAt = default, DurationMs = 0 }); });
        // Its task never completes, so running it would hang the test. Zero runs shows the
        // orchestrator checked the token after the first collector.
        var hanging = new StubCollector(_ => new TaskCompletionSource<CollectorResult>().Task);
        var collectors = new Dictionary<ScanProfile, IReadOnlyList<ICollector>> { [ScanProfile.WifiSnapshot] = [swallowing], [ScanProfile.NetworkDiscovery] = [hanging] };
        ScanProfile[] profiles = [ScanProfile.WifiSnapshot, ScanProfile.NetworkDiscovery];

        // ThrowsAnyAsync also accepts types derived from OperationCanceledException, such as
        // TaskCanceledException.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => RunAsync(collectors, ScanScope.Location, profiles, profiles, cts.Token));
        Assert.Equal(0, hanging.Runs);
    }

    [Fact]
    public async Task The_mapper_puts_each_result_in_its_section_and_leaves_empty_ones_out()
    {
        // A real PII collector result gives the mapper a typed inventory to place.
        var pii = await new PiiDiscoveryCollector().RunAsync(TestContexts.Device());
        var run = new ScanRunResult
        {
            StartedAt = DateTimeOffset.UtcNow.AddMinutes(-1),
            CompletedAt = DateTimeOffset.UtcNow,
            ScanTypesCompleted = ["wifi", "pii"],
            ScanTypesFailed = ["network"],
            AuthorizedProfilesCompleted = ["wifi_snapshot"],
            AuthorizedProfilesFailed = ["network_discovery"],
            Warnings = ["w"],
            Errors = ["e"],
            Results = new Dictionary<string, object> { ["wifi"] = new { has_wireless_interface = false }, ["pii"] = pii.Data! },
        };

        // The device identity is null, as it would be for a location scan.
        var payload = AssessmentDataMapper.Build(Grant(ScanScope.Location), run, null, "2.0.4");

        Assert.Equal("1.0", payload.SchemaVersion);
        Assert.Equal("location-1", payload.AssessmentLocationId);
        // Wi-Fi data is nested under its scan type key inside NetworkInfo.
        Assert.Equal(new[] { "wifi" }, ((Dictionary<string, object>)payload.NetworkInfo!).Keys);
        Assert.IsType<PiiDiscoveryInventory>(payload.PiiScan);
        Assert.Null(payload.SecurityPosture);
        Assert.Null(payload.DiskSpace);
        // Sections with no result stay null rather than empty.
        Assert.Null(payload.CustomData);
        Assert.Equal(new[] { "network_discovery" }, payload.AuthorizedProfilesFailed);
        Assert.True(PayloadValidator.Validate(payload).IsValid);
    }
}
