/*
 * Defines the result shapes produced by the Wi-Fi sampler. The main one is a snapshot that bundles
 * adapter summaries, the current connection sample, visible SSIDs and BSS entries, per-channel
 * counts, and gateway latency and loss samples. The file also defines a walkthrough result and a
 * list of preset location labels. All properties are init-only, so values are fixed once built.
 * Optional collections default to empty arrays, so a snapshot built on an early exit carries empty
 * lists rather than null.
 */
namespace PelbeNia.Scanner.Collectors.Wifi;

/// <summary>One-shot result of a WifiSampler.CaptureAsync call.</summary>
public sealed class WifiSnapshotResult
{
    public required DateTimeOffset CapturedAt { get; init; }
    /// <summary>
    /// False on both early exits in CaptureAsync (enumeration failed, or zero adapters); in that
    /// case only CapturedAt and Notes carry data.
    /// </summary>
    public required bool HasWirelessInterface { get; init; }
    public IReadOnlyList<WifiInterfaceSummary> Interfaces { get; init; } = Array.Empty<WifiInterfaceSummary>();
    /// <summary>
    /// Null when the connection query failed or returned no info; the sampler never builds one with
    /// IsConnected false.
    /// </summary>
    public WifiSignalSample? CurrentConnection { get; init; }
    public IReadOnlyList<WifiVisibleNetwork> VisibleNetworks { get; init; } = Array.Empty<WifiVisibleNetwork>();
    public IReadOnlyList<WifiVisibleBssid> VisibleBssids { get; init; } = Array.Empty<WifiVisibleBssid>();
    public IReadOnlyList<WifiChannelUsage> ChannelUsage { get; init; } = Array.Empty<WifiChannelUsage>();
    public GatewayLatencySample? GatewayLatency { get; init; }
    public PacketLossSample? PacketLoss { get; init; }
    /// <summary>
    /// One entry per failed or skipped query; the collector turns each into a warning, except notes
    /// starting with the no-wireless-interface text.
    /// </summary>
    public IReadOnlyList<string> Notes { get; init; } = Array.Empty<string>();
}

public sealed class WifiInterfaceSummary
{
    public required string InterfaceId { get; init; }
    public required string Description { get; init; }
    /// <summary>
    /// Text produced by WifiRadioMapper from the native interface state code.
    /// </summary>
    public required string StateDescription { get; init; }
}

/// <summary>The current connection's signal/security/channel, queried via WlanQueryInterface.</summary>
public sealed class WifiSignalSample
{
    public required DateTimeOffset Timestamp { get; init; }
    public required bool IsConnected { get; init; }
    public string? InterfaceId { get; init; }
    /// <summary>SSID, decoded from the raw DOT11_SSID bytes.</summary>
    public string? Ssid { get; init; }
    public string? Bssid { get; init; }
    public uint? SignalQualityPercent { get; init; }
    public int? EstimatedSignalStrengthDbm { get; init; }
    /// <summary>
    /// True when the dBm value came from the RSSI of the BSS entry whose BSSID matches the
    /// connection. False when it was estimated from SignalQualityPercent, for example 60 % becoming
    /// -70.
    /// </summary>
    public bool DbmFromDirectRssiReading { get; init; }
    public uint? RadioTypeCode { get; init; }
    public string? RadioType { get; init; }
    /// <summary>
    /// Channel, FrequencyMHz and Band stay null when no BSS entry matched the connected BSSID.
    /// </summary>
    public int? Channel { get; init; }
    public double? FrequencyMHz { get; init; }
    public string? Band { get; init; }
    public uint? AuthAlgorithmCode { get; init; }
    public string? AuthenticationType { get; init; }
    public uint? CipherAlgorithmCode { get; init; }
    public string? EncryptionType { get; init; }
    public uint? ReceiveRateKbps { get; init; }
    public uint? TransmitRateKbps { get; init; }
    /// <summary>Walkthrough-only location marker; null in snapshot mode.</summary>
    public string? LocationMarker { get; init; }
}

/// <summary>An aggregated SSID from WlanGetAvailableNetworkList.</summary>
public sealed class WifiVisibleNetwork
{
    public string? Ssid { get; init; }
    /// <summary>
    /// The count the native network list reports for this SSID; it is not cross-checked against
    /// VisibleBssids.
    /// </summary>
    public required uint BssidCount { get; init; }
    public required bool Connectable { get; init; }
    public required uint SignalQualityPercent { get; init; }
    public required bool SecurityEnabled { get; init; }
    public uint? AuthAlgorithmCode { get; init; }
    public string? AuthenticationType { get; init; }
    public uint? CipherAlgorithmCode { get; init; }
    public string? EncryptionType { get; init; }
}

