using System;
using System.Threading;
using System.Threading.Tasks;
using PelbeNia.Scanner.Contracts.Api;
using PelbeNia.Scanner.Logging;

namespace PelbeNia.Scanner.Core;

/// <summary>
/// Polls the MSP API at the configured check-in interval while a scan session is active, and notifies
/// callers when the server requests a stop. A failed check-in is logged and retried on the next round.
/// </summary>
public sealed class CheckInScheduler
{
    private readonly IScannerApiClient _apiClient;
    private readonly ISanitizedLogger _logger;
    private readonly TimeProvider _timeProvider;

    public CheckInScheduler(IScannerApiClient apiClient, ISanitizedLogger logger, TimeProvider? timeProvider = null)
    {
        _apiClient = apiClient;
        _logger = logger;
        _timeProvider = timeProvider ?? TimeProvider.System;
    }

    /// <param name="buildRequest">
    /// Builds a fresh CheckInRequest for each poll.
    /// </param>
    /// <param name="onResponse">
    /// Invoked with every successful CheckInResponse, before the session status is checked.
    /// </param>
    public async Task RunAsync(
        string scanSessionId,
        int intervalSeconds,
        Func<CheckInRequest> buildRequest,
        Action<CheckInResponse> onResponse,
        CancellationToken cancellationToken)
    {
        // Intervals below 5 seconds are raised to 5, so a zero or negative setting cannot turn
        // this into a tight polling loop; 2 becomes 5, 30 stays 30.
        var interval = TimeSpan.FromSeconds(Math.Max(5, intervalSeconds));

        try
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                // The delay comes before the first call, so the first check-in happens one
                // interval after start, not immediately.
                await Task.Delay(interval, _timeProvider, cancellationToken);

                CheckInResponse response;
                try
                {
                    // A refusal or an unreachable backend is caught here; any other exception from
                    // the client or from buildRequest leaves RunAsync.
                    response = await _apiClient.CheckInAsync(buildRequest(), cancellationToken);
                }
                catch (ScannerApiException ex)
                {
                    // Do not retry immediately or back off — the next Delay round is the natural retry.
                    _logger.Warn(nameof(CheckInScheduler), ex.ErrorCode, "Check-in failed; will retry on the next interval.", scanSessionId);
                    continue;
                }
                catch (HttpRequestException)
                {
                    _logger.Warn(nameof(CheckInScheduler), "CHECK_IN_UNREACHABLE", "Check-in could not reach the backend; will retry on the next interval.", scanSessionId);
                    continue;
                }

                // The callback sees the response even when it reports a stop, so callers can act
                // on the final status.
                onResponse(response);

                // Any status other than Paired ends polling for good; nothing restarts it.
                if (response.SessionStatus != SessionStatus.Paired)
                {
                    _logger.Info(nameof(CheckInScheduler), "CHECK_IN_STOP_REQUESTED", $"Server reports session_status={response.SessionStatus}; stopping check-ins.", scanSessionId);
                    return;
                }
            }
        }
        catch (OperationCanceledException)
        {
            // Normal shutdown path.
        }
    }
}
