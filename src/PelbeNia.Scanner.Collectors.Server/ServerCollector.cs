/*
 * Runs the server collection. It reuses the machine-facts, software-inventory and security-posture
 * collectors, then adds its own CIM probes for services, server features, shares, failover
 * clustering and Hyper-V, plus summaries of the System and Application event logs. All probes
 * append to one warnings list, which starts with the three sub-collectors' warnings. A failed
 * probe yields null, which each builder turns into an unavailable part with a reason.
 * Win32_Service is queried once, and that result feeds role detection, the service summary and the
 * Hyper-V check. The facts of the last run are kept for GatherDeviceIdentityInputs.
 */
using PelbeNia.Scanner.Collectors.Cim;
using PelbeNia.Scanner.Collectors.EventLog;
using PelbeNia.Scanner.Collectors.MachineFacts;
using PelbeNia.Scanner.Collectors.Registry;
using PelbeNia.Scanner.Collectors.Security;
using PelbeNia.Scanner.Collectors.Software;
using PelbeNia.Scanner.Contracts.Collectors;
using PelbeNia.Scanner.DeviceIdentity;

namespace PelbeNia.Scanner.Collectors.Server;

/// <summary>
/// The <c>server_standard</c> collector: the shared machine facts, software and security posture,
/// plus roles, backup software, shares, services, event logs, cluster membership and Hyper-V. A
/// probe that fails leaves its part unavailable or null with a warning; it never ends the run.
/// </summary>
public sealed class ServerCollector : CollectorBase
{
    /// <summary>
    /// Warning code for every CIM probe this class makes itself; the sub-collectors add their own
    /// codes.
    /// </summary>
    private const string CimWarning = "server_cim_unavailable";

    /// <summary>
    /// Critical services: the ones a Windows server cannot do its job without (event log, RPC,
    /// SMB server and client, DNS client, time, domain logon) and the directory, DNS and DHCP
    /// servers. One counts as stopped when it is set to start automatically but is stopped.
    /// </summary>
    private static readonly string[] CriticalServices =
        ["EventLog", "RpcSs", "LanmanServer", "LanmanWorkstation", "Dnscache", "W32Time", "Netlogon", "NTDS", "DNS", "DHCPServer"];

    /// <summary>Each role: its well-known services, its Win32_ServerFeature name and a software name, where one exists.</summary>
    private static readonly (string Role, string[] Services, string? Feature, string? Software)[] RoleIndicators =
    [
        ("Domain Controller", ["NTDS"], "Active Directory Domain Services", null),
        ("DNS Server", ["DNS"], "DNS Server", null),
        ("DHCP Server", ["DHCPServer"], "DHCP Server", null),
        ("File Server", ["LanmanServer"], "File Server", null),
        ("Print Server", ["Spooler"], "Print Server", null),
        ("Hyper-V", ["vmms"], "Hyper-V", null),
        ("IIS", ["W3SVC"], "Web Server (IIS)", null),
        ("Remote Desktop Services", ["TermService"], "Remote Desktop Services", null),
        ("SQL Server", ["MSSQLSERVER", "MSSQL$*"], null, "SQL Server"),
    ];

    private readonly ICimQuery _cim;
    private readonly MachineFactsCollector _machineFacts;
    private readonly SecurityPostureCollector _securityPosture;
    private readonly SoftwareInventoryNormalizer _software;
    /// <summary>
    /// Set on each CollectAsync run, so GatherDeviceIdentityInputs can reuse those facts instead of
    /// collecting them again.
    /// </summary>
    private MachineFacts.MachineFacts? _lastFacts;

    public ServerCollector()
        : this(new CimQuery(), new RegistryReader(), new Win32UninstallKeySource())
    {
    }

