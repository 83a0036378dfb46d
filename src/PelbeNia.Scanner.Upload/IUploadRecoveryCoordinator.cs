using PelbeNia.Scanner.Contracts.Payload;

namespace PelbeNia.Scanner.Upload;

/// <summary>
/// Coordinates fresh upload-token requests with durable per-session artifacts so interrupted upload
/// attempts can be reclaimed safely and successful uploads can be recognized on later launches.
/// </summary>
public interface IUploadRecoveryCoordinator
{
    /// <summary>
    /// Recovers durable session folders on startup, reclaiming uncertain uploading states so a new
    /// upload token can be requested safely.
    /// </summary>
    Task RecoverPendingUploadsAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Uploads the manifest and encrypted payload for the supplied session folder using a freshly
    /// requested one-time upload token and session correlation value.
    /// </summary>
    Task<UploadAttemptResult> UploadAsync(
        string sessionDirectory,
        string scanSessionId,
        string uploadToken,
        AssessmentData payload,
        CancellationToken cancellationToken = default);
}
