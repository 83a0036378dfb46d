/*
 * Exercises DeviceSessionAuthorizationService on top of MockScannerApiClient, whose queued
 * scenarios decide what the polls answer. One LogSanitizer instance is shared by the service and
 * the ListLogger, so the secrets the service sees during authorization are the ones the logger
 * must mask. AuthorizeAsync calls create and then wait, feeding the create response into the wait
 * and collecting each pending callback value in _pending.
 */
using PelbeNia.Scanner.Api.Mock;
using PelbeNia.Scanner.Authentication;
using PelbeNia.Scanner.Contracts.Api;
using PelbeNia.Scanner.Contracts.Session;
using PelbeNia.Scanner.Logging;
using PelbeNia.Scanner.Tests.Support;

namespace PelbeNia.Scanner.Tests.Authentication;

public sealed class DeviceSessionAuthorizationServiceTests
{
    private readonly MockScannerApiClient _api = new();
    private readonly LogSanitizer _sanitizer = new();
    private readonly ListLogger _logger;
    private readonly DeviceSessionAuthorizationService _service;
    /// <summary>
    /// Receives every value the wait reports through its pending callback, so tests can count and
    /// compare them.
    /// </summary>
    private readonly List<int> _pending = new();

    public DeviceSessionAuthorizationServiceTests()
    {
        _logger = new ListLogger(_sanitizer);
        _service = new DeviceSessionAuthorizationService(_api, _logger, _sanitizer, new InstantDelays());
    }

    /// <summary>Create, then wait, as DeviceAuthorizationViewModel does.</summary>
    private async Task<(CreateDeviceSessionResponse Created, DeviceSessionOutcome Outcome)> AuthorizeAsync(string scannerVersion = "2.0.4")
    {
        var created = await _service.CreateAsync(new CreateDeviceSessionRequest { ScannerVersion = scannerVersion, SchemaVersionsSupported = new[] { "1.0" } }, CancellationToken.None);
        var outcome = await _service.WaitForAuthorizationAsync(created.DeviceSessionId, created.DeviceCode, created.PollIntervalSeconds, _pending.Add, CancellationToken.None);
        return (created, outcome);
    }

    [Fact]
    public async Task Default_scenario_is_authorized_with_the_device_grant_and_no_log_line_shows_its_secrets()
    {
        var (created, outcome) = await AuthorizeAsync();

        Assert.Equal(DeviceSessionOutcomeKind.Authorized, outcome.Kind);
        var session = outcome.Session!;
        Assert.Equal(new[] { ScanProfile.WorkstationStandard, ScanProfile.ServerStandard }, session.AuthorizedScanProfiles);
        var grant = session.Grant;
        Assert.Equal(ScanScope.Device, grant.ScanScope);
        Assert.Equal(CollectionSource.CustomerDevice, grant.CollectionSource);
        Assert.True(grant.CreateCustomerDevice);
        Assert.Equal("1.0", grant.ConsentVersion);
        Assert.Equal(30, grant.CheckInIntervalSeconds);
        Assert.True(grant.UploadTokenExpiresAt > DateTimeOffset.UtcNow);
        Assert.False(string.IsNullOrEmpty(grant.UploadToken));

        // The device code and upload token are logged only after authorization, which checks that
        // the shared sanitizer already knows them as secrets and masks them in every recorded
        // line.
        _logger.Info("Test", "AFTER_AUTH", $"code={created.DeviceCode} token={grant.UploadToken}");
        Assert.All(_logger.Lines, line =>
        {
            Assert.DoesNotContain(created.DeviceCode, line);
            Assert.DoesNotContain(grant.UploadToken, line);
        });
    }

    [Theory]
    [InlineData(MockScenario.Denied, DeviceSessionOutcomeKind.Denied)]
    [InlineData(MockScenario.ExpiresBeforeAuthorization, DeviceSessionOutcomeKind.Expired)]
    [InlineData(MockScenario.GrantNotReadyThenAuthorized, DeviceSessionOutcomeKind.Authorized)]
    public async Task Terminal_poll_answers_map_to_outcome_kinds(MockScenario scenario, DeviceSessionOutcomeKind expected)
    {
        // With pollsUntilResolved set to 2, each scenario reports pending exactly once, with 896,
        // whichever outcome kind follows.
        _api.EnqueueScenario(scenario, pollsUntilResolved: 2);

        var (_, outcome) = await AuthorizeAsync();

        Assert.Equal(expected, outcome.Kind);
        Assert.Equal(new[] { 896 }, _pending);
    }

    [Fact]
    public async Task A_too_old_scanner_is_refused_at_create()
    {
        // A scanner version of 0.9.0 is refused by the create call itself, so the wait is never
        // reached.
        var refusal = await Assert.ThrowsAsync<ScannerApiException>(() => AuthorizeAsync("0.9.0"));
        Assert.Equal(ScannerErrorCodes.ScannerVersionUnsupported, refusal.ErrorCode);
    }

    [Fact]
    public async Task Cancellation_ends_the_wait()
    {
        var created = await _service.CreateAsync(new CreateDeviceSessionRequest(), CancellationToken.None);
        // The token is already canceled, so the wait ends in cancellation; ThrowsAnyAsync also
        // accepts derived types such as TaskCanceledException.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() =>
            _service.WaitForAuthorizationAsync(created.DeviceSessionId, created.DeviceCode, 1, _ => { }, new CancellationToken(canceled: true)));
    }
}
