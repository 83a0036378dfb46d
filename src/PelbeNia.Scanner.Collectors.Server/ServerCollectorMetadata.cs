using PelbeNia.Scanner.Contracts.Collectors;
using PelbeNia.Scanner.Contracts.Session;

namespace PelbeNia.Scanner.Collectors.Server;

/// <summary>
/// Metadata describing the server inventory collector: administrative target scan of a Windows Server device.
/// Every step is a read-only CIM/WMI, registry, or event-log query; nothing is installed, configured, or modified.
/// <see cref="RequiresAdmin"/> is <c>false</c> and <see cref="BenefitsFromAdmin"/> is <c>true</c>: the inventory
/// can be gathered without elevation, and some detail (for example TPM, volume encryption, and the last logged-on
/// user) commonly requires administrator privileges.
/// </summary>
internal sealed class ServerCollectorMetadata : ICollectorMetadata
{
    /// <inheritdoc />
    public string CollectorName => "Server";

    /// <inheritdoc />
    public string CollectorVersion => "1.0.0";

    /// <inheritdoc />
    public IReadOnlyList<string> SupportedOperatingSystems { get; } =
    [
        "Windows Server 2016",
        "Windows Server 2019",
        "Windows Server 2022",
        "Windows Server 2025"
    ];

    /// <inheritdoc />
    public bool RequiresAdmin => false;

    /// <inheritdoc />
    public bool BenefitsFromAdmin => true;

    /// <inheritdoc />
    public bool StandardUserSupported => true;

    /// <inheritdoc />
    public TimeSpan ExpectedDuration => TimeSpan.FromSeconds(30);

    /// <inheritdoc />
    public string CleanupRequirements =>
        "None — every step is a read-only CIM/WMI, registry, or event-log query; no files are written and no state is modified.";

    /// <inheritdoc />
    public IReadOnlyList<string> RequiredPermissions { get; } =
    [
        "CIM root\\cimv2 query (Win32_ComputerSystem, Win32_BIOS, Win32_Processor, Win32_PhysicalMemory, Win32_OperatingSystem, Win32_DiskDrive, Win32_LogicalDisk, Win32_NetworkAdapterConfiguration, SoftwareLicensingProduct, Win32_ServerFeature, Win32_Service, Win32_Share)",
        "CIM root\\cimv2\\Security\\MicrosoftTpm query (Win32_Tpm) — commonly requires administrator privileges",
        "CIM root\\cimv2\\Security\\MicrosoftVolumeEncryption query (Win32_EncryptableVolume) — commonly requires administrator privileges",
        "CIM root\\StandardCimv2 query (MSFT_NetFirewallProfile)",
        "CIM root\\SecurityCenter2 query (AntiVirusProduct)",
        "CIM root\\Microsoft\\Windows\\Defender query (MSFT_MpComputerStatus)",
        "CIM root\\MSCluster query (MSCluster_Cluster, MSCluster_Node) — only present when Failover Clustering is installed",
        "CIM root\\virtualization\\v2 query (Msvm_ComputerSystem) — only attempted when the Hyper-V vmms service is present",
        "Read access to HKLM\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall, HKLM\\SOFTWARE\\WOW6432Node\\Microsoft\\Windows\\CurrentVersion\\Uninstall, and HKCU\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall",
        "Read access to HKLM\\SYSTEM\\CurrentControlSet\\Control\\SecureBoot\\State",
        "Read access to HKLM\\SYSTEM\\CurrentControlSet\\Control\\CloudDomainJoin\\JoinInfo",
        "Read access to HKLM\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Component Based Servicing\\RebootPending, HKLM\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\WindowsUpdate\\Auto Update\\RebootRequired, and HKLM\\SYSTEM\\CurrentControlSet\\Control\\Session Manager (PendingFileRenameOperations)",
        "Read access to HKLM\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Authentication\\LogonUI (LastLoggedOnUser) — commonly requires administrator privileges",
        "Windows Event Log read access (System, Application logs)"
    ];

    /// <inheritdoc />
    public IReadOnlyList<string> PotentialEdrSensitiveActions { get; } =
    [
        "Broad WMI/CIM enumeration across multiple namespaces in a short window (root\\cimv2, root\\SecurityCenter2, root\\StandardCimv2, root\\Microsoft\\Windows\\Defender, root\\MSCluster, root\\virtualization\\v2) — some EDR products flag rapid multi-namespace WMI reconnaissance as suspicious even when read-only.",
        "Enumeration of all installed software via registry Uninstall keys and of all running services via Win32_Service — resembles software/service discovery techniques (e.g. MITRE ATT&CK T1518/T1007) despite being read-only inventory.",
        "Querying Microsoft Defender status (MSFT_MpComputerStatus) and third-party antivirus product state (root\\SecurityCenter2) — resembles security-software discovery (MITRE ATT&CK T1518.001).",
        "Enumerating shared folders (Win32_Share), Domain Controller/DNS/DHCP service presence, and querying root\\MSCluster — resembles network/service/cluster discovery reconnaissance.",
        "Querying Hyper-V VM inventory (Msvm_ComputerSystem in root\\virtualization\\v2) — resembles virtualization/hypervisor discovery."
    ];

    /// <inheritdoc />
    public ScanScope Scope => ScanScope.Device;

    /// <inheritdoc />
    public IReadOnlyList<string> Dependencies { get; } =
    [
        "MachineFactsCollector",
        "SoftwareInventoryNormalizer",
        "SecurityPostureCollector"
    ];

    /// <inheritdoc />
    public IReadOnlyList<string> DataReturned { get; } =
    [
        nameof(ServerInventory.MachineFacts),
        nameof(ServerInventory.InstalledSoftware),
        nameof(ServerInventory.SecurityPosture),
        nameof(ServerInventory.Roles),
        nameof(ServerInventory.BackupSoftware),
        nameof(ServerInventory.SharedFolders),
        nameof(ServerInventory.Services),
        nameof(ServerInventory.SystemEventLog),
        nameof(ServerInventory.ApplicationEventLog),
        nameof(ServerInventory.ClusterMembership),
        nameof(ServerInventory.HyperV)
    ];
}
