/*
 * Declares one asynchronous check of a scanner version against a release channel that yields an
 * UpdateCheckResult.
 */
using PelbeNia.Scanner.Contracts.Api;

namespace PelbeNia.Scanner.Update;

public interface IReleaseManifestChecker
{
    Task<UpdateCheckResult> CheckAsync(string currentScannerVersion, ReleaseChannel channel, CancellationToken cancellationToken);
}
