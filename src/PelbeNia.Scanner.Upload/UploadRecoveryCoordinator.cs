using System.Text.Json;
using PelbeNia.Scanner.Contracts.Api;
using PelbeNia.Scanner.Contracts.Payload;
using PelbeNia.Scanner.Logging;
using PelbeNia.Scanner.Storage;

namespace PelbeNia.Scanner.Upload;

/// <summary>
/// Seam for enumerating and removing a scanner's local session directories.
/// </summary>
public interface ISessionDirectoryProvider
{
    IReadOnlyList<string> EnumerateSessionDirectories();

    void DeleteSessionDirectory(string scanSessionId);
}

/// <summary>
/// App-launch-time restart recovery. For each persisted session directory whose upload state
/// shows no confirmed receipt, consults <c>getScannerUploadStatus</c> via
/// <see cref="UploadStatusRecovery.RecoverAsync"/> and either resolves silently (deletes local
/// state, no resend), resends the persisted <c>assessment_data</c> through
/// <see cref="IUploadService"/> reusing the session's existing idempotency key, or discards local
/// state for an expired session. Also runs a fresh upload attempt via <see cref="UploadAsync"/>,
/// persisting upload state before and after the send.
/// </summary>
public sealed class UploadRecoveryCoordinator : IUploadRecoveryCoordinator
{
    private const string UploadStateFileName = "upload_state.json";

    private readonly IScannerApiClient _apiClient;
    private readonly IUploadService _uploadService;
    private readonly ISessionDirectoryProvider _sessionDirectoryProvider;
    private readonly ISanitizedLogger _logger;
    private readonly LogSanitizer _sanitizer;

    public UploadRecoveryCoordinator(
        IScannerApiClient apiClient,
        IUploadService uploadService,
        ISessionDirectoryProvider sessionDirectoryProvider,
        ISanitizedLogger logger,
        LogSanitizer sanitizer)
    {
        _apiClient = apiClient ?? throw new ArgumentNullException(nameof(apiClient));
        _uploadService = uploadService ?? throw new ArgumentNullException(nameof(uploadService));
        _sessionDirectoryProvider = sessionDirectoryProvider
            ?? throw new ArgumentNullException(nameof(sessionDirectoryProvider));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _sanitizer = sanitizer ?? throw new ArgumentNullException(nameof(sanitizer));
    }

