using PelbeNia.Scanner.Contracts.Collectors;
using PelbeNia.Scanner.Contracts.Session;

namespace PelbeNia.Scanner.Collectors.Network;

/// <summary>
/// Static metadata describing the Network collector. Cheap to construct and safe to call outside an
/// actual scan.
/// </summary>
public sealed class NetworkCollectorMetadata : ICollectorMetadata
{
    // Public collector name (node type) reported in the Contracts v1 manifest/status/error output.
    public string CollectorName => "Network";

    /// <summary>
    /// Not read anywhere in the code shown; a bump has to be made by hand when the collector's
    /// behavior changes.
    /// </summary>
    public string CollectorVersion => "1.0.0";

    /// <summary>
    /// Extended/standard user. No elevation is required for ICMP ping, TCP connect, ARP cache
    /// reads, or reverse DNS lookups. Setting this to true would wrongly block standard-user scans.
    /// </summary>
    public bool RequiresAdmin => false;

    /// <summary>
    /// Elevation does not meaningfully change the results of this collector (TCP connect probes and
    /// ARP cache reads work the same either way), so there is no extended-only benefit tier here.
    /// </summary>
    public bool BenefitsFromAdmin => false;

    /// <summary>
    /// Consistent with RequiresAdmin being false: every probe listed below runs without elevation.
    /// </summary>
    public bool StandardUserSupported => true;

    public ScanScope Scope => ScanScope.Location;

    /// <summary>
    /// Windows-only because ArpCacheReader calls iphlpapi.dll directly through P/Invoke.
    /// </summary>
    public IReadOnlyList<string> SupportedOperatingSystems { get; } = new[]
    {
        "Windows 10", "Windows 11",
        "Windows Server 2016", "Windows Server 2019", "Windows Server 2022", "Windows Server 2025",
    };

    /// <summary>
    /// This is an estimate for the UI's ExpectedDurationMs only, not a hard cap.
    /// </summary>
    public TimeSpan ExpectedDuration { get; } = TimeSpan.FromSeconds(45);

    /// <summary>
    /// No credentials/certificates/service accounts are required. This entry is a descriptive
    /// operational constraint for operators, not for automated credential handling.
    /// </summary>
    public string CleanupRequirements =>
        "None — read-only network discovery; no files are written and no persistent state " +
        "(ARP cache, adapter config, etc.) is modified.";

    /// <summary>
    /// Operator-facing text, not enforced by code. Add or remove a line whenever a probe in
    /// NetworkCollectorOptions is added, removed or changes its default.
    /// </summary>
    public IReadOnlyList<string> RequiredPermissions { get; } = new[]
    {
        // Operator-facing wording must describe every enabled probe, not just the ping/ARP remainder,
        // so the TCP port probe and reverse DNS (both default-on, see NetworkCollectorOptions) are
        // listed alongside them.
        "Enumerate local network adapters and their IPv4 configuration (System.Net.NetworkInformation.NetworkInterface) — standard user, no special permission",
        "Read the OS ARP cache via the documented iphlpapi.dll GetIpNetTable Win32 API — standard user, read-only, does not send ARP requests itself",
        "Send ICMP echo requests (System.Net.NetworkInformation.Ping) to hosts within an in-scope local subnet",
        "Attempt outbound TCP connections to a short, fixed, conservative port list (see NetworkCollector.ConservativePorts) against hosts within an in-scope local subnet",
        "Perform reverse DNS lookups (System.Net.Dns) for hosts within an in-scope local subnet",
    };

    /// <summary>
    /// This collector does perform network-wide probing (ICMP + TCP connect sweeps), which is real
    /// reconnaissance-like behavior that EDR/IDS/IPS tooling frequently flags as suspicious even
    /// though every probe is standard and read-only here.
    /// </summary>
    public IReadOnlyList<string> PotentialEdrSensitiveActions { get; } = new[]
    {
        "ICMP echo sweeps and TCP connect attempts across a subnet's host range — this is standard, documented network discovery (ping + connect, never a SYN-only/stealth technique), but some EDR/IDS/IPS products flag any multi-host connection burst as reconnaissance-like behavior even when read-only and rate-limited.",
        "Reading the local ARP cache via iphlpapi.dll — a documented, read-only Win32 API also used by the built-in 'arp -a' command; some monitoring tools flag any direct iphlpapi use as suspicious regardless of intent.",
    };

    /// <summary>
    /// Type names as plain strings; "ArpCache.ArpCacheReader" is relative to the Network namespace.
    /// Renaming either type will not update these entries.
    /// </summary>
    public IReadOnlyList<string> Dependencies { get; } = new[] { "ArpCache.ArpCacheReader", "OuiVendorLookup" };

    /// <summary>
    /// Names the properties of NetworkInventory, so a rename there must be repeated here.
    /// </summary>
    public IReadOnlyList<string> DataReturned { get; } = new[]
    {
        "Subnets", "AdapterExclusionWarnings", "AnySubnetRequiresConfirmation", "AnySubnetExcludedAsTooLarge",
        "TotalDevicesDiscovered", "OptionsUsed",
    };
}
