/*
 * Runs the scanner's main path against MockScannerApiClient: device authorization, then
 * collection, payload mapping and upload. It also tests how CheckInScheduler handles a refused
 * request and an unreachable backend. The first test chains the steps in the order the product
 * needs. The granted session supplies the session directory and upload token, and the token is
 * saved before collectors run. The run result and the fingerprint then feed the payload that the
 * upload coordinator sends. InstantDelays stands in for waiting, so polling and check-in intervals
 * take no real time.
 */
using PelbeNia.Scanner.Api.Http;
using PelbeNia.Scanner.Api.Mock;
using PelbeNia.Scanner.Authentication;
using PelbeNia.Scanner.Collectors.ExternalIp;
using PelbeNia.Scanner.Collectors.Network;
using PelbeNia.Scanner.Collectors.Pii;
using PelbeNia.Scanner.Collectors.Server;
using PelbeNia.Scanner.Collectors.Wifi;
using PelbeNia.Scanner.Collectors.Workstation;
using PelbeNia.Scanner.Contracts.Api;
using PelbeNia.Scanner.Contracts.Session;
using PelbeNia.Scanner.Core;
using PelbeNia.Scanner.DeviceIdentity;
using PelbeNia.Scanner.Logging;
using PelbeNia.Scanner.Storage;
using PelbeNia.Scanner.Tests.Collectors;
using PelbeNia.Scanner.Tests.Support;
using PelbeNia.Scanner.Upload;

namespace PelbeNia.Scanner.Tests.Core;

using DeviceIdentity = PelbeNia.Scanner.Contracts.Payload.DeviceIdentity;

/// <summary>
/// Tests in one xUnit collection never run in parallel with each other.
/// </summary>
[Collection(SessionRootCollection.Name)]
public sealed class ScanJobTests
{
    [Fact]
    public async Task The_device_scope_job_runs_from_authorization_to_a_receipt()
    {
        var api = new MockScannerApiClient();
        var sanitizer = new LogSanitizer();
        var logger = new ListLogger(sanitizer);
        var auth = new DeviceSessionAuthorizationService(api, logger, sanitizer, new InstantDelays());
        var created = await auth.CreateAsync(new CreateDeviceSessionRequest { ScannerVersion = "2.0.4", SchemaVersionsSupported = ["1.0"] }, CancellationToken.None);
        var outcome = await auth.WaitForAuthorizationAsync(created.DeviceSessionId, created.DeviceCode, created.PollIntervalSeconds, _ => { }, CancellationToken.None);
        var authorized = outcome.Session!;
        var session = authorized.Grant;
        var directory = SessionPaths.GetSessionDirectory(session.ScanSessionId, elevated: false);
        // The token is stored in the session directory before the run.
        new ProtectedTokenStore().Save(directory, session.UploadToken, session.UploadTokenExpiresAt);

        var workstation = new WorkstationCollector(WorkstationCollectorTests.Laptop(), new FakeRegistry(), WorkstationCollectorTests.Software());
        var server = new ServerCollector(WorkstationCollectorTests.Laptop(), new FakeRegistry(), WorkstationCollectorTests.Software());
        // Both collectors read the same fake laptop; the mock grant is expected to authorize only
        // the workstation and server profiles.
        var orchestrator = new ScanOrchestrator(CollectorRegistry.BuildCollectorsByProfile(
            workstation, server, new NetworkCollector(), new WifiCollector(), new ExternalIpCollector(), new PiiDiscoveryCollector()), logger);
        var run = await orchestrator.RunAsync(new ScanRunRequest
        {
            Session = session,
            AuthorizedScanProfiles = authorized.AuthorizedScanProfiles,
            ProfilesToRun = authorized.AuthorizedScanProfiles,
            RunningElevated = false,
            WorkingDirectory = directory,
        }, null, CancellationToken.None);

        Assert.Equal(new[] { "workstation", "server" }, run.ScanTypesCompleted);
        Assert.Empty(run.Errors);

        var fingerprint = new DeviceFingerprintGenerator().Generate(workstation.GatherDeviceIdentityInputs());
        var identity = new DeviceIdentity { FingerprintHash = fingerprint.FingerprintHash, FingerprintVersion = fingerprint.FingerprintVersion, ComputerName = Environment.MachineName };
        var payload = AssessmentDataMapper.Build(session, run, identity, "2.0.4");
        // The workstation inventory travels in the payload's custom data under the key
        // "workstation".
        Assert.IsType<WorkstationInventory>(((Dictionary<string, object>)payload.CustomData!)["workstation"]);
        var coordinator = new UploadRecoveryCoordinator(api, new UploadService(api, logger), new ProductionSessionDirectoryProvider(false), logger, sanitizer);

        var upload = await coordinator.UploadAsync(directory, session.ScanSessionId, session.UploadToken, payload);

        Assert.True(upload.Success, upload.FailureReason);
        Assert.NotNull(upload.ReceiptId);
        // A successful upload deletes the session directory, token file included.
        Assert.False(Directory.Exists(directory));
        // The sanitizing logger must never have written the raw upload token.
        Assert.DoesNotContain(logger.Lines, l => l.Contains(session.UploadToken));
    }

