using PelbeNia.Scanner.Contracts.Payload;

namespace PelbeNia.Scanner.Upload;

/// <summary>
/// Performs the secure manifest + encrypted payload upload flow.
/// </summary>
public interface IUploadService
{
    /// <summary>
    /// Implementations take the caller's cancellation token explicitly; no default is supplied
    /// here.
    /// </summary>
    Task<UploadOutcome> UploadAsync(UploadRequest request, CancellationToken cancellationToken);
}
