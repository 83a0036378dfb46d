using PelbeNia.Scanner.Collectors.Wifi.Network;
using PelbeNia.Scanner.Collectors.Wifi.Radio;

namespace PelbeNia.Scanner.Collectors.Wifi;

/// <summary>
/// One timestamped snapshot inside a walkthrough — the Wi-Fi signal, gateway latency, and packet
/// loss measured at the same instant.
/// </summary>
public sealed class WifiWalkthroughSampleRecord
{
    /// <summary>Position of this sample within its walkthrough (used to correlate marker events).</summary>
    public required int SampleIndex { get; init; }
    /// <summary>
    /// Stamped by the collector with no conversion here; sorting samples against marker, roam and
    /// connection events relies on one consistent clock.
    /// </summary>
    public required DateTimeOffset Timestamp { get; init; }

    /// <summary>A spot marker that was typed just before this sample was captured, if any; otherwise null.</summary>
    public string? LocationMarker { get; init; }

    /// <summary>
    /// Each measurement may be null on its own, so a sample with no signal reading can still carry
    /// gateway latency or packet loss.
    /// </summary>
    public WifiSignalSample? Signal { get; init; }
    public GatewayLatencySample? GatewayLatency { get; init; }
    public PacketLossSample? PacketLoss { get; init; }

    /// <summary>How many unique SSIDs are broadcast within range at this moment.</summary>
    public required int VisibleNetworkCount { get; init; }
    /// <summary>How many individual access-point BSSIDs are visible within range at this moment.</summary>
    public required int VisibleBssidCount { get; init; }
}
