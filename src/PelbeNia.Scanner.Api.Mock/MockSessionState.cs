/*
 * Holds one device session's scripted setup and live state; the mock client stores each instance
 * under both its device and scan session ids and updates the settable members as polls, check-ins
 * and uploads arrive.
 */
using PelbeNia.Scanner.Contracts.Api;
using PelbeNia.Scanner.Contracts.Session;

namespace PelbeNia.Scanner.Api.Mock;

/// <summary>
/// Per-session state held by <see cref="MockScannerApiClient"/>.
/// </summary>
internal sealed class MockSessionState
{
    public required string DeviceSessionId { get; init; }

    public required string DeviceCodeHash { get; init; }

    public required MockScenario Scenario { get; init; }

    public required int PollsUntilResolved { get; init; }

    /// <summary>
    /// Incremented under a lock on this object at each poll; with PollsUntilResolved 3, polls 1 and
    /// 2 report pending and poll 3 resolves.
    /// </summary>
    public int PollCount { get; set; }

    public required string ScanSessionId { get; init; }

    public required ScanScope ScanScope { get; init; }

    public required CollectionSource CollectionSource { get; init; }

    public required bool CreateCustomerDevice { get; init; }

    public required string TenantDisplayName { get; init; }

    public required string CustomerDisplayName { get; init; }

    public string? TenantLogoUrl { get; init; }

    public string? CustomerLogoUrl { get; init; }

    public required string AssessmentId { get; init; }

    public string? AssessmentLocationId { get; init; }

    public string? LocationDisplayName { get; init; }

    public string? MachineLabel { get; init; }

    public required IReadOnlyList<string> AuthorizedScanProfiles { get; init; }

    public required string ConsentVersion { get; init; }

    public required string ConsentText { get; init; }

    public required int CheckInIntervalSeconds { get; init; }

    public required string CustomerId { get; init; }

    public string? ProjectId { get; init; }

    public string? UploadTokenHash { get; set; }

    /// <summary>
    /// Set when the token is minted and cleared within that same poll, so only the first authorized
    /// poll returns the raw token.
    /// </summary>
    public string? PendingRawUploadTokenForNextPoll { get; set; }

    /// <summary>
    /// Being non-null marks the upload token as already minted, so later authorized polls don't
    /// replace it.
    /// </summary>
    public DateTimeOffset? UploadTokenExpiresAt { get; set; }

    public bool UploadTokenBurned { get; set; }

    public SessionStatus CurrentStatus { get; set; }

    public int CheckInCallCount { get; set; }

    public string? ReceiptId { get; set; }

    public string? LastIdempotencyKey { get; set; }

    public bool LastHashVerified { get; set; }
}