    /// <summary>
    /// The facts and posture collectors get the same cim and registry instances, so all CIM access
    /// in a run goes through one query object.
    /// </summary>
    public ServerCollector(ICimQuery cim, IRegistryReader registry, IUninstallKeySource uninstallKeySource)
    {
        _cim = cim ?? throw new ArgumentNullException(nameof(cim));
        _machineFacts = new MachineFactsCollector(cim, registry);
        _securityPosture = new SecurityPostureCollector(cim, registry);
        _software = new SoftwareInventoryNormalizer(uninstallKeySource);
    }

    public override ICollectorMetadata Metadata { get; } = new ServerCollectorMetadata();

    /// <summary>
    /// Runs synchronously and hands back a completed task. The order of steps fixes the order of
    /// warnings: sub-collector warnings come first, then the service query, then the probes in
    /// initializer order.
    /// </summary>
    protected override Task<CollectorOutcome> CollectAsync(ScanContext context)
    {
        var facts = _machineFacts.Collect();
        _lastFacts = facts.Facts;
        var software = _software.Collect();
        var posture = _securityPosture.Collect();
        // Copying facts.Warnings into a new list means the later AddRange calls and probe warnings
        // do not touch the facts result's own list.
        var warnings = new List<CollectorWarning>(facts.Warnings);
        warnings.AddRange(software.Warnings);
        warnings.AddRange(posture.Warnings);

        var services = _cim.TryQuery("SELECT Name, StartMode, State FROM Win32_Service", @"root\cimv2", CimWarning, warnings);
        // True only when the service list was read and contains a service named vmms, in any case.
        // A failed query also gives false, which is why ReadHyperV also receives whether services
        // were known, to tell the two apart.
        var hyperVRole = services?.Any(s => string.Equals(s.String("Name"), "vmms", StringComparison.OrdinalIgnoreCase)) == true;
        // Backup products are software entries whose Category is exactly "Backup", with duplicate
        // names removed. When none match, Detected is false and ProductNames is empty.
        var backup = software.Entries.Where(e => e.Category == "Backup").Select(e => e.Name).Distinct().ToArray();

        var inventory = new ServerInventory
        {
            MachineFacts = facts.Facts,
            InstalledSoftware = software.Entries,
            SecurityPosture = posture,
            Roles = BuildRoles(services, software.Entries, warnings),
            BackupSoftware = new BackupSoftwareInfo { Detected = backup.Length > 0, ProductNames = backup },
            SharedFolders = _cim.TryQuery("SELECT Name, Path, Description FROM Win32_Share", @"root\cimv2", CimWarning, warnings)?
                .Select(row => new SharedFolderInfo { Name = row.String("Name"), Path = row.String("Path"), Description = row.String("Description") })
                .ToArray() ?? Array.Empty<SharedFolderInfo>(),
            Services = SummarizeServices(services),
            SystemEventLog = new EventLogSummaryReader().SummarizeOrWarn("System", warnings),
            ApplicationEventLog = new EventLogSummaryReader().SummarizeOrWarn("Application", warnings),
            ClusterMembership = ReadClusterMembership(),
            HyperV = ReadHyperV(services is not null, hyperVRole, warnings),
        };

        // Any warning from any part makes the outcome WithWarnings; the same inventory is returned
        // either way.
        return Task.FromResult(warnings.Count > 0
            ? CollectorOutcome.WithWarnings(inventory, warnings)
            : CollectorOutcome.Success(inventory));
    }

    /// <summary>The fingerprint inputs from the facts of the last run, collecting them if there was none.</summary>
    public DeviceFingerprintInputs GatherDeviceIdentityInputs()
    {
        // ??= collects facts only when no run has stored any yet, and keeps them for later calls.
        var facts = _lastFacts ??= _machineFacts.Collect().Facts;
        // PrimaryMacAddress is the first adapter, in the facts' order, whose MAC is not blank, or
        // null when none has one.
        return new DeviceFingerprintInputs
        {
            SerialNumber = facts.SerialNumber,
            BiosUuid = facts.SystemUuid,
            Manufacturer = facts.Manufacturer,
            Model = facts.Model,
            PrimaryMacAddress = facts.NetworkAdapters.FirstOrDefault(a => !string.IsNullOrWhiteSpace(a.MacAddress))?.MacAddress,
        };
    }