    /// <summary>
    /// Enumeration failure ends the pass with a warning instead of throwing, so app launch never
    /// fails because of recovery.
    /// </summary>
    public async Task RecoverPendingUploadsAsync(CancellationToken cancellationToken = default)
    {
        IReadOnlyList<string> sessionDirectories;
        try
        {
            sessionDirectories = _sessionDirectoryProvider.EnumerateSessionDirectories();
        }
        catch (Exception ex)
        {
            _logger.Warn(
                nameof(UploadRecoveryCoordinator),
                "RECOVERY_SCAN_FAILED",
                $"Could not enumerate local session directories: {ex.Message}");
            return;
        }

        foreach (var sessionDirectory in sessionDirectories)
        {
            // The directory's last path segment is taken as the scan session id for every later
            // call and delete.
            var scanSessionId = Path.GetFileName(sessionDirectory);
            try
            {
                await RecoverOneSessionAsync(sessionDirectory, scanSessionId, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // Per-session failures never abort the whole recovery pass — a single corrupt or
                // unreadable local state directory must not block recovery of every other one.
                _logger.Warn(
                    nameof(UploadRecoveryCoordinator),
                    "RECOVERY_SESSION_FAILED",
                    $"Could not recover session '{scanSessionId}': {ex.Message}",
                    scanSessionId);
            }
        }
    }

    private async Task RecoverOneSessionAsync(
        string sessionDirectory,
        string scanSessionId,
        CancellationToken cancellationToken)
    {
        var statePath = Path.Combine(sessionDirectory, UploadStateFileName);
        var uploadState = JsonFileStore.Load<UploadStateSnapshot>(statePath);

        // A session with no upload state at all (no upload ever attempted yet) or with a
        // confirmed receipt already has nothing to recover.
        if (uploadState is null || uploadState.ReceiptId is not null)
        {
            return;
        }

        // The token is checked against the current UTC time; an expired or missing token yields
        // null.
        var uploadToken = new ProtectedTokenStore().LoadIfValid(sessionDirectory, DateTimeOffset.UtcNow);
        if (uploadToken is null)
        {
            // No valid token is available — there is nothing safe to resend or query with;
            // discard rather than retry blind.
            _logger.Warn(
                nameof(UploadRecoveryCoordinator),
                "RECOVERY_TOKEN_UNAVAILABLE",
                "No valid upload token persisted locally for a session with an unconfirmed upload; discarding local state.",
                scanSessionId);
            _sessionDirectoryProvider.DeleteSessionDirectory(scanSessionId);
            return;
        }

        // The token is registered with the sanitizer before any API call, so its value is masked
        // in log lines written from here on.
        _sanitizer.RegisterSecret(uploadToken);

        var recovery = await UploadStatusRecovery.RecoverAsync(
                _apiClient,
                scanSessionId,
                uploadToken,
                receiptId: null,
                cancellationToken)
            .ConfigureAwait(false);

        switch (recovery.Action)
        {
            case UploadRecoveryAction.AlreadyComplete:
                _logger.Info(
                    nameof(UploadRecoveryCoordinator),
                    "RECOVERY_ALREADY_COMPLETE",
                    recovery.Reason,
                    scanSessionId);
                _sessionDirectoryProvider.DeleteSessionDirectory(scanSessionId);
                break;

            case UploadRecoveryAction.ReclaimSession:
                // Session is no longer usable server-side: discard local state outright.
                _logger.Info(
                    nameof(UploadRecoveryCoordinator),
                    "RECOVERY_SESSION_EXPIRED",
                    recovery.Reason,
                    scanSessionId);
                _sessionDirectoryProvider.DeleteSessionDirectory(scanSessionId);
                break;

            case UploadRecoveryAction.RetryUpload:
                await RetryPersistedUploadAsync(
                        sessionDirectory,
                        scanSessionId,
                        uploadToken,
                        uploadState,
                        cancellationToken)
                    .ConfigureAwait(false);
                break;
        }
    }

    /// <summary>
    /// Resends the persisted bytes with the stored idempotency key. A missing or unreadable payload
    /// leaves the directory in place, so a later launch can try again.
    /// </summary>
    private async Task RetryPersistedUploadAsync(
        string sessionDirectory,
        string scanSessionId,
        string uploadToken,
        UploadStateSnapshot uploadState,
        CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(uploadState.AssessmentDataJsonBase64))
        {
            // No persisted payload — nothing to resend with this idempotency key; leave local
            // state in place for a future launch.
            _logger.Warn(
                nameof(UploadRecoveryCoordinator),
                "RECOVERY_RETRY_NO_PAYLOAD",
                "session is still open server-side but no persisted assessment_data payload is available to resend; leaving local state in place.",
                scanSessionId);
            return;
        }

        AssessmentData? payload;
        try
        {
            var payloadBytes = Convert.FromBase64String(uploadState.AssessmentDataJsonBase64);
            payload = JsonSerializer.Deserialize<AssessmentData>(
                payloadBytes,
                Contracts.Api.Json.ScannerJsonOptions.Default);
        }
        catch (Exception ex) when (ex is FormatException or JsonException)
        {
            _logger.Warn(
                nameof(UploadRecoveryCoordinator),
                "RECOVERY_RETRY_PAYLOAD_CORRUPT",
                $"Persisted assessment_data payload could not be deserialized, leaving local state in place: {ex.Message}",
                scanSessionId);
            return;
        }

        if (payload is null)
        {
            _logger.Warn(
                nameof(UploadRecoveryCoordinator),
                "RECOVERY_RETRY_PAYLOAD_CORRUPT",
                "Persisted assessment_data payload deserialized to null; leaving local state in place.",
                scanSessionId);
            return;
        }

        var request = new UploadRequest
        {
            AssessmentData = payload,
            ScanSessionId = scanSessionId,
            UploadToken = uploadToken,
            ExistingIdempotencyKey = uploadState.IdempotencyKey,
        };

        var outcome = await _uploadService.UploadAsync(request, cancellationToken).ConfigureAwait(false);

        // Refresh local upload state (ReceiptId on success, null on failure) before either
        // cleanup or leaving state in place for a future launch.
        JsonFileStore.Save(
            Path.Combine(sessionDirectory, UploadStateFileName),
            new UploadStateSnapshot
            {
                ScanSessionId = scanSessionId,
                IdempotencyKey = outcome.IdempotencyKey,
                ContentHash = outcome.ContentHash,
                RetryCount = uploadState.RetryCount + 1,
                NextRetryAfter = null,
                ReceiptId = outcome.Success ? outcome.ReceiptId : null,
                AssessmentDataJsonBase64 = uploadState.AssessmentDataJsonBase64,
                UpdatedAt = DateTimeOffset.UtcNow,
            });

        if (outcome.Success)
        {
            _logger.Info(
                nameof(UploadRecoveryCoordinator),
                "RECOVERY_RETRY_SUCCEEDED",
                $"Restart-recovery resend succeeded, receipt {outcome.ReceiptId}.",
                scanSessionId);
            // The token is deleted before the directory, so it is removed even if the directory
            // delete fails partway.
            new ProtectedTokenStore().Delete(sessionDirectory);
            _sessionDirectoryProvider.DeleteSessionDirectory(scanSessionId);
        }
        else
        {
            _logger.Warn(
                nameof(UploadRecoveryCoordinator),
                "RECOVERY_RETRY_FAILED",
                $"Restart-recovery resend did not succeed ({outcome.FailureReason}); leaving local state in place for a future launch.",
                scanSessionId);
        }
    }

