using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using PelbeNia.Scanner.Contracts.Api;
using PelbeNia.Scanner.Contracts.Payload;
using PelbeNia.Scanner.Contracts.Session;

namespace PelbeNia.Scanner.Api.Mock;

/// <summary>
/// A scripted, in-memory <see cref="IScannerApiClient"/> for tests (no network).
/// </summary>
/// <remarks>
/// <para>
/// By default it is the SUCCESS path: enqueue a <see cref="MockScenario"/>, then a scan run consuming
/// it behaves as scripted. Default scenario is <see cref="MockScenario.DeviceScanSuccess"/> (a
/// workstation-standard/server-standard assessment); <see cref="MockScenario.LocationScanSuccess"/>
/// returns a location-scoped, network/Wi-Fi-only assessment instead.
/// <see cref="MockScenario.UploadTokenExpiredAtUpload"/>, <see cref="MockScenario.Denied"/>,
/// <see cref="MockScenario.ExpiresBeforeAuthorization"/>, and
/// <see cref="MockScenario.GrantNotReadyThenAuthorized"/> exercise the corresponding error/denial paths.
/// </para>
/// <para>Enforced here:</para>
/// <list type="bullet">
///   <item><description><c>minimum_scanner_version</c> — rejection when the reported version is older,
///   and <c>schema_versions_supported</c> negotiation against the supported schema version.</description></item>
///   <item><description>Structural validation of the uploaded <c>assessment_data</c> (missing
///   <c>assessment_data</c>, wrong <c>schema_version</c>, missing <c>scanner_version</c> or
///   <c>scan_session_id</c>, a present but non-object v1 optional section).</description></item>
///   <item><description>Idempotency replay keyed on the <c>idempotency_key</c> (same key replays the
///   original success; a different key against an already-consumed token is rejected).</description></item>
///   <item><description>Upload token expiry and single use, the <c>session_mismatch</c> on check-in,
///   and the poll states (pending/authorized/denied/expired).</description></item>
/// </list>
/// <para>Not enforced: comparing the request body's SHA-256 to <c>content_hash</c> (the mock only
/// records whether a content hash was sent and reports that as <c>hash_verified</c>), and
/// item-level/payload-size validation.</para>
/// <para>Sessions and queued scenarios live in per-instance
/// <see cref="ConcurrentDictionary{TKey,TValue}"/>/<see cref="ConcurrentQueue{T}"/> fields (unbounded
/// growth over a long-lived instance), and <see cref="FindSessionByUploadToken"/> does a linear scan over
/// the session dictionary rather than maintaining a token-hash index.</para>
/// </remarks>
public sealed class MockScannerApiClient : IScannerApiClient
{
    /// <summary>
    /// Minimum/latest supported scanner version reported by this mock's responses.
    /// </summary>
    private const string MinimumScannerVersion = "1.0.0";
    private const string LatestScannerVersion = "1.0.0";
    private const string SupportedSchemaVersion = "1.0";
    private const string ConsentVersionConst = "1.0";
    private const int CheckInIntervalSecondsConst = 30;
    /// <summary>
    /// ExpiresIn is counted down as 899 - PollCount * 3 on pending polls. For example, after 10
    /// polls it reports 869, floored at 0.
    /// </summary>
    private const int ExpiresInAtCreation = 899; // close enough to 900.
    private const int PollIntervalSecondsConst = 3;
    /// <summary>
    /// The 32 characters omit I, O, 0 and 1, which are easily confused when a code is typed by
    /// hand.
    /// </summary>
    private const string UserCodeAlphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";

    private readonly TimeProvider _timeProvider;
    private readonly int _maxPollsPerSession;

    // ConcurrentDictionary rather than a plain Dictionary: nothing prevents two runs against the
    // same mock instance from overlapping, so unsynchronized Dictionary access (both TryGetValue reads
    // AND the create-session inserts below) would be a real cross-thread hazard.
    private readonly ConcurrentDictionary<string, MockSessionState> _sessionsByDeviceSessionId = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, MockSessionState> _sessionsByScanSessionId = new(StringComparer.Ordinal);

    // Enqueued-but-not-yet-consumed scenarios, picked up by the next CreateDeviceSessionAsync call
    // (so each enqueued scenario gets its own self-contained session/codes, not a shared pool).
    private readonly ConcurrentQueue<(MockScenario Scenario, int PollsUntilResolved)> _pendingScenarios = new();

