using PelbeNia.Scanner.Collectors.EventLog;
using PelbeNia.Scanner.Collectors.MachineFacts;
using PelbeNia.Scanner.Collectors.Security;
using PelbeNia.Scanner.Collectors.Software;

namespace PelbeNia.Scanner.Collectors.Server;

/// <summary>
/// Immutable result produced by the server inventory collector: a compact, self-contained summary of a Windows Server
/// device's machine facts, installed software, security posture, roles/features, backup software, shared folders,
/// services, event-log summaries, cluster membership, and Hyper-V presence, when available.
/// </summary>
public sealed class ServerInventory
{
    /// <summary>Basic operating-system / machine identity facts, when available (OS, hostname, etc.).</summary>
    public MachineFacts.MachineFacts? MachineFacts { get; init; }

    /// <summary>Installed software inventory, when available.</summary>
    public IReadOnlyList<SoftwareEntry> InstalledSoftware { get; init; } = Array.Empty<SoftwareEntry>();

    /// <summary>Security posture information, when available.</summary>
    public SecurityPostureInfo? SecurityPosture { get; init; }

    /// <summary>Server roles/installed features, when available.</summary>
    public ServerRoles? Roles { get; init; }

    /// <summary>Installed backup software detection, when available — names only.</summary>
    public BackupSoftwareInfo? BackupSoftware { get; init; }

    /// <summary>Shared folders, when available — names/path/description only.</summary>
    public IReadOnlyList<SharedFolderInfo> SharedFolders { get; init; } = Array.Empty<SharedFolderInfo>();

    /// <summary>Service inventory summary (counts by state, critical services stopped), when available.</summary>
    public ServiceInventorySummary? Services { get; init; }

    /// <summary>System event-log summary, when available.</summary>
    public EventLogSummary? SystemEventLog { get; init; }

    /// <summary>Application event-log summary, when available.</summary>
    public EventLogSummary? ApplicationEventLog { get; init; }

    /// <summary>Cluster membership information, when available — clustering may or may not be in use.</summary>
    public ClusterMembershipInfo? ClusterMembership { get; init; }

    /// <summary>Hyper-V presence/VM inventory summary, when available.</summary>
    public HyperVSummary? HyperV { get; init; }
}
