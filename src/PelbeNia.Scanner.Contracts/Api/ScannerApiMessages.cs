using PelbeNia.Scanner.Contracts.Payload;
using PelbeNia.Scanner.Contracts.Session;

namespace PelbeNia.Scanner.Contracts.Api;

/// <summary>
/// A refusal from the scanner backend: <see cref="ErrorCode"/> is the wire code (for example
/// <c>session_not_found</c>), the message the backend's text.
/// </summary>
public sealed class ScannerApiException : Exception
{
    public ScannerApiException(string errorCode, string message)
        : base(message)
    {
        ErrorCode = errorCode;
    }

    public string ErrorCode { get; }
}

/// <summary>Body of <c>createDeviceSession</c>.</summary>
public sealed class CreateDeviceSessionRequest
{
    public string? ScannerVersion { get; init; }
    public string? OperatingSystem { get; init; }
    public string? Architecture { get; init; }
    public IReadOnlyList<string>? SchemaVersionsSupported { get; init; }
}

/// <summary>Answer of <c>createDeviceSession</c>: the codes the QR screen shows and polls with.</summary>
public sealed class CreateDeviceSessionResponse
{
    public bool Success { get; init; }
    public required string DeviceSessionId { get; init; }
    public required string DeviceCode { get; init; }
    public required string UserCode { get; init; }
    public required string VerificationUri { get; init; }
    public required string VerificationUriComplete { get; init; }
    public int ExpiresIn { get; init; }
    public int PollIntervalSeconds { get; init; }
}

/// <summary>Body of <c>pollDeviceSession</c>.</summary>
public sealed class PollDeviceSessionRequest
{
    public required string DeviceSessionId { get; init; }
    public required string DeviceCode { get; init; }
}

/// <summary>
/// Answer of <c>pollDeviceSession</c>. A pending answer carries only <see cref="Status"/> and
/// <see cref="ExpiresIn"/>; the grant's fields arrive with <see cref="DeviceSessionStatus.Authorized"/>.
/// </summary>
public sealed class PollDeviceSessionResponse
{
    public bool Success { get; init; }
    public DeviceSessionStatus Status { get; init; }
    public int? ExpiresIn { get; init; }
    public string? ScanSessionId { get; init; }
    public ScanScope? ScanScope { get; init; }
    public CollectionSource? CollectionSource { get; init; }
    public bool? CreateCustomerDevice { get; init; }
    public string? TenantDisplayName { get; init; }
    public string? CustomerDisplayName { get; init; }
    public string? TenantLogoUrl { get; init; }
    public string? CustomerLogoUrl { get; init; }
    public string? AssessmentId { get; init; }
    public string? AssessmentLocationId { get; init; }
    public string? LocationDisplayName { get; init; }
    public string? MachineLabel { get; init; }
    /// <summary>Wire values such as <c>workstation_standard</c>.</summary>
    public IReadOnlyList<string>? AuthorizedScanProfiles { get; init; }
    public string? ConsentVersion { get; init; }
    public string? ConsentText { get; init; }
    public string? UploadToken { get; init; }
    public DateTimeOffset? UploadTokenExpiresAt { get; init; }
    public string? SupportedSchemaVersion { get; init; }
    public string? MinimumScannerVersion { get; init; }
    public string? LatestScannerVersion { get; init; }
    public ScannerCompatibilityStatus? ScannerCompatibilityStatus { get; init; }
    public int? CheckInIntervalSeconds { get; init; }
}

/// <summary>Body of <c>scannerCheckIn</c>: the upload token is the credential.</summary>
public sealed class CheckInRequest
{
    public string? UploadToken { get; init; }
    public string? ScanSessionId { get; init; }
    public string? CurrentPhase { get; init; }
    public string? CurrentCollector { get; init; }
    public int ProgressPercentage { get; init; }
    public int WarningCount { get; init; }
    public int ErrorCount { get; init; }
    public DateTimeOffset Timestamp { get; init; }
}

/// <summary>Answer of <c>scannerCheckIn</c>.</summary>
public sealed class CheckInResponse
{
    public bool Success { get; init; }
    public SessionStatus SessionStatus { get; init; }
}

/// <summary>Body of <c>completeAssessmentUpload</c>.</summary>
public sealed class CompleteUploadRequest
{
    public string? DeviceSessionId { get; init; }
    public string? UploadToken { get; init; }
    public string? IdempotencyKey { get; init; }
    public string? ContentHash { get; init; }
    public AssessmentData? AssessmentData { get; init; }
}

/// <summary>Answer of <c>completeAssessmentUpload</c>.</summary>
public sealed class CompleteUploadResponse
{
    public bool Success { get; init; }
    public string? ReceiptId { get; init; }
    public bool AlreadyProcessed { get; init; }
    public SessionStatus SessionStatus { get; init; }
    public string? Message { get; init; }
    public string? CustomerId { get; init; }
    public string? ProjectId { get; init; }
}

/// <summary>Body of <c>getScannerUploadStatus</c>: exactly one of upload token and receipt id.</summary>
public sealed class GetUploadStatusRequest
{
    public string? ScanSessionId { get; init; }
    public string? UploadToken { get; init; }
    public string? ReceiptId { get; init; }
}

/// <summary>Answer of <c>getScannerUploadStatus</c>.</summary>
public sealed class GetUploadStatusResponse
{
    public bool Success { get; init; }
    public bool UploadReceived { get; init; }
    public bool HashVerified { get; init; }
    public ProcessingStatus ProcessingStatus { get; init; }
    public SessionStatus SessionStatus { get; init; }
    public string? ReceiptId { get; init; }
}

/// <summary>
/// Release manifest. Contract v1.0 defines no endpoint that returns one, so it has no members yet.
/// </summary>
public sealed class ReleaseManifestResponse
{
}