    /// <summary>
    /// Builds one status per entry of RoleIndicators. Each status carries three separate signals:
    /// matching services, a Win32_ServerFeature name match and an installed-software name match. A
    /// signal is null when its source is unavailable or the role has no such indicator.
    /// </summary>
    private ServerRoles BuildRoles(IReadOnlyList<IReadOnlyDictionary<string, object>>? services, IReadOnlyList<SoftwareEntry> software, List<CollectorWarning> warnings)
    {
        // A failed query leaves features null. That marks feature enumeration as unavailable and
        // makes every ConfirmedByServerFeature null.
        var featureRows = _cim.TryQuery("SELECT ID, Name FROM Win32_ServerFeature", @"root\cimv2", CimWarning, warnings);
        var features = featureRows?.Select(row => new ServerFeatureInfo { Name = row.String("Name"), Id = (int?)row.Int64("ID") }).ToArray();
        // An empty software inventory counts as unavailable, so SoftwareInventoryMatch is null
        // rather than false.
        var softwareAvailable = software.Count > 0;

        // Indicator takes an index into RoleIndicators, so the indexes used below must follow that
        // array's order.
        ServiceBasedRoleStatus Indicator(int index)
        {
            var (role, names, feature, softwareName) = RoleIndicators[index];
            // A name ending in * matches by prefix: MSSQL$* matches MSSQL$SQLEXPRESS. Other names
            // must match whole. Both ways ignore case. Services without a Name are skipped. With
            // no service list nothing matches, and Note explains why.
            var matched = (services ?? Array.Empty<IReadOnlyDictionary<string, object>>())
                .Where(s => s.String("Name") is { } name && names.Any(n => n.EndsWith('*')
                    ? name.StartsWith(n[..^1], StringComparison.OrdinalIgnoreCase)
                    : string.Equals(name, n, StringComparison.OrdinalIgnoreCase)))
                .ToArray();
            return new ServiceBasedRoleStatus
            {
                RoleName = role,
                ServiceNamesChecked = string.Join(", ", names),
                ServicePresent = matched.Length > 0,
                MatchedServiceNames = matched.Select(s => s.String("Name")!).ToArray(),
                MatchedServiceStates = matched.Select(s => s.String("State") ?? "Unknown").ToArray(),
                ConfirmedByServerFeature = features is null || feature is null
                    ? null
                    : features.Any(f => string.Equals(f.Name, feature, StringComparison.OrdinalIgnoreCase)),
                SoftwareInventoryMatch = !softwareAvailable || softwareName is null
                    ? null
                    : software.Any(e => e.Name.Contains(softwareName, StringComparison.OrdinalIgnoreCase)),
                Note = services is null ? "Service enumeration was unavailable, so presence could not be checked." : null,
            };
        }

        // Indexes 0 to 8 follow the order of RoleIndicators. Inserting or reordering entries there
        // changes which role each property receives.
        return new ServerRoles
        {
            InstalledFeatures = features ?? Array.Empty<ServerFeatureInfo>(),
            ServerFeatureEnumerationAvailable = features is not null,
            ServerFeatureEnumerationUnavailableReason = features is null ? "Win32_ServerFeature could not be queried on this system." : null,
            DomainController = Indicator(0),
            DnsServer = Indicator(1),
            DhcpServer = Indicator(2),
            FileServer = Indicator(3),
            PrintServer = Indicator(4),
            HyperV = Indicator(5),
            Iis = Indicator(6),
            RemoteDesktopServices = Indicator(7),
            SqlServer = Indicator(8),
        };
    }

