/*
 * Defines the result shape of an update check and a checker whose only behaviour is to log a
 * warning and then throw. The constructor stores the client, the logger and the expected publisher
 * and download host. Those stored values are used only to build the warning text, so no
 * UpdateCheckResult is ever produced here.
 */
using PelbeNia.Scanner.Contracts.Api;
using PelbeNia.Scanner.Logging;

namespace PelbeNia.Scanner.Update;

/// <summary>
/// Every property is required and init-only, so an instance must set all six in one object
/// initializer and cannot be changed afterward.
/// </summary>
public sealed class UpdateCheckResult
{
    public required bool ManifestTrusted { get; init; }
    public required bool CurrentVersionSupported { get; init; }
    public required bool UpdateAvailable { get; init; }
    public required bool UpdateMandatory { get; init; }
    public required ReleaseManifestResponse Manifest { get; init; }
    public required IReadOnlyList<string> ValidationErrors { get; init; }
}

/// <summary>
/// Contract v1.0 defines no release-manifest endpoint, so there is nothing for this
/// checker to call: CheckAsync logs a warning and throws NotSupportedException.
/// CompositionRoot does not register this class for that reason.
/// </summary>
public sealed class ReleaseManifestChecker : IReleaseManifestChecker
{
    private readonly IScannerApiClient _apiClient;
    private readonly ISanitizedLogger _logger;
    private readonly string _expectedPublisher;
    private readonly string _expectedDownloadHost;

    public ReleaseManifestChecker(
        IScannerApiClient apiClient,
        ISanitizedLogger logger,
        string expectedPublisher = "PelbeNia, LLC",
        string expectedDownloadHost = "downloads.scanner-vendor.example")
    {
        _apiClient = apiClient;
        _logger = logger;
        _expectedPublisher = expectedPublisher;
        _expectedDownloadHost = expectedDownloadHost;
    }

    /// <summary>
    /// The method is not async, so the exception is thrown straight at the call site rather than
    /// carried in a returned task. The cancellationToken is never consulted.
    /// </summary>
    public Task<UpdateCheckResult> CheckAsync(
        string currentScannerVersion,
        ReleaseChannel channel,
        CancellationToken cancellationToken)
    {
        // The client is touched only through its runtime type name; no method is called on it.
        _logger.Warn(
            nameof(ReleaseManifestChecker),
            "MANIFEST_ENDPOINT_ORPHANED",
            $"CheckAsync({channel}) was called against a '{_apiClient.GetType().Name}' client, expecting " +
            $"publisher '{_expectedPublisher}' / download host '{_expectedDownloadHost}', but the " +
            "authoritative contract v1.0 defines no release-manifest endpoint — there is nothing to call.");

        throw new NotSupportedException(
            "ReleaseManifestChecker.CheckAsync has no corresponding server endpoint in contract v1.0 " +
            "and must not be called from the live flow. CompositionRoot never registers this class for that reason.");
    }
}