    /// <summary>
    /// Baked-in consent text.
    /// </summary>
    private const string ConsentTextV1 =
        "This tool collects technical inventory and configuration data from this computer and network for the "
        + "purpose of an IT assessment authorized by your organization. It does not transmit personal file contents. "
        + "Collection is performed under the direction of your managed service provider.";

    public MockScannerApiClient(TimeProvider? timeProvider = null, int maxPollsPerSession = 1200)
    {
        if (maxPollsPerSession <= 0) throw new ArgumentOutOfRangeException(nameof(maxPollsPerSession), "must be positive.");
        _timeProvider = timeProvider ?? TimeProvider.System;
        _maxPollsPerSession = maxPollsPerSession;
    }

    /// <summary>
    /// Queues a scenario for the next <see cref="CreateDeviceSessionAsync"/> call. Tests that don't
    /// enqueue anything get <see cref="MockScenario.DeviceScanSuccess"/> by default.
    /// </summary>
    /// <param name="scenario">The scenario to run.</param>
    /// <param name="pollsUntilResolved">
    /// How many non-terminal polls to return before the scenario's terminal outcome (for
    /// <see cref="MockScenario.GrantNotReadyThenAuthorized"/>, the poll count at which it surfaces
    /// the transient <c>grant_not_ready</c> error instead of <c>authorized</c>).
    /// </param>
    public void EnqueueScenario(MockScenario scenario, int pollsUntilResolved = 1)
    {
        if (pollsUntilResolved < 1) throw new ArgumentOutOfRangeException(nameof(pollsUntilResolved), "must be >= 1.");
        _pendingScenarios.Enqueue((scenario, pollsUntilResolved));
    }

    public Task<CreateDeviceSessionResponse> CreateDeviceSessionAsync(CreateDeviceSessionRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);

        // Reject an older-than-minimum scanner version outright.
        if (request.ScannerVersion is not null && string.CompareOrdinal(request.ScannerVersion, MinimumScannerVersion) < 0)
        {
            throw new ScannerApiException(
                "scanner_version_unsupported",
                $"Scanner version '{request.ScannerVersion}' is older than the minimum supported version "
                + $"'{MinimumScannerVersion}' (scanner_compatibility_status=unsupported, "
                + $"minimum_scanner_version={MinimumScannerVersion}, latest_scanner_version={LatestScannerVersion}).");
        }

        // Schema negotiation: reject when the request only offers schema versions other than
        // SupportedSchemaVersion.
        if (request.SchemaVersionsSupported is not null && !request.SchemaVersionsSupported.Contains(SupportedSchemaVersion))
        {
            throw new ScannerApiException(
                "schema_version_unsupported",
                $"None of the supplied schema_versions_supported include the supported version '{SupportedSchemaVersion}' "
                + $"(supported_schema_version={SupportedSchemaVersion}).");
        }

        var scenario = MockScenario.DeviceScanSuccess;
        var pollsUntilResolved = 1;
        // Dequeuing here ties each enqueued scenario to exactly one session. With nothing queued,
        // the default is DeviceScanSuccess resolving on the first poll.
        if (_pendingScenarios.TryDequeue(out var pending))
        {
            scenario = pending.Scenario;
            pollsUntilResolved = pending.PollsUntilResolved;
        }

        var deviceSessionId = GenerateObjectId();
        var deviceCode = GenerateOpaqueToken();
        // Only the hash of the device code is stored. The raw code exists only in this response,
        // so a later poll must present it to be matched.
        var deviceCodeHash = HashSecret(deviceCode);
        var userCode = GenerateUserCode();

        var session = BuildSessionState(scenario, pollsUntilResolved, deviceSessionId, deviceCodeHash);
        // Both indexes point at the same state object, so updates made via poll and via
        // upload-status lookups are seen by both.
        _sessionsByDeviceSessionId[deviceSessionId] = session;
        _sessionsByScanSessionId[session.ScanSessionId] = session;

        var response = new CreateDeviceSessionResponse
        {
            Success = true,
            DeviceSessionId = deviceSessionId,
            DeviceCode = deviceCode,
            UserCode = userCode,
            VerificationUri = "https://app.pelbenia.example/authorize-scanner",
            VerificationUriComplete = "https://app.pelbenia.example/authorize-scanner?code=" + userCode,
            ExpiresIn = ExpiresInAtCreation,
            PollIntervalSeconds = PollIntervalSecondsConst,
        };