    /// <summary>
    /// Without a service list, only Available (false) and a reason are set; the counts stay at
    /// their defaults.
    /// </summary>
    private static ServiceInventorySummary SummarizeServices(IReadOnlyList<IReadOnlyDictionary<string, object>>? services)
    {
        if (services is null)
        {
            return new ServiceInventorySummary { Available = false, UnavailableReason = "Win32_Service could not be queried." };
        }

        // A service without a State is counted under "Unknown". A critical service is listed only
        // when its StartMode is Auto and its State is Stopped. For example, a stopped Spooler is
        // never listed, because it is not in CriticalServices.
        return new ServiceInventorySummary
        {
            Available = true,
            TotalCount = services.Count,
            CountsByState = services.GroupBy(s => s.String("State") ?? "Unknown").ToDictionary(g => g.Key, g => g.Count()),
            CriticalServicesStopped = services
                .Where(s => CriticalServices.Contains(s.String("Name"), StringComparer.OrdinalIgnoreCase)
                    && string.Equals(s.String("StartMode"), "Auto", StringComparison.OrdinalIgnoreCase)
                    && string.Equals(s.String("State"), "Stopped", StringComparison.OrdinalIgnoreCase))
                .Select(s => s.String("Name")!)
                .ToArray(),
        };
    }

    /// <summary>Where failover clustering is not installed the namespace is absent: unavailable, not a failure.</summary>
    private ClusterMembershipInfo ReadClusterMembership()
    {
        // Warnings go to a local list, not the run's list, so a missing cluster namespace adds no
        // warning. Its first message only appears in the reason text.
        var ignored = new List<CollectorWarning>();
        var cluster = _cim.TryQuery("SELECT Name FROM MSCluster_Cluster", @"root\MSCluster", CimWarning, ignored);
        if (cluster is null)
        {
            return new ClusterMembershipInfo { Available = false, UnavailableReason = $"Failover clustering is not present: {ignored[0].Message}" };
        }

        // Nodes are queried only when a cluster row exists. If the node query fails, NodeNames
        // stays empty while Available is still true.
        var nodes = cluster.Count == 0 ? null : _cim.TryQuery("SELECT Name FROM MSCluster_Node", @"root\MSCluster", CimWarning, ignored);
        return new ClusterMembershipInfo
        {
            Available = true,
            IsClustered = cluster.Count > 0,
            ClusterName = cluster.FirstOrDefault()?.String("Name"),
            NodeNames = nodes?.Select(n => n.String("Name") ?? string.Empty).ToArray() ?? Array.Empty<string>(),
        };
    }

    /// <summary>The VM list is asked for only when the vmms service shows the role is present.</summary>
    private HyperVSummary ReadHyperV(bool servicesKnown, bool roleDetected, List<CollectorWarning> warnings)
    {
        // Without the vmms service the VM query is skipped. servicesKnown decides whether the
        // reason says the role is not installed or that services could not be listed.
        if (!roleDetected)
        {
            return new HyperVSummary
            {
                RoleDetected = false,
                Available = false,
                UnavailableReason = servicesKnown ? "The Hyper-V role is not installed (no vmms service)." : "Service enumeration was unavailable.",
            };
        }

        // The WHERE clause keeps only rows captioned 'Virtual Machine'. EnabledState is kept as a
        // raw int? code.
        var vms = _cim.TryQuery("SELECT ElementName, EnabledState FROM Msvm_ComputerSystem WHERE Caption = 'Virtual Machine'", @"root\virtualization\v2", CimWarning, warnings);
        return vms is null
            ? new HyperVSummary { RoleDetected = true, Available = false, UnavailableReason = "Msvm_ComputerSystem could not be queried." }
            : new HyperVSummary
            {
                RoleDetected = true,
                Available = true,
                VirtualMachineCount = vms.Count,
                VirtualMachines = vms.Select(vm => new VirtualMachineInfo { Name = vm.String("ElementName"), EnabledStateRaw = (int?)vm.Int64("EnabledState") }).ToArray(),
            };
    }
}