    [Fact]
    public async Task Check_ins_carry_on_after_a_refusal_and_stop_once_the_session_leaves_paired()
    {
        var api = new MockScannerApiClient();
        var grant = await MockSessions.AuthorizeAsync(api);
        var logger = new ListLogger();
        var calls = 0;
        var responses = new List<SessionStatus>();

        // The first request carries a wrong token, so the backend refuses it. The scheduler logs a
        // warning and keeps going, and the refused call produces no response.
        await new CheckInScheduler(api, logger, new InstantDelays()).RunAsync(
            grant.ScanSessionId!,
            intervalSeconds: 30,
            buildRequest: () => new CheckInRequest { UploadToken = ++calls == 1 ? "not-the-token" : grant.UploadToken, ScanSessionId = grant.ScanSessionId },
            onResponse: response =>
            {
                responses.Add(response.SessionStatus);
                // After the first accepted check-in, completing the upload moves the session out
                // of Paired. The next check-in then reports AssessmentUploaded and the scheduler
                // stops, which gives three calls but two responses.
                if (responses.Count == 1)
                {
                    api.CompleteUploadAsync(new CompleteUploadRequest { UploadToken = grant.UploadToken, IdempotencyKey = "k", ContentHash = "h", AssessmentData = Upload.UploadRecoveryCoordinatorTests.Payload(grant.ScanSessionId!) }, CancellationToken.None).Wait();
                }
            },
            CancellationToken.None);

        Assert.Equal(new[] { SessionStatus.Paired, SessionStatus.AssessmentUploaded }, responses);
        Assert.Equal(3, calls);
        Assert.Contains(logger.Lines, l => l.StartsWith("Warning CheckInScheduler"));
        Assert.Contains(logger.Lines, l => l.Contains("CHECK_IN_STOP_REQUESTED"));
    }

    [Fact]
    public async Task A_check_in_that_cannot_reach_the_backend_is_retried_on_the_next_round()
    {
        var calls = 0;
        // The first send throws as if the connection were refused. The second reports a session
        // that is already uploaded, which ends the loop.
        var http = new HttpClient(new FuncHandler(_ => ++calls == 1
            ? throw new HttpRequestException("Connection refused")
            : FuncHandler.Text("{\"success\":true,\"session_status\":\"assessment_uploaded\"}")));
        var logger = new ListLogger();

        await new CheckInScheduler(new HttpScannerApiClient("https://backend.invalid/functions", http), logger, new InstantDelays()).RunAsync(
            "session-1", intervalSeconds: 30, () => new CheckInRequest(), _ => { }, CancellationToken.None);

        // One failed round plus one successful round.
        Assert.Equal(2, calls);
        Assert.Contains(logger.Lines, l => l.Contains("CHECK_IN_UNREACHABLE"));
    }
}
