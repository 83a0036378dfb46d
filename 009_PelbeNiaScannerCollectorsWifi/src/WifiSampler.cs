using System.Runtime.InteropServices;
using PelbeNia.Scanner.Collectors.Wifi.Interop;
using PelbeNia.Scanner.Collectors.Wifi.Network;
using PelbeNia.Scanner.Collectors.Wifi.Radio;

namespace PelbeNia.Scanner.Collectors.Wifi;

/// <summary>
/// Owns one native WLAN client handle for the duration of a survey and exposes the one-shot
/// snapshot used by the Wi-Fi collector.
/// </summary>
public sealed class WifiSampler : IDisposable
{
    /// <summary>
    /// All native queries go through one handle opened per capture, so handle lifetime is the
    /// capture call.
    /// </summary>
    private readonly WlanNativeApi _api = new();
    private readonly GatewayLatencyProbe _latencyProbe = new();
    private readonly PacketLossProbe _packetLossProbe = new();

    /// <summary>Snapshot mode: gateway latency is sampled once (on demand) instead of from a background loop.</summary>
    public async Task<WifiSnapshotResult> CaptureAsync(
        bool includePacketLoss,
        int packetLossPingCount,
        TimeSpan? pingTimeout = null,
        CancellationToken cancellationToken = default)
    {
        // One timestamp for the whole snapshot; per-sample times are taken later and can differ.
        DateTimeOffset now = DateTimeOffset.Now;
        var notes = new List<string>();

        // The handle is disposed on every exit, including the early return and any exception from
        // the pings.
        using var handle = _api.OpenHandle();
        IReadOnlyList<WifiInterfaceSummary> interfaceSummaries = new List<WifiInterfaceSummary>();

        try
        {
            // Only InvalidOperationException is turned into a note; other exceptions propagate to
            // the collector.
            interfaceSummaries = handle.EnumerateInterfaces();
        }
        catch (InvalidOperationException ex)
        {
            notes.Add($"Interface enumeration failed: {ex.Message}");
        }

        // An enumeration failure also lands here, and the failure note is then replaced by the
        // single "no interface" note.
        if (interfaceSummaries.Count == 0)
        {
            return new WifiSnapshotResult
            {
                CapturedAt = now,
                HasWirelessInterface = false,
                Notes = new[] { "No wireless interface available." }
            };
        }

        // Interface ids must parse as GUIDs; a bad id throws FormatException and aborts the
        // capture.
        WifiSignalSample? signal = CreateSignalSample(handle, Guid.Parse(interfaceSummaries[0].InterfaceId), includeLocationMarker: false, notes);
        IReadOnlyList<WifiVisibleNetwork> visibleNetworks = GetVisibleNetworks(handle, Guid.Parse(interfaceSummaries[0].InterfaceId), notes);
        IReadOnlyList<WifiVisibleBssid> visibleBssids = GetVisibleBssids(handle, Guid.Parse(interfaceSummaries[0].InterfaceId), notes);
        // Channel usage is derived only from the BSS list, so a failed BSS query gives empty usage
        // with no extra note.
        IReadOnlyList<WifiChannelUsage> channelUsage = WifiChannelUsageAnalyzer.Compute(visibleBssids);

        // No gateway address still goes to the probe; a null result there also skips the
        // packet-loss burst below.
        GatewayLatencySample? latency = await _latencyProbe
            .PingAsync(GatewayLatencyProbe.TryGetDefaultGatewayAddress(), pingTimeout ?? TimeSpan.FromSeconds(2), cancellationToken)
            .ConfigureAwait(false);

        // The gateway is looked up again here and assumed non-null because a latency sample
        // exists; a route change between lookups breaks that assumption.
        PacketLossSample? packetLoss = includePacketLoss && latency is not null
            ? await _packetLossProbe
                .MeasureAsync(GatewayLatencyProbe.TryGetDefaultGatewayAddress()!, packetLossPingCount, pingTimeout ?? TimeSpan.FromSeconds(1), cancellationToken)
                .ConfigureAwait(false)
            : null;

        return new WifiSnapshotResult
        {
            CapturedAt = now,
            HasWirelessInterface = true,
            Interfaces = interfaceSummaries,
            CurrentConnection = signal,
            VisibleNetworks = visibleNetworks,
            VisibleBssids = visibleBssids,
            ChannelUsage = channelUsage,
            GatewayLatency = latency,
            PacketLoss = packetLoss,
            Notes = notes
        };
    }