        return Task.FromResult(response);
    }

    public Task<PollDeviceSessionResponse> PollDeviceSessionAsync(PollDeviceSessionRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);

        if (!_sessionsByDeviceSessionId.TryGetValue(request.DeviceSessionId, out var session))
        {
            throw new ScannerApiException("session_not_found", $"No device session found for device_session_id '{request.DeviceSessionId}'.");
        }

        // This runs before the lock and before PollCount is incremented. A wrong device code
        // throws without consuming a poll or counting toward the rate limit.
        if (!FixedTimeEquals(HashSecret(request.DeviceCode), session.DeviceCodeHash))
        {
            throw new ScannerApiException("device_code_invalid", "The supplied device_code does not match this device_session_id.");
        }

        // Serialize the poll-count increment AND the phase decision on the same session's state:
        // Poll is a cheap in-memory dictionary read + a few field reads/writes.
        lock (session)
        {
            // The count is incremented before the checks, so the first poll sees 1. With
            // pollsUntilResolved = 1 the first poll already resolves, and with 3, polls 1 and 2
            // return pending.
            session.PollCount++;

            // Once the limit is exceeded, every later poll also throws, because the count keeps
            // growing.
            if (session.PollCount > _maxPollsPerSession)
            {
                throw new ScannerApiException("rate_limited", $"More than {_maxPollsPerSession} polls against this device session.");
            }

            var now = _timeProvider.GetUtcNow();

            // Still waiting on the technician's approval.
            if (session.PollCount < session.PollsUntilResolved)
            {
                return Task.FromResult(new PollDeviceSessionResponse
                {
                    Success = true,
                    Status = DeviceSessionStatus.AuthorizationPending,
                    ExpiresIn = Math.Max(ExpiresInAtCreation - session.PollCount * PollIntervalSecondsConst, 0),
                });
            }

            // Denied and ExpiresBeforeAuthorization throw on every poll from the resolving one on;
            // they never reach the authorized branch.
            switch (session.Scenario)
            {
                case MockScenario.Denied:
                    throw new ScannerApiException("authorization_denied", "The technician denied this scan authorization request.");

                case MockScenario.ExpiresBeforeAuthorization:
                    throw new ScannerApiException("session_expired", "The 15-minute device_code/user_code window elapsed before approval.");

                // This throws only on the exact resolving poll. The next poll has PollCount
                // greater than PollsUntilResolved, falls through and authorizes.
                case MockScenario.GrantNotReadyThenAuthorized when session.PollCount == session.PollsUntilResolved:
                    throw new ScannerApiException("grant_not_ready", "Approved, but the linked pairing is not ready yet (rare race) — retry the poll.");
            }

            // Authorized. The upload token is minted lazily on the first authorized poll (and only
            // the hash is stored) so Cancel-before-authorize never produces a usable token; the raw
            // token is handed out only once.
            return Task.FromResult(BuildAuthorizedResponse(session, now));
        }
    }

    /// <summary>
    /// "Check in after the device-code grant is authorized and before upload".
    /// <paramref name="request"/>'s <see cref="CheckInRequest.UploadToken"/> is the credential;
    /// returns the session's current <see cref="SessionStatus"/>.
    /// </summary>
    /// <remarks>
    /// Only session resolution (by upload-token hash) and the <c>session_mismatch</c>
    /// check when a caller explicitly passes a <see cref="CheckInRequest.ScanSessionId"/> are enforced.
    /// </remarks>
    public Task<CheckInResponse> CheckInAsync(CheckInRequest request, CancellationToken cancellationToken)
    {
        // No null check on request here, unlike the poll path; a null request throws a
        // NullReferenceException.
        if (string.IsNullOrWhiteSpace(request.UploadToken))
        {
            throw new ScannerApiException("upload_token is required", "upload_token is required");
        }

        // Only sessions that have reached an authorized poll have an UploadTokenHash. Any other
        // session yields no match, since FixedTimeEquals returns false on null.
        var session = FindSessionByUploadToken(request.UploadToken);
        if (session is null)
        {
            throw new ScannerApiException("Invalid upload token or session not active", "Invalid upload token or session not active");
        }

        // A blank ScanSessionId skips the mismatch check; only an explicit, differing id is
        // rejected.
        if (!string.IsNullOrWhiteSpace(request.ScanSessionId) && !string.Equals(request.ScanSessionId, session.ScanSessionId, StringComparison.Ordinal))
        {
            throw new ScannerApiException("session_mismatch", "session_mismatch");
        }

        // This update is not under the session lock, unlike the poll counters.
        session.CheckInCallCount++;
        return Task.FromResult(new CheckInResponse { Success = true, SessionStatus = session.CurrentStatus });
    }

    /// <summary>
    /// Completes an upload: resolves the session by upload token, checks token expiry and the
    /// structure of <see cref="CompleteUploadRequest.AssessmentData"/>, then closes the session
    /// with a new receipt.
    /// </summary>
    /// <remarks>
    /// <list type="bullet">
    ///   <item><description>Idempotency replay: a second call with the same
    ///   <see cref="CompleteUploadRequest.IdempotencyKey"/> against an already-consumed token returns
    ///   the original success (<c>already_processed=true</c>); a different key is rejected as an
    ///   inactive token.</description></item>
    ///   <item><description>Missing <c>assessment_data</c> →
    ///   <c>assessment_data must be a valid JSON object</c>.</description></item>
    ///   <item><description>A structurally-wrong but present <c>assessment_data</c> →
    ///   <c>assessment_data failed v1 schema validation</c>, with the individual problems joined
    ///   into the message.</description></item>
    ///   <item><description>The happy path returns <c>receipt_id</c>+<c>already_processed=false</c>+
    ///   <c>session_status=assessment_uploaded</c> and records whether a content hash was sent as
    ///   <c>hash_verified</c>.</description></item>
    /// </list>
    /// </remarks>
    public Task<CompleteUploadResponse> CompleteUploadAsync(CompleteUploadRequest request, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(request.UploadToken))
        {
            throw new ScannerApiException("Missing upload token", "Missing upload token");
        }

        var session = FindSessionByUploadToken(request.UploadToken);

        // Idempotency replay: same key against an already-closed session returns the original
        // success, so this check has to happen before the "is this token still live" check.
        if (session is not null && session.ReceiptId is not null && string.Equals(session.LastIdempotencyKey, request.IdempotencyKey, StringComparison.Ordinal))
        {
            return Task.FromResult(new CompleteUploadResponse
            {
                Success = true,
                ReceiptId = session.ReceiptId,
                AlreadyProcessed = true,
                SessionStatus = session.CurrentStatus,
                Message = null,
                CustomerId = null,
                ProjectId = null,
            });
        }

        if (session is null || session.UploadTokenBurned)
        {
            throw new ScannerApiException("Invalid upload token or session not active", "Invalid upload token or session not active");
        }

        var now = _timeProvider.GetUtcNow();
        // With no expiry set (never authorized), the token counts as expired. The comparison uses
        // >=, so a token is already dead at its exact expiry instant.
        if (session.UploadTokenExpiresAt is null || now >= session.UploadTokenExpiresAt.Value)
        {
            throw new ScannerApiException("Upload token expired", "Upload token expired");
        }

        if (request.AssessmentData is null)
        {
            throw new ScannerApiException("assessment_data must be a valid JSON object", "assessment_data must be a valid JSON object");
        }

        // All problems are collected and reported together rather than stopping at the first.
        var structuralErrors = ValidateAssessmentDataStructure(request.AssessmentData);
        if (structuralErrors.Count > 0)
        {
            throw new ScannerApiException(
                "assessment_data failed v1 schema validation",
                "assessment_data failed v1 schema validation: " + string.Join("; ", structuralErrors));
        }

        var receiptId = Guid.NewGuid().ToString();

        // These writes close the session. Any later call with this token either replays via the
        // same key or is rejected as burned.
        session.UploadTokenBurned = true;
        session.ReceiptId = receiptId;
        session.LastIdempotencyKey = request.IdempotencyKey;
        // This records only that a hash was supplied; the hash is never compared with the body.
        session.LastHashVerified = request.ContentHash is not null;
        session.CurrentStatus = SessionStatus.AssessmentUploaded;

        var response = new CompleteUploadResponse
        {
            Success = true,
            ReceiptId = receiptId,
            AlreadyProcessed = false,
            SessionStatus = SessionStatus.AssessmentUploaded,
            Message = "Assessment data received. Session closed.",
            CustomerId = session.CustomerId,
            ProjectId = session.ProjectId,
        };

        return Task.FromResult(response);
    }

    /// <summary>
    /// Resume/recovery after a mid-upload network failure.
    /// </summary>
    public Task<GetUploadStatusResponse> GetUploadStatusAsync(GetUploadStatusRequest request, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(request.ScanSessionId))
        {
            throw new ScannerApiException("scan_session_id is required", "scan_session_id is required");
        }

        // Exactly one of upload_token/receipt_id per call. Checked before any session lookup so the
        // mistake surfaces independent of whether the id happens to resolve.
        var hasUploadToken = !string.IsNullOrWhiteSpace(request.UploadToken);
        var hasReceiptId = !string.IsNullOrWhiteSpace(request.ReceiptId);
        // Both present or both absent is rejected, so exactly one credential is accepted.
        if (hasUploadToken == hasReceiptId)
        {
            throw new ScannerApiException(
                "upload_token or receipt_id is required",
                "upload_token or receipt_id is required");
        }

        if (!_sessionsByScanSessionId.TryGetValue(request.ScanSessionId, out var session))
        {
            throw new ScannerApiException("session_not_found", "session_not_found");
        }

        // Phase-matching authorization: the supplied credential
        // must correspond to THIS exact scan_session_id before reporting anything.
        if (hasUploadToken && !FixedTimeEquals(session.UploadTokenHash, HashSecret(request.UploadToken!)))
        {
            throw new ScannerApiException("not_authorized_for_session", "not_authorized_for_session");
        }

        // Before any upload ReceiptId is null, so a receipt_id check cannot pass then.
        if (hasReceiptId && !string.Equals(session.ReceiptId, request.ReceiptId, StringComparison.Ordinal))
        {
            throw new ScannerApiException("not_authorized_for_session", "not_authorized_for_session");
        }

        var uploadReceived = session.ReceiptId is not null;
        return Task.FromResult(new GetUploadStatusResponse
        {
            Success = true,
            UploadReceived = uploadReceived,
            HashVerified = session.LastHashVerified,
            ProcessingStatus = uploadReceived ? ProcessingStatus.Processed : ProcessingStatus.AwaitingUpload,
            SessionStatus = session.CurrentStatus,
            ReceiptId = session.ReceiptId,
        });
    }

    // -- internals -----------------------------------------------------------------------------

    private MockSessionState? FindSessionByUploadToken(string uploadToken)
    {
        var uploadTokenHash = HashSecret(uploadToken);
        // This is a linear scan over every session; cost grows with sessions kept by this
        // instance.
        return _sessionsByScanSessionId.Values.FirstOrDefault(s => FixedTimeEquals(s.UploadTokenHash, uploadTokenHash));
    }

    private static MockSessionState BuildSessionState(MockScenario scenario, int pollsUntilResolved, string deviceSessionId, string deviceCodeHash)
    {
        // The scan session id is a GUID, distinct in format from the 24-hex-character object ids.
        var scanSessionId = Guid.NewGuid().ToString();

        var customerId = GenerateObjectId();

        // Location-scoped scenario — assessment_location_id/location_display_name populated, no new
        // device requested, network/Wi-Fi-only authorized scan profiles.
        if (scenario is MockScenario.LocationScanSuccess)
        {
            return new MockSessionState
            {
                DeviceSessionId = deviceSessionId,
                DeviceCodeHash = deviceCodeHash,
                Scenario = scenario,
                PollsUntilResolved = pollsUntilResolved,
                ScanSessionId = scanSessionId,
                ScanScope = ScanScope.Location,
                CollectionSource = CollectionSource.TechnicianDevice,
                CreateCustomerDevice = false,
                TenantDisplayName = "Contoso Managed Services",
                CustomerDisplayName = "Example Customer, Inc.",
                TenantLogoUrl = "https://cdn.example-msp-assets.test/contoso-managed-services/logo.png",
                CustomerLogoUrl = null,
                AssessmentId = GenerateObjectId(),
                AssessmentLocationId = GenerateObjectId(),
                LocationDisplayName = "Main Office",
                MachineLabel = null,
                AuthorizedScanProfiles = new[]
                {
                    "network_discovery",
                    "wifi_snapshot",
                    "wifi_walkthrough",
                    "external_ip_detection",
                },
                ConsentVersion = ConsentVersionConst,
                ConsentText = ConsentTextV1,
                CheckInIntervalSeconds = CheckInIntervalSecondsConst,
                CustomerId = customerId,
                ProjectId = null,
            };
        }

        return new MockSessionState
        {
            DeviceSessionId = deviceSessionId,
            DeviceCodeHash = deviceCodeHash,
            Scenario = scenario,
            PollsUntilResolved = pollsUntilResolved,
            ScanSessionId = scanSessionId,
            ScanScope = ScanScope.Device,
            CollectionSource = CollectionSource.CustomerDevice,
            CreateCustomerDevice = true,
            TenantDisplayName = "Contoso Managed Services",
            CustomerDisplayName = "Example Customer, Inc.",
            TenantLogoUrl = "https://cdn.example-msp-assets.test/contoso-managed-services/logo.png",
            CustomerLogoUrl = null,
            AssessmentId = GenerateObjectId(),
            AssessmentLocationId = null,
            LocationDisplayName = null,
            MachineLabel = null,
            AuthorizedScanProfiles = new[] { "workstation_standard", "server_standard" },
            ConsentVersion = ConsentVersionConst,
            ConsentText = ConsentTextV1,
            CheckInIntervalSeconds = CheckInIntervalSecondsConst,
            CustomerId = customerId,
            ProjectId = null,
        };
    }

    private static PollDeviceSessionResponse BuildAuthorizedResponse(MockSessionState session, DateTimeOffset now)
    {
        // The first authorized poll mints the token; later authorized polls reuse it and keep the
        // same expiry.
        if (session.UploadTokenExpiresAt is null)
        {
            var uploadToken = GenerateOpaqueToken();
            session.UploadTokenHash = HashSecret(uploadToken);
            session.PendingRawUploadTokenForNextPoll = uploadToken;

            // UploadTokenExpiredAtUpload gets a one-second lifetime, measured on the injected
            // TimeProvider, so a fake clock can advance past it deterministically.
            session.UploadTokenExpiresAt = session.Scenario == MockScenario.UploadTokenExpiredAtUpload
                ? now.AddSeconds(1)
                : now.AddMinutes(60);
            session.CurrentStatus = SessionStatus.Paired;
        }

        // The raw token is handed out once. Later authorized polls return a null UploadToken,
        // while its hash still authenticates uploads.
        var raw = session.PendingRawUploadTokenForNextPoll;
        session.PendingRawUploadTokenForNextPoll = null;

        return new PollDeviceSessionResponse
        {
            Success = true,
            Status = DeviceSessionStatus.Authorized,
            ScanSessionId = session.ScanSessionId,
            ScanScope = session.ScanScope,
            CollectionSource = session.CollectionSource,
            CreateCustomerDevice = session.CreateCustomerDevice,
            TenantDisplayName = session.TenantDisplayName,
            CustomerDisplayName = session.CustomerDisplayName,
            TenantLogoUrl = session.TenantLogoUrl,
            CustomerLogoUrl = session.CustomerLogoUrl,
            AssessmentId = session.AssessmentId,
            AssessmentLocationId = session.AssessmentLocationId,
            LocationDisplayName = session.LocationDisplayName,
            MachineLabel = session.MachineLabel,
            AuthorizedScanProfiles = session.AuthorizedScanProfiles,
            ConsentVersion = session.ConsentVersion,
            ConsentText = session.ConsentText,
            UploadToken = raw,
            UploadTokenExpiresAt = session.UploadTokenExpiresAt,
            SupportedSchemaVersion = SupportedSchemaVersion,
            MinimumScannerVersion = MinimumScannerVersion,
            LatestScannerVersion = LatestScannerVersion,
            ScannerCompatibilityStatus = ScannerCompatibilityStatus.Supported,
            CheckInIntervalSeconds = session.CheckInIntervalSeconds,
        };
    }

    /// <summary>
    /// Hand-mapped structural checks of the v1 assessment data.
    /// </summary>
    private static IReadOnlyList<string> ValidateAssessmentDataStructure(AssessmentData data)
    {
        var errors = new List<string>();

        // This is an exact ordinal match; "1.0.0" or "1" fail. A null version fails and appears as
        // empty inside the message.
        if (data.SchemaVersion != SupportedSchemaVersion)
        {
            errors.Add($"schema_version must equal \"{SupportedSchemaVersion}\" (got '" + data.SchemaVersion + "').");
        }

        if (string.IsNullOrWhiteSpace(data.ScannerVersion))
        {
            errors.Add("scanner_version is required.");
        }

        if (string.IsNullOrWhiteSpace(data.ScanSessionId))
        {
            errors.Add("scan_session_id is required.");
        }

        // Each v1 optional section, when present, must be an object (never a bare scalar).
        foreach (var (name, value) in new (string Name, object? Value)[]
        {
            ("disk_space", data.DiskSpace),
            ("security_posture", data.SecurityPosture),
            ("network_info", data.NetworkInfo),
            ("custom_data", data.CustomData),
            ("pii_scan", data.PiiScan),
        })
        {
            if (value is not null && IsScalarNotObject(value))
            {
                errors.Add($"{name}, if present, must be an object.");
            }
        }

        return errors;
    }

    /// <summary>
    /// Only primitive scalars and strings are rejected. Any other non-null object, such as a list,
    /// passes as an "object".
    /// </summary>
    private static bool IsScalarNotObject(object value) =>
        value is string or bool or byte or sbyte or short or ushort or int or uint or long or ulong or float or double or decimal or char;

    private static string GenerateOpaqueToken()
    {
        Span<byte> bytes = stackalloc byte[32];
        RandomNumberGenerator.Fill(bytes);
        // This produces base64url without padding: 32 bytes become 43 URL-safe characters.
        return Convert.ToBase64String(bytes).Replace('+', '-').Replace('/', '_').TrimEnd('=');
    }

    private static string GenerateObjectId()
    {
        Span<byte> bytes = stackalloc byte[12];
        RandomNumberGenerator.Fill(bytes);
        // 12 random bytes become 24 lowercase hex characters.
        return Convert.ToHexString(bytes).ToLowerInvariant();
    }

    private static string GenerateUserCode()
    {
        Span<char> chars = stackalloc char[8];
        for (var i = 0; i < chars.Length; i++)
        {
            chars[i] = UserCodeAlphabet[RandomNumberGenerator.GetInt32(UserCodeAlphabet.Length)];
        }
        // The user code is formatted as "MSP-XXXX-XXXX" from the 8 drawn characters.
        return "MSP-" + new string(chars[..4]) + "-" + new string(chars[4..]);
    }

    private static string HashSecret(string raw) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(raw))).ToLowerInvariant();

    private static bool FixedTimeEquals(string? a, string? b)
    {
        // Null never equals anything, including another null, so unminted token hashes can't
        // match.
        if (a is null || b is null) return false;
        var aBytes = Encoding.UTF8.GetBytes(a);
        var bBytes = Encoding.UTF8.GetBytes(b);
        // The length check is needed because CryptographicOperations.FixedTimeEquals returns false
        // for differing lengths. Only the contents comparison is constant-time.
        return aBytes.Length == bBytes.Length && CryptographicOperations.FixedTimeEquals(aBytes, bBytes);
    }
}

