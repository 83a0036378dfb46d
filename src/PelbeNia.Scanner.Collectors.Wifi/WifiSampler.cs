/*
 * Runs one Wi-Fi survey pass against an injected WLAN client and gateway pinger and folds the
 * answers into a WifiSnapshotResult. CaptureAsync first enumerates adapters and returns early with
 * HasWirelessInterface false if that fails or finds none. Otherwise it picks a primary adapter and
 * runs the connection, BSS-list and available-network queries against it in turn. A failed query
 * adds a note and leaves its part empty or null instead of aborting, and the BSS list also
 * supplies the connection's direct RSSI and channel. Latency is always probed, the loss burst only
 * on request, and Dispose releases the WLAN client after capture.
 */
using PelbeNia.Scanner.Collectors.Wifi.Interop;
using PelbeNia.Scanner.Collectors.Wifi.Network;
using PelbeNia.Scanner.Collectors.Wifi.Radio;

namespace PelbeNia.Scanner.Collectors.Wifi;

/// <summary>
/// Full Wi-Fi sampling pipeline -> <see cref="WifiSnapshotResult"/>:
/// wireless interface enumeration, current connection (SSID/BSSID/signal/channel/frequency/radio/encryption/rates),
/// visible SSID/BSSID networks, channel usage, gateway latency + optional packet-loss burst.
///
/// Skips gracefully when no Wi-Fi adapter is available or the WLAN query fails.
/// </summary>
public sealed class WifiSampler : IDisposable
{
    /// <summary>
    /// Owned by the sampler: Dispose disposes it, whichever constructor supplied it.
    /// </summary>
    private readonly IWlanClient _wlanClient;
    private readonly IGatewayPinger _gatewayPinger;

    public WifiSampler()
        : this(new WlanClient(), new GatewayPinger())
    {
    }

    /// <summary>
    /// Lets callers supply their own WLAN client and pinger; the parameterless constructor wires
    /// the real implementations.
    /// </summary>
    public WifiSampler(IWlanClient wlanClient, IGatewayPinger gatewayPinger)
    {
        _wlanClient = wlanClient;
        _gatewayPinger = gatewayPinger;
    }

    /// <summary>Diagnostic: the native notification count reported by the WLAN client.</summary>
    public int NativeNotificationCount => _wlanClient.NativeNotificationCount;