/// <summary>A single BSS entry from WlanGetNetworkBssList.</summary>
public sealed class WifiVisibleBssid
{
    public string? Ssid { get; init; }
    public required string Bssid { get; init; }
    public uint? RadioTypeCode { get; init; }
    public string? RadioType { get; init; }
    /// <summary>
    /// Required here, unlike in the connection sample, because each BSS entry is built straight
    /// from its own RSSI reading.
    /// </summary>
    public required int EstimatedSignalStrengthDbm { get; init; }
    public required uint SignalQualityPercent { get; init; }
    public int? Channel { get; init; }
    /// <summary>
    /// Null when the entry reports a centre frequency of zero.
    /// </summary>
    public double? FrequencyMHz { get; init; }
    public string? Band { get; init; }
}

public sealed class WifiChannelUsage
{
    public required int Channel { get; init; }
    public string? Band { get; init; }
    /// <summary>
    /// Counts BSS entries, not distinct SSIDs, that share this channel and band; one SSID served by
    /// three access points on the same channel counts 3.
    /// </summary>
    public required int VisibleNetworkCount { get; init; }
}

public sealed class GatewayLatencySample
{
    public required DateTimeOffset Timestamp { get; init; }
    public string? GatewayIpAddress { get; init; }
    public required bool Success { get; init; }
    public double? RoundtripTimeMs { get; init; }
    public string? Status { get; init; }
}

public sealed class PacketLossSample
{
    public required DateTimeOffset Timestamp { get; init; }
    public string? GatewayIpAddress { get; init; }
    public required int PingsSent { get; init; }
    public required int PingsReceived { get; init; }
    public required double PacketLossPercent { get; init; }
    public IReadOnlyList<double> RoundtripTimesMs { get; init; } = Array.Empty<double>();
}

/// <summary>
/// Suggested walkthrough location-marker labels. Store as plain free-text — a
/// mixed catalog of suggested defaults plus arbitrary scanner-entered values, not a closed enum, so a
/// reported problem area is never silently discarded by a caller passing a label this build doesn't
/// know about.
/// </summary>
public static class WifiLocationMarkerPresets
{
    public const string FrontOffice = "Front Office";
    public const string Reception = "Reception";
    public const string ConferenceRoom = "Conference Room";
    public const string Warehouse = "Warehouse";
    public const string Kitchen = "Kitchen";
    public const string OutdoorArea = "Outdoor Area";
    public const string ExecutiveOffice = "Executive Office";
    public const string ServerRoom = "Server Room";
    public const string BreakRoom = "Break Room";

    /// <summary>
    /// The nine presets in declaration order; callers may still pass any other label as a marker.
    /// </summary>
    public static IReadOnlyList<string> All { get; } = new[]
    {
        FrontOffice,
        Reception,
        ConferenceRoom,
        Warehouse,
        Kitchen,
        OutdoorArea,
        ExecutiveOffice,
        ServerRoom,
        BreakRoom
    };
}

/// <summary>
/// Result of a walkthrough: the tagged samples, location markers, roaming transitions and
/// disconnect/reconnect events recorded between start and stop.
/// </summary>
public sealed class WifiWalkthroughResult
{
    public required DateTimeOffset StartedAt { get; init; }
    public required DateTimeOffset StoppedAt { get; init; }
    /// <summary>
    /// Stored alongside StartedAt and StoppedAt rather than computed, so whoever builds the result
    /// must keep the three consistent.
    /// </summary>
    public required double DurationSeconds { get; init; }
    public IReadOnlyList<WifiWalkthroughSampleRecord> Samples { get; init; } = Array.Empty<WifiWalkthroughSampleRecord>();
    public IReadOnlyList<WifiLocationMarkerEvent> LocationMarkers { get; init; } = Array.Empty<WifiLocationMarkerEvent>();
    public IReadOnlyList<WifiRoamingTransition> RoamingTransitions { get; init; } = Array.Empty<WifiRoamingTransition>();
    /// <summary>
    /// Disconnects and reconnects use the same event type but are kept in separate lists.
    /// </summary>
    public IReadOnlyList<WifiConnectionEvent> DisconnectEvents { get; init; } = Array.Empty<WifiConnectionEvent>();
    public IReadOnlyList<WifiConnectionEvent> ReconnectEvents { get; init; } = Array.Empty<WifiConnectionEvent>();
    /// <summary>How many of this walkthrough's ticks were triggered by a native WlanRegisterNotification event.</summary>
    public int NativeNotificationCount { get; init; }
}
