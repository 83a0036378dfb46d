namespace PelbeNia.Scanner.Collectors.Network;

/// <summary>
/// Whether one subnet was actually scanned this run, or stopped short for consent/conservative
/// reasons before any probing happened against it.
/// </summary>
public enum SubnetScanDecision
{
    /// <summary>The subnet fit the configured threshold and was probed normally.</summary>
    Scanned = 0,

    /// <summary>
    /// Larger than the configured threshold and not pre-approved — no probes were sent; the operator
    /// must opt this CIDR in before a re-run will actually sweep it.
    /// </summary>
    RequiresConfirmation = 1,

    /// <summary>
    /// Beyond the absolute safety limit and not pre-approved — refused outright.
    /// </summary>
    ExcludedTooLarge = 2,
}

/// <summary>
/// Complete deduplicated network discovery output for one collector run.
/// </summary>
public sealed class NetworkInventory
{
    /// <summary>
    /// Lists every subnet that was considered, including those with a non-Scanned Decision, so
    /// skipped subnets stay visible to the operator.
    /// </summary>
    public required IReadOnlyList<ScannedSubnet> Subnets { get; init; }
    /// <summary>
    /// Empty rather than null when the setter is not used, so consumers can enumerate it without a
    /// null check.
    /// </summary>
    public IReadOnlyList<string> AdapterExclusionWarnings { get; init; } = Array.Empty<string>();
    /// <summary>True when any subnet was larger than the configured threshold and needs explicit opt-in before being swept.</summary>
    public required bool AnySubnetRequiresConfirmation { get; init; }
    /// <summary>True when any subnet was genuinely absurd (beyond the absolute safety limit) and refused outright.</summary>
    public required bool AnySubnetExcludedAsTooLarge { get; init; }
    /// <summary>
    /// The count is across the whole run, while each subnet's Devices list holds that subnet's
    /// share.
    /// </summary>
    public required int TotalDevicesDiscovered { get; init; }
    public required NetworkCollectorOptionsSummary OptionsUsed { get; init; }
}

/// <summary>Non-secret subset of <see cref="NetworkCollectorOptions"/> recorded in the inventory output.</summary>
public sealed class NetworkCollectorOptionsSummary
{
    /// <summary>
    /// Only concurrency, timeouts and the two probe switches are recorded. The adapter-id and
    /// confirmed-subnet sets and the include flags are left out of the output.
    /// </summary>
    public required int MaxConcurrentProbes { get; init; }
    public required int PingTimeoutMs { get; init; }
    public required int TcpConnectTimeoutMs { get; init; }
    public required int ReverseDnsTimeoutMs { get; init; }
    public required bool TcpPortProbeEnabled { get; init; }
    public required bool ReverseDnsEnabled { get; init; }
}

/// <summary>
/// One local subnet traced back to the adapter/IP it belongs to.
/// NetworkAddress/PrefixLength/EstimatedHostCount describe the local subnet only, never a route or
/// gateway.
/// </summary>
public sealed class ScannedSubnet
{
    /// <summary>CIDR notation, e.g. "192.168.1.0/24".</summary>
    public required string Cidr { get; init; }
    public required string NetworkAddress { get; init; }
    public required int PrefixLength { get; init; }
    public required int EstimatedHostCount { get; init; }
    /// <summary>
    /// Ties the subnet back to the adapter it came from, in the same id space as
    /// ExplicitlyIncludedAdapterIds.
    /// </summary>
    public required string AdapterId { get; init; }
    public required string AdapterDescription { get; init; }
    /// <summary>The local interface IP this subnet was derived from.</summary>
    public required string LocalIpAddress { get; init; }

    /// <summary>True when this subnet exceeded the configured per-run host limit before any consent was granted.</summary>
    public required bool IsLargeSubnet { get; init; }
    /// <summary>
    /// When this is anything other than Scanned, no probes were sent. Devices then stays at its
    /// empty default and SkipReason carries the reason.
    /// </summary>
    public required SubnetScanDecision Decision { get; init; }

    /// <summary>
    /// Why no probes were sent for this subnet (when <see cref="Decision"/> is not
    /// <see cref="SubnetScanDecision.Scanned"/>). Null when scanned normally.
    /// </summary>
    public string? SkipReason { get; init; }

    /// <summary>Host addresses discovered alive in this subnet. Empty when unscanned.</summary>
    public IReadOnlyList<DiscoveredDevice> Devices { get; init; } = Array.Empty<DiscoveredDevice>();

    /// <summary>
    /// Stays 0 unless it is set, which is what unscanned subnets are expected to show.
    /// </summary>
    public long ScanDurationMs { get; init; }

    /// <summary>Non-fatal per-subnet issues (exceeded conservative limit, partial probe failure, etc.).</summary>
    public IReadOnlyList<string> Warnings { get; init; } = Array.Empty<string>();
}

/// <summary>
/// One discovered host. <see cref="DeviceTypeGuess"/> and
/// <see cref="ManufacturerGuess"/> are explicitly low-confidence heuristics — they must never be
/// presented as authoritative hardware identification.
/// </summary>
public sealed class DiscoveredDevice
{
    /// <summary>
    /// The address as a string, so the output does not depend on IPAddress serialization.
    /// </summary>
    public required string IpAddress { get; init; }
    /// <summary>MAC address in "AA:BB:CC:DD:EE:FF" form. Null when the host never appeared in the
    /// local ARP cache and therefore was never directly observed on the wire.</summary>
    public string? MacAddress { get; init; }
    /// <summary>Reverse-DNS name. Null when no PTR record resolved within the configured timeout.</summary>
    public string? Hostname { get; init; }

    /// <summary>"LOW CONFIDENCE" vendor hint from an OUI prefix lookup, or null when unknown.</summary>
    public string? ManufacturerGuess { get; init; }

    /// <summary>Which observation(s) confirmed this host alive, e.g. "Icmp", "Arp", "TcpConnect:80".</summary>
    public required IReadOnlyList<string> ResponseMethods { get; init; }

    /// <summary>
    /// Required, so every device gets a type label even when nothing identifies it; treat it as
    /// low-confidence like ManufacturerGuess.
    /// </summary>
    public required string DeviceTypeGuess { get; init; }
    public required DateTimeOffset FirstSeen { get; init; }
    public required DateTimeOffset LastSeen { get; init; }
    public required double ConfidenceScore { get; init; }
    /// <summary>
    /// Nullable because a host can be seen alive without a timed response, so null means "not
    /// measured" rather than zero.
    /// </summary>
    public double? ResponseTimeMs { get; init; }

    /// <summary>TCP ports that accepted a conservative connect attempt. Never a wide scan.</summary>
    public IReadOnlyList<int> OpenPorts { get; init; } = Array.Empty<int>();

    /// <summary>True when this host already appeared in the OS ARP cache before any probing by this run.</summary>
    public required bool PresentInArpCacheBeforeScan { get; init; }

    /// <summary>
    /// Defaults to empty, never null, like the other list properties in these models.
    /// </summary>
    public IReadOnlyList<string> Warnings { get; init; } = Array.Empty<string>();
}
