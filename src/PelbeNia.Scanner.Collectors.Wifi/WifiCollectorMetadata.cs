/*
 * Describes the Wi-Fi collector to the scanner. It states what the collector needs: no admin
 * rights, Windows 10 or 11, and about five seconds. It also lists the native WLAN calls and
 * gateway ICMP traffic it uses, the components it relies on, and the result fields it returns.
 * Every value is a constant, so each run reports the same metadata.
 */
using PelbeNia.Scanner.Contracts.Collectors;
using PelbeNia.Scanner.Contracts.Session;

namespace PelbeNia.Scanner.Collectors.Wifi;

public sealed class WifiCollectorMetadata : ICollectorMetadata
{
    public string CollectorName => "Wifi";
    public string CollectorVersion => "1.0.0";

    public bool RequiresAdmin => false;
    public bool BenefitsFromAdmin => false;
    public bool StandardUserSupported => true;
    /// <summary>
    /// This text only describes the behaviour; nothing here registers or unregisters anything, so
    /// it must stay in line with what the WLAN client actually does.
    /// </summary>
    public string CleanupRequirements => "None — read-only. The only OS-level side effect is a WlanRegisterNotification subscription, which is unregistered before the WLAN client handle is closed on every run.";
    public ScanScope Scope => ScanScope.Location;

    public IReadOnlyList<string> SupportedOperatingSystems { get; } = ["Windows 10", "Windows 11"];
    /// <summary>
    /// Five seconds covers one pass of WLAN queries plus the gateway latency probe and the loss
    /// burst, for which the collector asks for five pings.
    /// </summary>
    public TimeSpan ExpectedDuration { get; } = TimeSpan.FromSeconds(5);

    public IReadOnlyList<string> RequiredPermissions { get; } =
    [
        "Native Wifi API (wlanapi.dll): WlanOpenHandle, WlanEnumInterfaces, WlanQueryInterface (current connection), WlanGetAvailableNetworkList, WlanGetNetworkBssList, WlanRegisterNotification — standard user, read-only, no netsh/PowerShell shell-out",
        "Send ICMP echo requests (System.Net.NetworkInformation.Ping) to the current default gateway — standard user"
    ];

    /// <summary>
    /// The 5-10 range is descriptive only; the snapshot collector passes a fixed count of five to
    /// the sampler.
    /// </summary>
    public IReadOnlyList<string> PotentialEdrSensitiveActions { get; } =
    [
        "Native Wifi API BSS-list/available-network enumeration — this is standard, documented Wi-Fi scanning also performed by Windows' own Wi-Fi flyout, but some EDR products log any direct wlanapi.dll use.",
        "A small (5-10) ICMP echo burst to the default gateway for packet-loss sampling — never a flood, and to a single already-in-use local address only."
    ];

    public IReadOnlyList<string> Dependencies { get; } =
    [
        "Interop.WlanClient",
        "Network.GatewayPinger",
        "Radio.WifiRadioMapper",
        "WifiSampler"
    ];

    /// <summary>
    /// These are the WifiSnapshotResult property names in declaration order; keep the two in step
    /// when a result field is added or renamed.
    /// </summary>
    public IReadOnlyList<string> DataReturned { get; } =
    [
        "CapturedAt",
        "HasWirelessInterface",
        "Interfaces",
        "CurrentConnection",
        "VisibleNetworks",
        "VisibleBssids",
        "ChannelUsage",
        "GatewayLatency",
        "PacketLoss",
        "Notes"
    ];
}