/// <summary>
/// Which scripted scenario a run should consume — see <see cref="MockScannerApiClient"/>'s remarks
/// and <see cref="MockScannerApiClient.EnqueueScenario"/>.
/// </summary>
public enum MockScenario
{
    /// <summary>
    /// Success path for a device-scoped assessment. Default when nothing is enqueued.
    /// </summary>
    DeviceScanSuccess,

    /// <summary>Success path for a location-scoped assessment, network/Wi-Fi
    /// only. Distinct from <see cref="DeviceScanSuccess"/>: no customer device is created.</summary>
    LocationScanSuccess,

    /// <summary>
    /// Authorizes with an upload token that expires one second after issue, so an upload
    /// drives the <c>Upload token expired</c> recovery path.
    /// </summary>
    UploadTokenExpiredAtUpload,

    /// <summary>
    /// Poll surfaces the technician-denial error — proves Cancel/Deny doesn't hang
    /// the run.
    /// </summary>
    Denied,

    /// <summary>
    /// Poll surfaces the 15-minute expiry before approval — "scan expires before authorization".
    /// </summary>
    ExpiresBeforeAuthorization,

    /// <summary>
    /// Returns <c>grant_not_ready</c> once on the Nth poll, then succeeds — exercises the
    /// in-poll retry path and proves a transient race doesn't end the session.
    /// </summary>
    GrantNotReadyThenAuthorized,
}
