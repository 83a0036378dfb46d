using PelbeNia.Scanner.Contracts.Api;
using PelbeNia.Scanner.Contracts.Session;
using PelbeNia.Scanner.Logging;

namespace PelbeNia.Scanner.Authentication;

/// <summary>Device-code authorization: create a device session, then wait for the technician's approval.</summary>
public interface IDeviceSessionAuthorizationService
{
    Task<CreateDeviceSessionResponse> CreateAsync(CreateDeviceSessionRequest request, CancellationToken cancellationToken);

    Task<DeviceSessionOutcome> WaitForAuthorizationAsync(
        string deviceSessionId,
        string deviceCode,
        int pollIntervalSeconds,
        Action<int> onPending,
        CancellationToken cancellationToken);
}

/// <summary>Polls the backend until the device session is approved or ends, and hands on the grant with the profiles this build knows.</summary>
public sealed class DeviceSessionAuthorizationService : IDeviceSessionAuthorizationService
{
    private readonly IScannerApiClient _apiClient;
    private readonly ISanitizedLogger _logger;
    private readonly LogSanitizer _sanitizer;
    private readonly TimeProvider _timeProvider;

    public DeviceSessionAuthorizationService(IScannerApiClient apiClient, ISanitizedLogger logger, LogSanitizer sanitizer, TimeProvider? timeProvider = null)
    {
        _apiClient = apiClient ?? throw new ArgumentNullException(nameof(apiClient));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _sanitizer = sanitizer ?? throw new ArgumentNullException(nameof(sanitizer));
        _timeProvider = timeProvider ?? TimeProvider.System;
    }

    /// <summary>A <see cref="ScannerApiException"/> (such as an unsupported scanner version) reaches the caller.</summary>
    public async Task<CreateDeviceSessionResponse> CreateAsync(CreateDeviceSessionRequest request, CancellationToken cancellationToken)
    {
        var response = await _apiClient.CreateDeviceSessionAsync(request, cancellationToken).ConfigureAwait(false);
        // The device code is the poll credential: no log line may show it.
        _sanitizer.RegisterSecret(response.DeviceCode);
        return response;
    }

    /// <summary>
    /// Polls every <paramref name="pollIntervalSeconds"/> (at least one second) until the session is
    /// authorized, denied, expired or refused; cancellation ends the wait with
    /// <see cref="OperationCanceledException"/>.
    /// </summary>
    public async Task<DeviceSessionOutcome> WaitForAuthorizationAsync(
        string deviceSessionId,
        string deviceCode,
        int pollIntervalSeconds,
        Action<int> onPending,
        CancellationToken cancellationToken)
    {
        var interval = TimeSpan.FromSeconds(Math.Max(1, pollIntervalSeconds));
        var request = new PollDeviceSessionRequest { DeviceSessionId = deviceSessionId, DeviceCode = deviceCode };
        while (true)
        {
            await Task.Delay(interval, _timeProvider, cancellationToken).ConfigureAwait(false);

            PollDeviceSessionResponse response;
            try
            {
                response = await _apiClient.PollDeviceSessionAsync(request, cancellationToken).ConfigureAwait(false);
            }
            catch (ScannerApiException ex) when (ex.ErrorCode == ScannerErrorCodes.GrantNotReady)
            {
                // Approved, but the grant is not ready yet: the next poll picks it up.
                continue;
            }
            catch (ScannerApiException ex)
            {
                _logger.Warn(nameof(DeviceSessionAuthorizationService), ex.ErrorCode, "Device session ended without authorization.");
                return new DeviceSessionOutcome
                {
                    Kind = ex.ErrorCode switch
                    {
                        ScannerErrorCodes.AuthorizationDenied => DeviceSessionOutcomeKind.Denied,
                        ScannerErrorCodes.SessionExpired => DeviceSessionOutcomeKind.Expired,
                        ScannerErrorCodes.RateLimited => DeviceSessionOutcomeKind.RateLimited,
                        _ => DeviceSessionOutcomeKind.Error,
                    },
                    ErrorCode = ex.ErrorCode,
                };
            }

            if (response.Status == DeviceSessionStatus.Authorized)
            {
                return new DeviceSessionOutcome { Kind = DeviceSessionOutcomeKind.Authorized, Session = ToAuthorizedSession(response) };
            }

            onPending(response.ExpiresIn ?? 0);
        }
    }

    private AuthorizedSession ToAuthorizedSession(PollDeviceSessionResponse response)
    {
        var uploadToken = response.UploadToken ?? string.Empty;
        _sanitizer.RegisterSecret(uploadToken);
        var scanSessionId = response.ScanSessionId ?? string.Empty;

        var profiles = new List<ScanProfile>();
        foreach (var wireValue in response.AuthorizedScanProfiles ?? Array.Empty<string>())
        {
            if (ScanProfileWireMapping.FromWireValue(wireValue) is { } profile)
            {
                profiles.Add(profile);
            }
            else
            {
                _logger.Warn(nameof(DeviceSessionAuthorizationService), "UNKNOWN_SCAN_PROFILE", $"authorized_scan_profiles holds '{wireValue}', which this build does not know; it is left out.", scanSessionId);
            }
        }

        var grant = new AuthorizedScanSessionGrant
        {
            ScanSessionId = scanSessionId,
            AssessmentId = response.AssessmentId ?? string.Empty,
            AssessmentLocationId = response.AssessmentLocationId,
            ScanScope = response.ScanScope.GetValueOrDefault(),
            CollectionSource = response.CollectionSource.GetValueOrDefault(),
            CreateCustomerDevice = response.CreateCustomerDevice ?? false,
            TenantDisplayName = response.TenantDisplayName ?? string.Empty,
            CustomerDisplayName = response.CustomerDisplayName ?? string.Empty,
            LocationDisplayName = response.LocationDisplayName,
            MachineLabel = response.MachineLabel,
            TenantLogoUrl = response.TenantLogoUrl,
            CustomerLogoUrl = response.CustomerLogoUrl,
            ConsentVersion = response.ConsentVersion ?? string.Empty,
            ConsentText = response.ConsentText ?? string.Empty,
            UploadToken = uploadToken,
            // A missing expiry leaves a token that is already expired, never one that lives forever.
            UploadTokenExpiresAt = response.UploadTokenExpiresAt ?? DateTimeOffset.MinValue,
            CheckInIntervalSeconds = response.CheckInIntervalSeconds ?? 0,
        };
        _logger.Info(nameof(DeviceSessionAuthorizationService), "DEVICE_SESSION_AUTHORIZED", $"Authorized with {profiles.Count} scan profile(s).", scanSessionId);
        return new AuthorizedSession { Grant = grant, AuthorizedScanProfiles = profiles };
    }
}
