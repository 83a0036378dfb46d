/*
 * Runs the upload recovery coordinator against the mock scanner API, with each session's token
 * stored in a real session folder under the fixture's temporary root. The tests cover four cases.
 * A fresh upload must yield a receipt and leave no folder. A rejection that retrying cannot fix
 * must keep state and token without asking for a retry. After a transport failure,
 * upload_state.json keeps its idempotency key, and RecoverPendingUploadsAsync resends the upload
 * or cleans up the session. TransportFailingApi sits between coordinator and mock to lose either
 * the request or the answer.
 */
using PelbeNia.Scanner.Api.Mock;
using PelbeNia.Scanner.Contracts.Api;
using PelbeNia.Scanner.Contracts.Payload;
using PelbeNia.Scanner.Contracts.Session;
using PelbeNia.Scanner.Logging;
using PelbeNia.Scanner.Storage;
using PelbeNia.Scanner.Tests.Support;
using PelbeNia.Scanner.Upload;

namespace PelbeNia.Scanner.Tests.Upload;

using DeviceIdentity = PelbeNia.Scanner.Contracts.Payload.DeviceIdentity;

/// <summary>
/// Joining the session-root collection keeps session folders under the temporary data folder. xUnit
/// does not run this class in parallel with other classes in the collection.
/// </summary>
[Collection(SessionRootCollection.Name)]
public sealed class UploadRecoveryCoordinatorTests
{
    /// <summary>
    /// xUnit creates a new instance per test, so each test starts with an empty log.
    /// </summary>
    private readonly ListLogger _logger = new();

    /// <summary>
    /// Builds a device-scope payload with an identity, which the fresh-upload test shows is
    /// accepted. It is internal so other test classes can build the same payload.
    /// </summary>
    internal static AssessmentData Payload(string scanSessionId, DeviceIdentity? identity = null) => new()
    {
        SchemaVersion = "1.0",
        ScannerVersion = "2.0.4",
        ScanSessionId = scanSessionId,
        ScanScope = ScanScope.Device,
        CollectionSource = CollectionSource.CustomerDevice,
        CreateCustomerDevice = true,
        DeviceIdentity = identity ?? new DeviceIdentity { FingerprintHash = new string('a', 64), FingerprintVersion = "1" },
        DiskSpace = new Dictionary<string, object> { ["volumes"] = Array.Empty<object>() },
    };

    /// <summary>
    /// Each call builds a new coordinator over the given API. State carries between calls only
    /// through the session folder on disk and the mock's own memory.
    /// </summary>
    private UploadRecoveryCoordinator Coordinator(IScannerApiClient api) =>
        new(api, new UploadService(api, _logger), new ProductionSessionDirectoryProvider(false), _logger, new LogSanitizer());

    /// <summary>Authorizes a session on the mock and keeps its token in its session folder, as MainViewModel does.</summary>
    private static async Task<(string ScanSessionId, string Token, string Directory)> AuthorizedSessionAsync(MockScannerApiClient api)
    {
        var grant = await MockSessions.AuthorizeAsync(api);
        var directory = SessionPaths.GetSessionDirectory(grant.ScanSessionId!, elevated: false);
        // Stores the token with the expiry the mock granted, so later LoadIfValid calls follow the
        // mock's clock.
        new ProtectedTokenStore().Save(directory, grant.UploadToken!, grant.UploadTokenExpiresAt!.Value);
        return (grant.ScanSessionId!, grant.UploadToken!, directory);
    }

    [Fact]
    public async Task A_fresh_upload_gets_a_receipt_and_removes_the_token_and_the_session_folder()
    {
        var api = new MockScannerApiClient();
        var (id, token, directory) = await AuthorizedSessionAsync(api);

        var result = await Coordinator(api).UploadAsync(directory, id, token, Payload(id));

        Assert.True(result.Success, result.FailureReason);
        Assert.NotNull(result.ReceiptId);
        Assert.False(Directory.Exists(directory));
        // Querying the mock by receipt confirms that the server recorded the upload, not only that
        // the client reported success.
        var status = await api.GetUploadStatusAsync(new GetUploadStatusRequest { ScanSessionId = id, ReceiptId = result.ReceiptId }, CancellationToken.None);
        Assert.Equal(SessionStatus.AssessmentUploaded, status.SessionStatus);
    }

    [Fact]
    public async Task Rejections_that_a_retry_cannot_fix_are_not_retried()
    {
        // The mock reads time from this clock, so the test can push a token past expiry without
        // waiting.
        var clock = new ManualClock();
        var api = new MockScannerApiClient(clock);
        var (id, token, directory) = await AuthorizedSessionAsync(api);
        // Device scope with no DeviceIdentity fails validation, and retrying cannot change that.
        var invalid = new AssessmentData { SchemaVersion = "1.0", ScannerVersion = "2.0.4", ScanSessionId = id, ScanScope = ScanScope.Device };

        var refused = await Coordinator(api).UploadAsync(directory, id, token, invalid);

        Assert.False(refused.Success);
        Assert.False(refused.RetryRequired);
        Assert.Contains("device_identity is required", refused.FailureReason);
        // A rejection that is not retried still keeps upload_state.json and a valid token in the
        // folder.
        Assert.True(File.Exists(Path.Combine(directory, "upload_state.json")));
        Assert.Equal(token, new ProtectedTokenStore().LoadIfValid(directory, DateTimeOffset.UtcNow));

        // The scenario is queued before the second session is authorized. Moving the clock forward
        // two seconds then makes that upload find its token expired.
        api.EnqueueScenario(MockScenario.UploadTokenExpiredAtUpload);
        var (expiringId, expiringToken, expiringDirectory) = await AuthorizedSessionAsync(api);
        clock.Now += TimeSpan.FromSeconds(2);

        var expired = await Coordinator(api).UploadAsync(expiringDirectory, expiringId, expiringToken, Payload(expiringId));

        Assert.False(expired.Success);
        Assert.False(expired.RetryRequired);
        Assert.Equal("Upload token expired", expired.FailureReason);
        // Both failed uploads leave their folders behind, so the test deletes them itself.
        SessionPaths.DeleteSessionDirectory(id, false);
        SessionPaths.DeleteSessionDirectory(expiringId, false);
    }