    public async Task<WifiSnapshotResult> CaptureAsync(
        bool includePacketLossBurst,
        int packetLossPingCount,
        string? locationMarker,
        CancellationToken cancellationToken)
    {
        // Taken once, before any query, so the snapshot and the connection sample share one
        // timestamp.
        var capturedAt = DateTimeOffset.UtcNow;
        var notes = new List<string>();

        var enumerateResult = _wlanClient.EnumerateInterfaces();
        if (!enumerateResult.Succeeded)
        {
            // This note and the zero-adapter note begin with the prefix the collector filters out,
            // so these cases show as HasWirelessInterface false rather than as warnings; change
            // the wording in both places together.
            notes.Add(
                $"No wireless interface available on this machine (WLAN AutoConfig unavailable: {enumerateResult.ErrorMessage ?? "query failed"}).");
            return new WifiSnapshotResult
            {
                CapturedAt = capturedAt,
                HasWirelessInterface = false,
                Notes = notes
            };
        }

        // A successful call with a null list is handled the same as zero adapters.
        var interfaces = enumerateResult.Value ?? Array.Empty<WlanInterfaceInfo>();
        if (interfaces.Count == 0)
        {
            notes.Add("No wireless interface available on this machine (WLAN AutoConfig reports zero adapters).");
            return new WifiSnapshotResult
            {
                CapturedAt = capturedAt,
                HasWirelessInterface = false,
                Notes = notes
            };
        }

        var interfaceSummaries = interfaces.Select(i => new WifiInterfaceSummary
        {
            InterfaceId = i.InterfaceGuid.ToString(),
            Description = i.Description,
            StateDescription = WifiRadioMapper.DescribeInterfaceState(i.StateCode)
        }).ToArray();

        // Prefer a connected interface (state 1 = connected) as the primary `current_connection` source;
        // fall back to the first enumerated adapter.
        var primaryInterface = interfaces.FirstOrDefault(i => i.StateCode == 1u)
            ?? interfaces[0];

        // Only the primary adapter is queried; any other adapters appear just in Interfaces.
        var connectionResult = _wlanClient.GetCurrentConnection(primaryInterface.InterfaceGuid);
        if (!connectionResult.Succeeded)
        {
            notes.Add($"Current-connection query unavailable: {connectionResult.ErrorMessage ?? "query failed"}.");
        }

        // Starts empty so that a failed BSS query still lets the connection sample and channel
        // usage run, just without direct RSSI or channel data.
        IReadOnlyList<WlanBssEntryInfo> bssEntries = Array.Empty<WlanBssEntryInfo>();
        var bssResult = _wlanClient.GetBssEntries(primaryInterface.InterfaceGuid);
        if (!bssResult.Succeeded)
        {
            notes.Add($"Visible BSSID list unavailable: {bssResult.ErrorMessage ?? "query failed"}.");
        }
        else
        {
            bssEntries = bssResult.Value ?? Array.Empty<WlanBssEntryInfo>();
        }

        var networkResult = _wlanClient.GetAvailableNetworks(primaryInterface.InterfaceGuid);
        if (!networkResult.Succeeded)
        {
            notes.Add($"Visible network list unavailable: {networkResult.ErrorMessage ?? "query failed"}.");
        }

        // Value is read only on success, so a failed call yields no visible networks whatever it
        // returned.
        var availableNetworks = networkResult.Succeeded
            ? networkResult.Value ?? Array.Empty<WlanAvailableNetworkInfo>()
            : Array.Empty<WlanAvailableNetworkInfo>();
        var visibleNetworks = availableNetworks.Select(BuildVisibleNetwork).ToArray();
        var visibleBssids = bssEntries.Select(BuildVisibleBssid).ToArray();

        // Built from BSS entries rather than the SSID list, since only BSS entries carry a centre
        // frequency.
        var channelUsage = BuildChannelUsage(visibleBssids);

        WifiSignalSample? currentConnection = null;
        // Both a failed query and a successful one with no value leave CurrentConnection null.
        var connectionInfo = connectionResult.Succeeded ? connectionResult.Value : null;
        if (connectionInfo is not null)
        {
            currentConnection = BuildSignalSample(primaryInterface.InterfaceGuid, connectionInfo, bssEntries, capturedAt, locationMarker);
        }

        // The gateway is looked up for the primary adapter, and the result is passed unchanged to
        // both measurements, even when discovery finds none.
        var gatewayIp = _gatewayPinger.DiscoverDefaultGateway(primaryInterface.InterfaceGuid);
        var latency = await _gatewayPinger.MeasureLatencyAsync(gatewayIp, cancellationToken).ConfigureAwait(false);

        PacketLossSample? packetLoss = null;
        if (includePacketLossBurst)
        {
            // Awaited after the latency probe, so the two never overlap.
            packetLoss = await _gatewayPinger.MeasurePacketLossAsync(gatewayIp, packetLossPingCount, cancellationToken).ConfigureAwait(false);
        }

        return new WifiSnapshotResult
        {
            CapturedAt = capturedAt,
            HasWirelessInterface = true,
            Interfaces = interfaceSummaries,
            CurrentConnection = currentConnection,
            VisibleNetworks = visibleNetworks,
            VisibleBssids = visibleBssids,
            ChannelUsage = channelUsage,
            GatewayLatency = latency,
            PacketLoss = packetLoss,
            Notes = notes
        };
    }

    private static WifiSignalSample BuildSignalSample(
        Guid interfaceGuid,
        WlanConnectionInfo connectionInfo,
        IReadOnlyList<WlanBssEntryInfo> bssEntries,
        DateTimeOffset timestamp,
        string? locationMarker)
    {
        // Matching uses case-insensitive BSSID text. With no BSSID or no matching entry, dBm falls
        // back to the quality estimate and channel, band and frequency stay null.
        var matchingEntry = connectionInfo.Bssid is null
            ? null
            : bssEntries.FirstOrDefault(e => string.Equals(e.Bssid, connectionInfo.Bssid, StringComparison.OrdinalIgnoreCase));

        int? estimatedDbm;
        bool dbmFromDirectRssi;
        if (matchingEntry is not null)
        {
            estimatedDbm = matchingEntry.RssiDbm;
            dbmFromDirectRssi = true;
        }
        else
        {
            estimatedDbm = EstimateDbmFromQuality(connectionInfo.SignalQualityPercent);
            dbmFromDirectRssi = false;
        }

        var (band, channel) = matchingEntry is null
            ? (null, null)
            : WifiRadioMapper.DescribeChannel(matchingEntry.ChannelCenterFrequencyKHz);
        // Zero kHz is treated as unknown; otherwise, for example, 2437000 kHz becomes 2437.0 MHz.
        double? frequencyMHz = matchingEntry is null || matchingEntry.ChannelCenterFrequencyKHz == 0
            ? null
            : matchingEntry.ChannelCenterFrequencyKHz / 1000.0;

        return new WifiSignalSample
        {
            Timestamp = timestamp,
            IsConnected = true,
            InterfaceId = interfaceGuid.ToString(),
            Ssid = connectionInfo.Ssid,
            Bssid = connectionInfo.Bssid,
            SignalQualityPercent = connectionInfo.SignalQualityPercent,
            EstimatedSignalStrengthDbm = estimatedDbm,
            DbmFromDirectRssiReading = dbmFromDirectRssi,
            RadioTypeCode = connectionInfo.PhyTypeCode,
            RadioType = WifiRadioMapper.DescribeRadioType(connectionInfo.PhyTypeCode),
            Channel = channel,
            FrequencyMHz = frequencyMHz,
            Band = band,
            AuthAlgorithmCode = connectionInfo.AuthAlgorithmCode,
            AuthenticationType = WifiRadioMapper.DescribeAuthAlgorithm(connectionInfo.AuthAlgorithmCode),
            CipherAlgorithmCode = connectionInfo.CipherAlgorithmCode,
            EncryptionType = WifiRadioMapper.DescribeCipherAlgorithm(connectionInfo.CipherAlgorithmCode),
            ReceiveRateKbps = connectionInfo.ReceiveRateKbps,
            TransmitRateKbps = connectionInfo.TransmitRateKbps,
            LocationMarker = locationMarker
        };
    }

