using PelbeNia.Scanner.Collectors.EventLog;
using PelbeNia.Scanner.Collectors.MachineFacts;
using PelbeNia.Scanner.Collectors.Security;
using PelbeNia.Scanner.Collectors.Software;

namespace PelbeNia.Scanner.Collectors.Workstation;

/// <summary>
/// Aggregated workstation inventory — wraps the shared collector surfaces
/// (machine facts, software, security posture) plus workstation-specific additions.
/// </summary>
public sealed class WorkstationInventory
{
    /// <summary>Machine-level facts collected during every scan.</summary>
    public required MachineFacts.MachineFacts MachineFacts { get; init; }

    /// <summary>Full software inventory.</summary>
    public required IReadOnlyList<SoftwareEntry> Software { get; init; }

    /// <summary>Security posture snapshot.</summary>
    public required SecurityPostureInfo SecurityPosture { get; init; }

    /// <summary>Service count summary including auto-start services that are not running.</summary>
    public ServiceHealthSummary? ServiceHealth { get; init; }

    /// <summary>Battery inventory.</summary>
    public IReadOnlyList<BatteryInfo> Batteries { get; init; } = [];

    /// <summary>Installed printers.</summary>
    public IReadOnlyList<PrinterInfo> Printers { get; init; } = [];

    /// <summary>Logical drives with a network provider (mapped network shares).</summary>
    public IReadOnlyList<MappedDriveInfo> SharedDrives { get; init; } = [];

    /// <summary>Event log entry summaries per channel.</summary>
    public IReadOnlyList<EventLogSummary> EventLogSummaries { get; init; } = [];

    /// <summary>Detected remote-access agents from installed software.</summary>
    public IReadOnlyList<SoftwareEntry> RemoteAccessAgents { get; init; } = [];

    /// <summary>Detected RMM agents.</summary>
    public IReadOnlyList<SoftwareEntry> RmmAgents { get; init; } = [];

    /// <summary>Detected backup agents.</summary>
    public IReadOnlyList<SoftwareEntry> BackupAgents { get; init; } = [];

    /// <summary>Detected security / EDR agents.</summary>
    public IReadOnlyList<SoftwareEntry> SecurityAgents { get; init; } = [];

    /// <summary>Notable browsers installed on this device.</summary>
    public IReadOnlyList<SoftwareEntry> Browsers { get; init; } = [];
}

/// <summary>
/// Battery health / status snapshot.
/// </summary>
public sealed class BatteryInfo
{
    /// <summary>
    /// Null means no reading was available, which is different from a reported zero.
    /// </summary>
    public int? EstimatedChargeRemaining { get; init; }

    /// <summary>
    /// Numeric battery status code, exposed verbatim.
    /// </summary>
    public int? BatteryStatus { get; init; }

    /// <summary>
    /// Set independently of BatteryStatus, so either one can be null while the other has a value.
    /// </summary>
    public string? BatteryStatusDescription { get; init; }
}

/// <summary>
/// Printer queue entry.
/// </summary>
public sealed class PrinterInfo
{
    public string? Name { get; init; }
    /// <summary>
    /// Null means the default flag is unknown, not that the printer is not the default.
    /// </summary>
    public bool? Default { get; init; }
    public string? PortName { get; init; }
}

/// <summary>
/// Mapped (network) logical disk.
/// </summary>
public sealed class MappedDriveInfo
{
    public string? DriveLetter { get; init; }
    public string? ProviderName { get; init; }
    /// <summary>
    /// Null means no size was reported, which is different from a zero-byte share.
    /// </summary>
    public ulong? SizeBytes { get; init; }
    /// <summary>
    /// Null means no free-space value was reported, which is different from a full drive.
    /// </summary>
    public ulong? FreeSpaceBytes { get; init; }
}

/// <summary>
/// Service-level summary that surfaces auto-start services that are not
/// currently running.
/// </summary>
public sealed class ServiceHealthSummary
{
    /// <summary>
    /// Required, so no ServiceHealthSummary exists without all three counts set.
    /// </summary>
    public required int TotalServiceCount { get; init; }
    public required int AutoStartServiceCount { get; init; }
    /// <summary>
    /// Required like the other counts, so every summary carries a number here, including zero.
    /// </summary>
    public required int AutoStartNotRunningCount { get; init; }
    /// <summary>
    /// Defaults to an empty list, so callers can enumerate it without a null check. Nothing here
    /// ties its length to AutoStartNotRunningCount, so read the count from that property and not
    /// from this list.
    /// </summary>
    public IReadOnlyList<string> AutoStartNotRunningServiceNames { get; init; } = [];
}
