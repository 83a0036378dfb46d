using PelbeNia.Scanner.Contracts.Payload;

namespace PelbeNia.Scanner.Upload;

/// <summary>
/// Input to <see cref="UploadService.UploadAsync"/>. Carries the <c>CompleteUploadRequest</c>
/// (Contracts) inputs plus <see cref="ExistingIdempotencyKey"/> for a retry: when non-null,
/// reused as-is instead of minting a new UUID v4, so the server sees the exact same key as the
/// original attempt.
/// </summary>
public sealed class UploadRequest
{
    /// <summary>
    /// The AssessmentData is serialized inside UploadService, not in the caller, so the hash always
    /// matches what is actually sent.
    /// </summary>
    public required AssessmentData AssessmentData { get; init; }

    public required string ScanSessionId { get; init; }

    public required string UploadToken { get; init; }

    public string? DeviceSessionId { get; init; }

    /// <summary>
    /// A null or whitespace value makes Prepare mint a new GUID key.
    /// </summary>
    public string? ExistingIdempotencyKey { get; init; }
}