    [Fact]
    public async Task Recovery_resends_an_unconfirmed_upload_with_its_idempotency_key_then_removes_the_folder()
    {
        var api = new MockScannerApiClient();
        var (id, token, directory) = await AuthorizedSessionAsync(api);
        // FailBeforeSending throws before forwarding, so the mock never receives this upload and
        // recovery has to send it.
        var broken = new TransportFailingApi(api) { FailBeforeSending = true };

        var interrupted = await Coordinator(broken).UploadAsync(directory, id, token, Payload(id));
        Assert.True(interrupted.RetryRequired);
        // Reads the key the interrupted attempt saved, so the replay below can show that recovery
        // sent the upload under that key.
        var key = JsonFileStore.Load<UploadStateSnapshot>(Path.Combine(directory, "upload_state.json"))!.IdempotencyKey;

        await Coordinator(api).RecoverPendingUploadsAsync();

        Assert.False(Directory.Exists(directory));
        // A replay with the saved key reports AlreadyProcessed even though the hash "x" differs.
        // This proves recovery committed the upload under that idempotency key.
        var replay = await api.CompleteUploadAsync(new CompleteUploadRequest { UploadToken = token, IdempotencyKey = key, ContentHash = "x", AssessmentData = Payload(id) }, CancellationToken.None);
        Assert.True(replay.AlreadyProcessed);
    }

    [Fact]
    public async Task Recovery_removes_an_upload_the_server_already_has_and_discards_one_without_a_token()
    {
        var api = new MockScannerApiClient();
        var committed = await AuthorizedSessionAsync(api);
        // With the defaults (Failing true, FailBeforeSending false) the mock commits the upload
        // and the caller gets an exception, so the folder survives.
        var lostAnswer = new TransportFailingApi(api);
        await Coordinator(lostAnswer).UploadAsync(committed.Directory, committed.ScanSessionId, committed.Token, Payload(committed.ScanSessionId));
        Assert.True(Directory.Exists(committed.Directory));

        var tokenless = await AuthorizedSessionAsync(api);
        // Hand-written state with its token then deleted gives a pending upload that recovery has
        // no token to send.
        JsonFileStore.Save(Path.Combine(tokenless.Directory, "upload_state.json"),
            new UploadStateSnapshot { ScanSessionId = tokenless.ScanSessionId, IdempotencyKey = "k", ContentHash = "h" });
        new ProtectedTokenStore().Delete(tokenless.Directory);

        // Failing false forwards every call and only counts uploads. Zero calls shows recovery
        // resent neither folder.
        var counting = new TransportFailingApi(api) { Failing = false };
        await Coordinator(counting).RecoverPendingUploadsAsync();

        Assert.False(Directory.Exists(committed.Directory));
        Assert.False(Directory.Exists(tokenless.Directory));
        Assert.Equal(0, counting.UploadCalls);
        Assert.Contains(_logger.Lines, l => l.Contains("RECOVERY_ALREADY_COMPLETE"));
        Assert.Contains(_logger.Lines, l => l.Contains("RECOVERY_TOKEN_UNAVAILABLE"));
    }

    /// <summary>
    /// Forwards to the mock; an upload's transport fails either before the request reaches the
    /// server or after the server committed it (the answer is lost).
    /// </summary>
    private sealed class TransportFailingApi(IScannerApiClient inner) : IScannerApiClient
    {
        public bool Failing { get; init; } = true;
        public bool FailBeforeSending { get; init; }
        public int UploadCalls { get; private set; }

        /// <summary>
        /// The counter goes up before any throw, so failed attempts are counted too.
        /// </summary>
        public async Task<CompleteUploadResponse> CompleteUploadAsync(CompleteUploadRequest request, CancellationToken cancellationToken)
        {
            UploadCalls++;
            if (Failing && FailBeforeSending) throw new HttpRequestException("connection reset");
            var response = await inner.CompleteUploadAsync(request, cancellationToken);
            // A failing instance throws after the mock has already committed, which simulates a
            // lost answer.
            return Failing ? throw new HttpRequestException("connection reset") : response;
        }

        public Task<CreateDeviceSessionResponse> CreateDeviceSessionAsync(CreateDeviceSessionRequest request, CancellationToken cancellationToken) => inner.CreateDeviceSessionAsync(request, cancellationToken);
        public Task<PollDeviceSessionResponse> PollDeviceSessionAsync(PollDeviceSessionRequest request, CancellationToken cancellationToken) => inner.PollDeviceSessionAsync(request, cancellationToken);
        public Task<CheckInResponse> CheckInAsync(CheckInRequest request, CancellationToken cancellationToken) => inner.CheckInAsync(request, cancellationToken);
        public Task<GetUploadStatusResponse> GetUploadStatusAsync(GetUploadStatusRequest request, CancellationToken cancellationToken) => inner.GetUploadStatusAsync(request, cancellationToken);
    }
}
