/*
 * Finds the IPv4 gateway of an operational Wi-Fi adapter and probes it with ICMP echo to produce
 * latency and packet-loss samples. The string DiscoverDefaultGateway returns fits the
 * gatewayIpAddress parameter of both measuring methods, which turn a null or blank value into a
 * failed or empty sample rather than an exception. Each probe creates its own Ping with the shared
 * 1500 ms timeout, lets cancellation propagate, and folds ping errors into the returned sample.
 */
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace PelbeNia.Scanner.Collectors.Wifi.Network;

/// <summary>
/// Pings the default gateway once via <see cref="Ping"/> with a 1500ms timeout.
/// Degrades gracefully — a failed/timed-out ping returns <c>Success = false</c> with the status
/// filled in rather than throwing.
/// </summary>
public sealed class GatewayPinger : IGatewayPinger
{
    /// <summary>
    /// Per-ping timeout; with the cap of 10 pings and 250 ms gaps, one MeasurePacketLossAsync call
    /// takes roughly 10 × 1500 + 9 × 250 = 17250 ms when every ping times out.
    /// </summary>
    private const int PingTimeoutMs = 1500;

    /// <summary>
    /// Finds an IPv4 default gateway, preferring the operational wireless adapter (identified by
    /// its network-interface ID matching <paramref name="preferredInterfaceId"/> when provided).
    /// </summary>
    /// <remarks>
    /// The native Wi-Fi handle's interface GUID and <see cref="NetworkInterface.Id"/> refer to the
    /// same adapter instance, but not necessarily in a directly comparable format (the managed
    /// property may carry braces). Comparison is done on the braceless, ignore-case form of both.
    /// </remarks>
    public string? DiscoverDefaultGateway(Guid? preferredInterfaceId)
    {
        try
        {
            // Only Wi-Fi adapters that are Up are considered, so wired gateways are never returned
            // and a machine with no active wireless adapter gets null.
            var wirelessAdapters = NetworkInterface.GetAllNetworkInterfaces()
                .Where(nic => nic.OperationalStatus == OperationalStatus.Up
                              && nic.NetworkInterfaceType == NetworkInterfaceType.Wireless80211)
                .ToList();

            // When the preferred adapter is absent or has no IPv4 gateway, control falls through
            // to the scan below, which takes the first wireless adapter in enumeration order that
            // has one, possibly the preferred one again.
            if (preferredInterfaceId is Guid preferredId)
            {
                var preferred = wirelessAdapters.FirstOrDefault(
                    nic => IdsMatch(nic.Id, preferredId));

                var gateway = TryGetIPv4Gateway(preferred);
                if (gateway is not null)
                {
                    return gateway;
                }
            }

            foreach (var nic in wirelessAdapters)
            {
                var gateway = TryGetIPv4Gateway(nic);
                if (gateway is not null)
                {
                    return gateway;
                }
            }

            return null;
        }
        catch (NetworkInformationException)
        {
            // Enumeration failure is reported the same way as finding no gateway, which the
            // measuring methods turn into a no-gateway sample.
            return null;
        }
    }

    private static bool IdsMatch(string networkInterfaceId, Guid interfaceGuid)
    {
        // Strip any braces from the managed ID ({GUID} → GUID) then compare in "D" form —
        // the 8-4-4-4-12 hex-with-dashes layout.
        return string.Equals(
            networkInterfaceId.Trim('{', '}'),
            interfaceGuid.ToString(),
            StringComparison.OrdinalIgnoreCase);
    }

