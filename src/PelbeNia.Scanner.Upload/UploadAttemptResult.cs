namespace PelbeNia.Scanner.Upload;

/// <summary>
/// Minimal concrete upload-attempt outcome <see cref="UploadRecoveryCoordinator"/> surfaces to a
/// caller after persisting <see cref="PelbeNia.Scanner.Storage.UploadStateSnapshot"/>.
/// </summary>
public sealed class UploadAttemptResult
{
    /// <summary>
    /// Only Success is required; ReceiptId is set on success, FailureReason and RetryRequired on
    /// failure.
    /// </summary>
    public required bool Success { get; init; }

    public string? ReceiptId { get; init; }

    public string? FailureReason { get; init; }

    public bool RetryRequired { get; init; }
}
