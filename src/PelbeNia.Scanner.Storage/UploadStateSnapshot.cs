namespace PelbeNia.Scanner.Storage;

/// <summary>
/// The upload state kept in a session folder (<c>upload_state.json</c>) so that an upload cut
/// short by a crash can be confirmed or resent with the same idempotency key on the next start.
/// It never holds the upload token.
/// </summary>
public sealed class UploadStateSnapshot
{
    public required string ScanSessionId { get; init; }
    public required string IdempotencyKey { get; init; }
    public required string ContentHash { get; init; }
    public int RetryCount { get; init; }
    public DateTimeOffset? NextRetryAfter { get; init; }
    /// <summary>Set once the backend confirmed the upload.</summary>
    public string? ReceiptId { get; init; }
    /// <summary>The exact bytes that were sent, base64-encoded.</summary>
    public string? AssessmentDataJsonBase64 { get; init; }
    public DateTimeOffset UpdatedAt { get; init; }
}
