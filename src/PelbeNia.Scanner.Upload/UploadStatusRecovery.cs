using PelbeNia.Scanner.Contracts.Api;
using PelbeNia.Scanner.Contracts.Api.Validation;

namespace PelbeNia.Scanner.Upload;

/// <summary>
/// What a scanner does for an unconfirmed upload outcome, based on
/// <c>getScannerUploadStatus</c>.
/// </summary>
public enum UploadRecoveryAction
{
    /// <summary>
    /// The server already committed this upload (<c>assessment_uploaded</c>) — nothing left to
    /// do locally; local state can be cleaned up immediately without another upload attempt.
    /// </summary>
    AlreadyComplete,

    /// <summary>
    /// The session is expired or no longer usable with the held token: the scanner must discard
    /// local state and claim a new session before uploading again.
    /// </summary>
    ReclaimSession,

    /// <summary>
    /// The session is still open and not yet committed — retry <c>completeAssessmentUpload</c>
    /// with the same idempotency key.
    /// </summary>
    RetryUpload,
}

/// <summary>
/// Result of a <see cref="UploadStatusRecovery.RecoverAsync"/> probe — the chosen remediation
/// plus the underlying server status fields so a caller/UI can report something more specific
/// than just the <see cref="UploadRecoveryAction"/> enum alone.
/// </summary>
public sealed class UploadRecoveryResult
{
    public required UploadRecoveryAction Action { get; init; }

    /// <summary>Human-readable remediation guidance, suitable for local logs (never a raw token).</summary>
    public required string Reason { get; init; }

    /// <summary>
    /// Present only when the status response itself carries one (<c>receipt_id</c>).
    /// </summary>
    public string? ReceiptId { get; init; }

    /// <summary>
    /// Whether the server reports having verified the persisted content hash.
    /// </summary>
    public bool HashVerified { get; init; }
}

/// <summary>
/// Read-only remediation helper around <c>getScannerUploadStatus</c>. It does not read, resend,
/// or repair any local payload/receipt/hash file by itself; it only consumes the raw
/// <see cref="GetUploadStatusResponse"/> and returns a scanner-remediation decision.
/// </summary>
public static class UploadStatusRecovery
{
    /// <summary>
    /// Issues <c>getScannerUploadStatus</c> (<c>ReceiptId</c> is optional) and maps the response's
    /// <c>session_status</c> to a scanner-remediation decision.
    /// </summary>
    public static async Task<UploadRecoveryResult> RecoverAsync(
        IScannerApiClient apiClient,
        string scanSessionId,
        string uploadToken,
        string? receiptId,
        CancellationToken cancellationToken)
    {
        // Only apiClient is checked here; missing session id or token is caught by the request
        // validator below.
        ArgumentNullException.ThrowIfNull(apiClient);

        var request = new GetUploadStatusRequest
        {
            ScanSessionId = scanSessionId,
            UploadToken = uploadToken,
            ReceiptId = receiptId,
        };

        var validation = GetUploadStatusRequestValidator.Validate(request);
        if (!validation.IsValid)
        {
            // Programmer error on our side (missing required fields) — not an outage; there's
            // nothing retryable about it, so surface it as an argument problem rather than
            // silently guessing a remediation.
            throw new ArgumentException(string.Join(" ", validation.Errors));
        }

        GetUploadStatusResponse status;
        try
        {
            status = await apiClient.GetUploadStatusAsync(request, cancellationToken).ConfigureAwait(false);
        }
        catch (ScannerApiException ex) when (ex.ErrorCode is "session_not_found" or "not_authorized_for_session")
        {
            // session_not_found: unknown session_id.
            // not_authorized_for_session: the supplied upload_token no longer matches this
            // session — the held token cannot be used again.
            // Either way: discard local state and claim fresh.
            return new UploadRecoveryResult
            {
                Action = UploadRecoveryAction.ReclaimSession,
                Reason = $"getScannerUploadStatus reports the session is no longer usable ({ex.ErrorCode}): {ex.Message}",
            };
        }

        // An unrecognized or new session status falls through to RetryUpload, which is safe to
        // repeat because the idempotency key is reused.
        var action = status.SessionStatus switch
        {
            SessionStatus.AssessmentUploaded => UploadRecoveryAction.AlreadyComplete,
            SessionStatus.Expired => UploadRecoveryAction.ReclaimSession,
            // Any other session_status: still open, retry with the same key.
            _ => UploadRecoveryAction.RetryUpload,
        };

        var reason = action switch
        {
            UploadRecoveryAction.AlreadyComplete =>
                $"session_status=assessment_uploaded (upload_received={status.UploadReceived}, " +
                $"processing_status={status.ProcessingStatus}, hash_verified={status.HashVerified}) — nothing left to do.",
            UploadRecoveryAction.ReclaimSession =>
                "session_status=expired — a fresh claimScannerSession call (and new upload_token) is required before uploading again.",
            _ =>
                $"session_status={status.SessionStatus} (upload_received={status.UploadReceived}, " +
                $"processing_status={status.ProcessingStatus}) — retry completeAssessmentUpload with the same idempotency_key.",
        };

        return new UploadRecoveryResult
        {
            Action = action,
            Reason = reason,
            ReceiptId = status.ReceiptId,
            HashVerified = status.HashVerified,
        };
    }
}
