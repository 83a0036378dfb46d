using PelbeNia.Scanner.Contracts.Session;

namespace PelbeNia.Scanner.Contracts.Payload;

/// <summary>
/// The v1 assessment payload uploaded by <c>completeAssessmentUpload</c>. The optional sections are
/// JSON objects when present; after a round trip through JSON they arrive as
/// <see cref="System.Text.Json.JsonElement"/>.
/// </summary>
public sealed class AssessmentData
{
    public required string SchemaVersion { get; init; }
    public required string ScannerVersion { get; init; }
    public required string ScanSessionId { get; init; }
    public string? AssessmentId { get; init; }
    public string? AssessmentLocationId { get; init; }
    public ScanScope ScanScope { get; init; }
    public CollectionSource CollectionSource { get; init; }
    public bool CreateCustomerDevice { get; init; }
    public string? ConsentVersion { get; init; }
    public DateTimeOffset ScanStartedAt { get; init; }
    public DateTimeOffset ScanCompletedAt { get; init; }
    public IReadOnlyList<string> ScanTypesCompleted { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> ScanTypesFailed { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> AuthorizedProfilesCompleted { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> AuthorizedProfilesFailed { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> Warnings { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> Errors { get; init; } = Array.Empty<string>();
    /// <summary>Required for device scope, forbidden for location scope.</summary>
    public DeviceIdentity? DeviceIdentity { get; init; }
    public object? DiskSpace { get; init; }
    public object? SecurityPosture { get; init; }
    public object? NetworkInfo { get; init; }
    public object? CustomData { get; init; }
    public object? PiiScan { get; init; }
}

/// <summary>
/// Identity of the scanned device: the fingerprint plus the normalized identity fields.
/// </summary>
public sealed class DeviceIdentity
{
    public required string FingerprintHash { get; init; }
    public required string FingerprintVersion { get; init; }
    public string? ComputerName { get; init; }
    public string? Manufacturer { get; init; }
    public string? Model { get; init; }
    public string? Hostname { get; init; }
    public string? MachineName { get; init; }
    public string? LoggedInUser { get; init; }
    public string? ScannerProcessUser { get; init; }
    public string? SerialNumber { get; init; }
    public string? SystemUuid { get; init; }
    public string? Domain { get; init; }
    /// <summary><c>workgroup</c>, <c>domain_joined</c>, <c>entra_joined</c>, <c>hybrid_joined</c> or <c>unknown</c>.</summary>
    public string? JoinType { get; init; }
}