    private WifiSignalSample CreateSignalSample(WlanClientHandle handle, Guid interfaceGuid, bool includeLocationMarker, List<string> notes)
    {
        return new WifiSignalSample
        {
            Timestamp = DateTimeOffset.Now,
            IsConnected = handle.IsInterfaceConnected(interfaceGuid),
            InterfaceId = interfaceGuid.ToString(),
            Ssid = handle.TryGetCurrentSsid(interfaceGuid),
            Bssid = handle.TryGetCurrentBssid(interfaceGuid),
            SignalQualityPercent = handle.TryGetCurrentSignalQuality(interfaceGuid),
            EstimatedSignalStrengthDbm = handle.TryGetCurrentRssiDbm(interfaceGuid),
            DbmFromDirectRssiReading = handle.TryGetCurrentRssiDbm(interfaceGuid) is not null,
            RadioTypeCode = handle.TryGetCurrentPhyTypeCode(interfaceGuid, notes),
            RadioType = handle.TryGetCurrentPhyType(interfaceGuid),
            Channel = handle.TryGetCurrentChannel(interfaceGuid),
            FrequencyMHz = handle.TryGetCurrentFrequencyMhz(interfaceGuid, notes),
            Band = handle.TryGetCurrentBand(interfaceGuid, notes),
            AuthAlgorithmCode = handle.TryGetCurrentAuthAlgorithmCode(interfaceGuid, notes),
            AuthenticationType = handle.TryGetCurrentAuthenticationType(interfaceGuid, notes),
            CipherAlgorithmCode = handle.TryGetCurrentCipherAlgorithmCode(interfaceGuid, notes),
            EncryptionType = handle.TryGetCurrentEncryptionType(interfaceGuid, notes),
            ReceiveRateKbps = handle.TryGetCurrentReceiveRateKbps(interfaceGuid, notes),
            TransmitRateKbps = handle.TryGetCurrentTransmitRateKbps(interfaceGuid, notes),
            LocationMarker = null
        };
    }

    private static IReadOnlyList<WifiVisibleNetwork> GetVisibleNetworks(WlanClientHandle handle, Guid interfaceGuid, List<string> notes)
    {
        // A zero pointer means the query failed and noted why; nothing needs freeing then.
        IntPtr listPointer = handle.TryGetAvailableNetworksPointer(interfaceGuid, notes);
        if (listPointer == IntPtr.Zero)
        {
            return Array.Empty<WifiVisibleNetwork>();
        }

        try
        {
            return handle.ReadAvailableNetworks(listPointer);
        }
        finally
        {
            // Native list memory is freed even if reading it throws, so the read must finish
            // copying before this runs.
            WlanNativeApi.FreeMemory(listPointer);
        }
    }

    private static IReadOnlyList<WifiVisibleBssid> GetVisibleBssids(WlanClientHandle handle, Guid interfaceGuid, List<string> notes)
    {
        IntPtr listPointer = handle.TryGetNetworkBssListPointer(interfaceGuid, notes);
        if (listPointer == IntPtr.Zero)
        {
            return Array.Empty<WifiVisibleBssid>();
        }

        try
        {
            return handle.ReadBssList(listPointer);
        }
        finally
        {
            WlanNativeApi.FreeMemory(listPointer);
        }
    }

    public void Dispose()
    {
    }
}