    /// <summary>
    /// Maps quality linearly: the clamped percentage is halved, 100 is subtracted, and the result
    /// is clamped to -100..-50. For example, 61 % gives 30.5, truncated to 30, so -70 dBm; 100 %
    /// gives -50; null or 0 gives -100.
    /// </summary>
    private static int EstimateDbmFromQuality(uint? qualityPercent)
    {
        if (qualityPercent is null)
        {
            return -100;
        }
        return Math.Clamp((int)(Math.Clamp(qualityPercent.Value, 0u, 100u) / 2.0) - 100, -100, -50);
    }

    /// <summary>
    /// Each entry takes its channel, band and RSSI from its own record, so no lookup is needed,
    /// unlike for the connection sample.
    /// </summary>
    private static WifiVisibleBssid BuildVisibleBssid(WlanBssEntryInfo entry)
    {
        var (band, channel) = WifiRadioMapper.DescribeChannel(entry.ChannelCenterFrequencyKHz);
        double? frequencyMHz = entry.ChannelCenterFrequencyKHz == 0 ? null : entry.ChannelCenterFrequencyKHz / 1000.0;
        return new WifiVisibleBssid
        {
            Ssid = entry.Ssid,
            Bssid = entry.Bssid,
            RadioTypeCode = entry.PhyTypeCode,
            RadioType = WifiRadioMapper.DescribeRadioType(entry.PhyTypeCode),
            EstimatedSignalStrengthDbm = entry.RssiDbm,
            SignalQualityPercent = entry.LinkQualityPercent,
            Channel = channel,
            FrequencyMHz = frequencyMHz,
            Band = band
        };
    }

    private static WifiVisibleNetwork BuildVisibleNetwork(WlanAvailableNetworkInfo network)
    {
        return new WifiVisibleNetwork
        {
            Ssid = network.Ssid,
            BssidCount = network.NumberOfBssids,
            Connectable = network.Connectable,
            SignalQualityPercent = network.SignalQualityPercent,
            SecurityEnabled = network.SecurityEnabled,
            AuthAlgorithmCode = network.AuthAlgorithmCode,
            AuthenticationType = WifiRadioMapper.DescribeAuthAlgorithm(network.AuthAlgorithmCode),
            CipherAlgorithmCode = network.CipherAlgorithmCode,
            EncryptionType = WifiRadioMapper.DescribeCipherAlgorithm(network.CipherAlgorithmCode)
        };
    }

    private static IReadOnlyList<WifiChannelUsage> BuildChannelUsage(IReadOnlyList<WifiVisibleBssid> visibleBssids)
    {
        // Entries missing a channel or band are dropped, and the rest are grouped by that pair.
        // For example, two BSSIDs on channel 36 in the same band give one row with count 2. Rows
        // are sorted by band text, then channel.
        return visibleBssids
            .Where(b => b.Channel is not null && b.Band is not null)
            .GroupBy(b => (Channel: b.Channel!.Value, Band: b.Band!))
            .Select(g => new WifiChannelUsage
            {
                Channel = g.Key.Channel,
                Band = g.Key.Band,
                VisibleNetworkCount = g.Count()
            })
            .OrderBy(c => c.Band)
            .ThenBy(c => c.Channel)
            .ToArray();
    }

    public void Dispose()
    {
        _wlanClient.Dispose();
    }
}
