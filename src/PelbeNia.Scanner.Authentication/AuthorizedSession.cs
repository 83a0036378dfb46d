using PelbeNia.Scanner.Contracts.Session;

namespace PelbeNia.Scanner.Authentication;

/// <summary>
/// What the technician's approval grants: the scan session, who it is for, the consent to show,
/// and the upload token that is its credential.
/// </summary>
public sealed class AuthorizedScanSessionGrant
{
    public required string ScanSessionId { get; init; }
    public required string AssessmentId { get; init; }
    public string? AssessmentLocationId { get; init; }
    public required ScanScope ScanScope { get; init; }
    public required CollectionSource CollectionSource { get; init; }
    public required bool CreateCustomerDevice { get; init; }
    public required string TenantDisplayName { get; init; }
    public required string CustomerDisplayName { get; init; }
    public string? LocationDisplayName { get; init; }
    public string? MachineLabel { get; init; }
    public string? TenantLogoUrl { get; init; }
    public string? CustomerLogoUrl { get; init; }
    public required string ConsentVersion { get; init; }
    public required string ConsentText { get; init; }
    /// <summary>Registered with the log sanitizer before the grant is handed on.</summary>
    public required string UploadToken { get; init; }
    public required DateTimeOffset UploadTokenExpiresAt { get; init; }
    public required int CheckInIntervalSeconds { get; init; }
}

/// <summary>An authorized grant with the scan profiles this build knows.</summary>
public sealed class AuthorizedSession
{
    public required AuthorizedScanSessionGrant Grant { get; init; }
    public required IReadOnlyList<ScanProfile> AuthorizedScanProfiles { get; init; }
}

/// <summary>How waiting for the technician's approval ended.</summary>
public enum DeviceSessionOutcomeKind
{
    Authorized,
    Denied,
    Expired,
    RateLimited,
    Error
}

/// <summary>How waiting for approval ended: <see cref="Session"/> when authorized, <see cref="ErrorCode"/> on an error.</summary>
public sealed class DeviceSessionOutcome
{
    public required DeviceSessionOutcomeKind Kind { get; init; }
    public AuthorizedSession? Session { get; init; }
    public string? ErrorCode { get; init; }
}