    /// <summary>
    /// A fresh upload, with upload state written both before and after the send. On success the
    /// token and the session directory are deleted; on failure both stay for recovery.
    /// </summary>
    public async Task<UploadAttemptResult> UploadAsync(
        string sessionDirectory,
        string scanSessionId,
        string uploadToken,
        AssessmentData payload,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(payload);

        var uploadStatePath = Path.Combine(sessionDirectory, UploadStateFileName);

        // Reuse an existing idempotency key across relaunches when local state already has one
        // for the same content hash, rather than minting a fresh key for an identical upload.
        var existingState = JsonFileStore.Load<UploadStateSnapshot>(uploadStatePath);
        // Reusing the stored key means a resend after a crash cannot produce a second server-side
        // commit under a new key; changed content gets a new key.
        var preparation = UploadPayloadPreparer.Prepare(payload, existingState?.IdempotencyKey);
        if (existingState is not null && existingState.ContentHash != preparation.ContentHash)
        {
            preparation = UploadPayloadPreparer.Prepare(payload, null);
        }

        // Save a pre-send snapshot so a crash/force-quit mid-upload leaves a restart-recoverable
        // record of the payload, key, and hash — the upload token itself is not part of this
        // write. AssessmentDataJsonBase64 is what the restart-recovery path resends from.
        JsonFileStore.Save(
            uploadStatePath,
            new UploadStateSnapshot
            {
                ScanSessionId = scanSessionId,
                IdempotencyKey = preparation.IdempotencyKey,
                ContentHash = preparation.ContentHash,
                RetryCount = (existingState?.RetryCount ?? 0) + 1,
                NextRetryAfter = null,
                ReceiptId = null,
                AssessmentDataJsonBase64 = Convert.ToBase64String(preparation.SerializedAssessmentDataUtf8),
                UpdatedAt = DateTimeOffset.UtcNow,
            });

        var request = new UploadRequest
        {
            AssessmentData = payload,
            ScanSessionId = scanSessionId,
            UploadToken = uploadToken,
            ExistingIdempotencyKey = preparation.IdempotencyKey,
        };

        UploadOutcome outcome;
        try
        {
            // An exception here returns early with the pre-send snapshot left in place, so a later
            // recovery pass can still resend it.
            outcome = await _uploadService.UploadAsync(request, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.Error(
                nameof(UploadRecoveryCoordinator),
                "upload_unexpected_exception",
                $"Unexpected exception during completeAssessmentUpload: {ex.Message}",
                scanSessionId,
                ex);
            return new UploadAttemptResult
            {
                Success = false,
                RetryRequired = true,
                FailureReason = "Upload did not complete due to an unexpected error.",
            };
        }

        // Refresh local upload state with the outcome regardless of success/failure, still
        // without ever touching the upload token (see above).
        JsonFileStore.Save(
            uploadStatePath,
            new UploadStateSnapshot
            {
                ScanSessionId = scanSessionId,
                IdempotencyKey = outcome.IdempotencyKey,
                ContentHash = outcome.ContentHash,
                RetryCount = (existingState?.RetryCount ?? 0) + 1,
                NextRetryAfter = null,
                ReceiptId = outcome.Success ? outcome.ReceiptId : null,
                AssessmentDataJsonBase64 = Convert.ToBase64String(outcome.SerializedAssessmentDataUtf8),
                UpdatedAt = DateTimeOffset.UtcNow,
            });

        if (outcome.Success)
        {
            new ProtectedTokenStore().Delete(sessionDirectory);
            _sessionDirectoryProvider.DeleteSessionDirectory(scanSessionId);

            return new UploadAttemptResult { Success = true, ReceiptId = outcome.ReceiptId };
        }

        // Local state and the stored upload token are left in place for a future retry/recovery.

        return new UploadAttemptResult
        {
            Success = false,
            RetryRequired = outcome.RetryRequired,
            FailureReason = outcome.FailureReason ?? "Upload did not complete.",
        };
    }
}
