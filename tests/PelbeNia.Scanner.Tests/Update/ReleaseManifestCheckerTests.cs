/*
 * Checks that CheckAsync, given the mock API, refuses with NotSupportedException and logs exactly
 * one MANIFEST_ENDPOINT_ORPHANED line.
 */
using PelbeNia.Scanner.Api.Mock;
using PelbeNia.Scanner.Contracts.Api;
using PelbeNia.Scanner.Tests.Support;
using PelbeNia.Scanner.Update;

namespace PelbeNia.Scanner.Tests.Update;

public sealed class ReleaseManifestCheckerTests
{
    [Fact]
    public void CheckAsync_logs_its_warning_and_refuses()
    {
        var logger = new ListLogger();
        var checker = new ReleaseManifestChecker(new MockScannerApiClient(), logger);

        // Assert.Throws, not ThrowsAsync, so the call must throw synchronously before a task is
        // returned.
        Assert.Throws<NotSupportedException>(() => { _ = checker.CheckAsync("2.0.4", ReleaseChannel.Production, CancellationToken.None); });
        Assert.Contains("MANIFEST_ENDPOINT_ORPHANED", Assert.Single(logger.Lines));
    }
}
