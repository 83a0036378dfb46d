namespace PelbeNia.Scanner.Upload;

/// <summary>
/// Result of one <see cref="UploadService.UploadAsync"/> attempt, carrying the idempotency key,
/// content hash and serialized payload bytes that were used for it.
/// </summary>
public sealed class UploadOutcome
{
    public required bool Success { get; init; }

    public required bool AlreadyProcessed { get; init; }

    public required bool RetryRequired { get; init; }

    public string? ReceiptId { get; init; }

    public string? FailureReason { get; init; }

    public required string IdempotencyKey { get; init; }

    public required string ContentHash { get; init; }

    /// <summary>
    /// These are the bytes the hash was computed over; the caller persists them so a later resend
    /// reproduces the same hash.
    /// </summary>
    public required byte[] SerializedAssessmentDataUtf8 { get; init; }
}