    private static string? TryGetIPv4Gateway(NetworkInterface? nic)
    {
        // A null adapter comes from FirstOrDefault finding no ID match; returning null here lets
        // the caller fall back to the scan.
        if (nic is null)
        {
            return null;
        }

        try
        {
            // Takes the first IPv4 entry in the gateway list, skipping any IPv6 entries before it;
            // an adapter with only IPv6 gateways yields null.
            return nic.GetIPProperties()
                      .GatewayAddresses
                      .Select(g => g.Address)
                      .FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork)?.ToString();
        }
        catch (NetworkInformationException)
        {
            return null;
        }
    }

    public async Task<GatewayLatencySample> MeasureLatencyAsync(string? gatewayIpAddress, CancellationToken cancellationToken)
    {
        // Taken before pinging, so the sample marks when the probe started rather than when the
        // reply or timeout arrived.
        var timestamp = DateTimeOffset.UtcNow;

        if (string.IsNullOrWhiteSpace(gatewayIpAddress))
        {
            return new GatewayLatencySample
            {
                Timestamp = timestamp,
                GatewayIpAddress = null,
                Success = false,
                Status = "No default gateway found for the wireless interface.",
            };
        }

        try
        {
            using var ping = new Ping();
            // WaitAsync lets the token end the wait early with OperationCanceledException even
            // though the ping call itself takes no token.
            var reply = await ping.SendPingAsync(gatewayIpAddress, PingTimeoutMs)
                                  .WaitAsync(cancellationToken)
                                  .ConfigureAwait(false);

            // RoundtripTimeMs stays null unless the reply succeeded, so a timeout is not read as a
            // 0 ms roundtrip; Status carries the IPStatus name, such as TimedOut.
            return new GatewayLatencySample
            {
                Timestamp = timestamp,
                GatewayIpAddress = gatewayIpAddress,
                Success = reply.Status == IPStatus.Success,
                RoundtripTimeMs = reply.Status == IPStatus.Success ? reply.RoundtripTime : null,
                Status = reply.Status.ToString(),
            };
        }
        catch (OperationCanceledException)
        {
            // Rethrown so the caller's stop request ends the operation instead of being recorded
            // as a failed ping.
            throw;
        }
        catch (Exception ex) when (ex is PingException or InvalidOperationException)
        {
            return new GatewayLatencySample
            {
                Timestamp = timestamp,
                GatewayIpAddress = gatewayIpAddress,
                Success = false,
                Status = $"{ex.GetType().Name}: {ex.Message}",
            };
        }
    }

    public async Task<PacketLossSample> MeasurePacketLossAsync(string? gatewayIpAddress, int pingCount, CancellationToken cancellationToken)
    {
        var timestamp = DateTimeOffset.UtcNow;
        // Bounds the burst to 1–10 pings, e.g. 0 becomes 1 and 25 becomes 10.
        pingCount = Math.Clamp(pingCount, 1, 10);

        if (string.IsNullOrWhiteSpace(gatewayIpAddress))
        {
            // With no gateway nothing is sent, so the sample reports 0 of 0 pings and 0% loss;
            // PingsSent = 0 is what distinguishes it from a clean run.
            return new PacketLossSample
            {
                Timestamp = timestamp,
                GatewayIpAddress = null,
                PingsSent = 0,
                PingsReceived = 0,
                PacketLossPercent = 0,
            };
        }

        var roundtrips = new List<double>();
        var sent = 0;
        var received = 0;

        for (var i = 0; i < pingCount; i++)
        {
            // Checked before each attempt so a cancelled token stops the burst before another ping
            // is counted in sent.
            cancellationToken.ThrowIfCancellationRequested();
            sent++;
            try
            {
                using var ping = new Ping();
                var reply = await ping.SendPingAsync(gatewayIpAddress, PingTimeoutMs)
                                      .WaitAsync(cancellationToken)
                                      .ConfigureAwait(false);

                if (reply.Status == IPStatus.Success)
                {
                    received++;
                    roundtrips.Add(reply.RoundtripTime);
                }
            }
            catch (Exception ex) when (ex is PingException or InvalidOperationException)
            {
                // A failed/timed-out ping counts as lost, not as a hard error.
            }

            // Spacing is inserted only between pings, so 4 pings incur 3 gaps of 250 ms.
            if (i < pingCount - 1)
            {
                await Task.Delay(BurstSpacing, cancellationToken).ConfigureAwait(false);
            }
        }

        // Every attempt that did not return Success counts as lost, including timeouts and caught
        // exceptions; e.g. sent 4, received 3 gives 1 / 4 × 100 = 25.0%, then rounded to one
        // decimal.
        var lossPercent = sent == 0 ? 0d : (sent - received) / (double)sent * 100.0;

        return new PacketLossSample
        {
            Timestamp = timestamp,
            GatewayIpAddress = gatewayIpAddress,
            PingsSent = sent,
            PingsReceived = received,
            PacketLossPercent = Math.Round(lossPercent, 1),
            RoundtripTimesMs = roundtrips,
        };
    }

    /// <summary>
    /// Gap between consecutive pings in a burst, used only by MeasurePacketLossAsync.
    /// </summary>
    private static readonly TimeSpan BurstSpacing = TimeSpan.FromMilliseconds(250);
}
