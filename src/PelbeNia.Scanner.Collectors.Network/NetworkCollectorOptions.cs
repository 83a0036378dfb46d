namespace PelbeNia.Scanner.Collectors.Network;

/// <summary>
/// Explicit settings for one Network collector run — never read from open-ended command-line
/// switches or config files.
/// </summary>
public sealed class NetworkCollectorOptions
{
    /// <summary>
    /// Maximum probes (ping/TCP) running at once. The effective value is capped at
    /// <see cref="MaxConcurrentProbesCeiling"/> no matter what the caller requests, so the network is
    /// not flooded.
    /// </summary>
    public int MaxConcurrentProbes { get; init; } = 8;

    /// <summary>
    /// Math.Clamp keeps the value in 1..10. For example, 0 becomes 1, 50 becomes 10, and the
    /// default 8 stays 8. Clamp throws if its minimum exceeds its maximum, so MinConcurrentProbes
    /// must stay at or below the ceiling.
    /// </summary>
    public int EffectiveMaxConcurrentProbes => Math.Clamp(MaxConcurrentProbes, MinConcurrentProbes, MaxConcurrentProbesCeiling);

    public const int MinConcurrentProbes = 1;
    /// <summary>
    /// Hard upper bound that callers cannot raise; changing it changes the most probes any run can
    /// have in flight at once.
    /// </summary>
    public const int MaxConcurrentProbesCeiling = 10;

    /// <summary>Delay inserted between probe batches so a long subnet sweep is paced, not instantaneous.</summary>
    public TimeSpan InterBatchDelay { get; init; } = TimeSpan.FromMilliseconds(150);

    /// <summary>
    /// Ping, TCP connect and reverse DNS each have their own timeout. The summary records them as
    /// whole milliseconds, e.g. 400, 300 and 500 by default.
    /// </summary>
    public TimeSpan PingTimeout { get; init; } = TimeSpan.FromMilliseconds(400);
    public TimeSpan TcpConnectTimeout { get; init; } = TimeSpan.FromMilliseconds(300);
    public TimeSpan ReverseDnsTimeout { get; init; } = TimeSpan.FromMilliseconds(500);

    /// <summary>
    /// Enable the small, fixed conservative TCP port probe (see <c>NetworkCollector.ConservativePorts</c>)
    /// after ping. Only this conservative set is allowed — never a wide or aggressive
    /// port scan. Disable for an ICMP-and-ARP-only sweep on a network where extra connection attempts
    /// are not wanted.
    /// </summary>
    public bool EnableTcpPortProbe { get; init; } = true;

    /// <summary>
    /// Enable reverse DNS lookups for discovered hosts. Disable for a quieter sweep that avoids any
    /// DNS-server traffic beyond what normal host operation generates.
    /// </summary>
    public bool EnableReverseDns { get; init; } = true;

    /// <summary>
    /// Optional: also classify VPN-virtual adapters (OpenVPN TAP, tun0/tun1, etc.) as in-scope.
    /// Off by default — VPN adapters are not scanned by default because
    /// nothing guarantees the attached network is the operator's intended local site, and the
    /// overlay/remote subnet behind a VPN often is not.
    /// The operator must also list the specific adapter id in
    /// <see cref="ExplicitlyIncludedAdapterIds"/> before anything is actually scanned on it.
    /// </summary>
    public bool IncludeVpnAdapters { get; init; }

    /// <summary>
    /// Optional: also classify generic unclassified virtual adapters (not loopback, tunnel, VPN, or
    /// container — just ordinary virtual NICs) as in-scope. Off by default for the same reasons as
    /// <see cref="IncludeVpnAdapters"/>.
    /// </summary>
    public bool IncludeVirtualAdapters { get; init; }

    /// <summary>
    /// Optional: also classify container/Hyper-V-style virtual switch adapters as in-scope.
    /// Off by default — these are not scanned unless explicitly opted in AND
    /// the specific adapter id is listed in <see cref="ExplicitlyIncludedAdapterIds"/>.
    /// </summary>
    public bool IncludeContainerAdapters { get; init; }

    /// <summary>
    /// Adapter ids (<see cref="LocalAdapter.AdapterId"/>) the operator has
    /// explicitly approved for scanning. Required in addition to the per-category Include* flags
    /// above before any VPN/virtual/container adapter is actually scanned — both gates must pass.
    /// </summary>
    public IReadOnlySet<string> ExplicitlyIncludedAdapterIds { get; init; }

    /// <summary>
    /// Conservative accepted-limits model: every in-scope local subnet larger than the threshold is
    /// reported as RequiresConfirmation by default instead of being swept. The operator must replay
    /// the same collector run with that subnet's CIDR here after seeing the UI preview, and only then
    /// is that specific subnet scanned.
    /// </summary>
    public IReadOnlySet<string> ConfirmedLargeSubnets { get; init; }

    /// <summary>
    /// One shared instance. Every property is init-only, so no caller can change it after
    /// construction.
    /// </summary>
    public static NetworkCollectorOptions Default { get; } = new();
}
