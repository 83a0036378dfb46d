/*
 * Builds one workstation inventory from three helper collectors (machine facts, installed
 * software, security posture) plus its own CIM queries for services, batteries, printers and
 * network drives, two event-log summaries, and category slices of the software list. Every probe
 * appends to one shared warnings list, and a non-empty list turns the result into a warnings
 * outcome instead of a plain success. The same ICimQuery is shared by this class and the facts and
 * posture collectors. The machine facts from the latest collection are cached so
 * GatherDeviceIdentityInputs can reuse them without another round of queries.
 */
using PelbeNia.Scanner.Collectors.Cim;
using PelbeNia.Scanner.Collectors.EventLog;
using PelbeNia.Scanner.Collectors.MachineFacts;
using PelbeNia.Scanner.Collectors.Registry;
using PelbeNia.Scanner.Collectors.Security;
using PelbeNia.Scanner.Collectors.Software;
using PelbeNia.Scanner.Contracts.Collectors;
using PelbeNia.Scanner.Contracts.Session;
using PelbeNia.Scanner.DeviceIdentity;

namespace PelbeNia.Scanner.Collectors.Workstation;

/// <summary>
/// The <c>workstation_standard</c> collector: machine facts, software, security posture, service
/// health, batteries, printers, mapped drives, event-log summaries and the agents found in the
/// software list. Every probe that fails becomes a warning; the inventory is always returned.
/// </summary>
public sealed class WorkstationCollector : CollectorBase
{
    /// <summary>
    /// Shared warning code for every failed CIM query in this class, so failures here differ only
    /// in their message, which names the WQL text.
    /// </summary>
    private const string CimWarning = "workstation_cim_unavailable";

    private readonly ICimQuery _cim;
    private readonly MachineFactsCollector _machineFacts;
    private readonly SecurityPostureCollector _securityPosture;
    private readonly SoftwareInventoryNormalizer _software;
    /// <summary>
    /// Null until CollectAsync or GatherDeviceIdentityInputs first fills it; after that it holds
    /// the facts of the most recent collection.
    /// </summary>
    private MachineFacts.MachineFacts? _lastFacts;

    /// <summary>
    /// Wires the real CIM, registry and uninstall-key sources.
    /// </summary>
    public WorkstationCollector()
        : this(new CimQuery(), new RegistryReader(), new Win32UninstallKeySource())
    {
    }

    /// <summary>
    /// The CIM source feeds both the facts and posture collectors, the registry reader goes to the
    /// same two, and the uninstall-key source is used only by the software normalizer.
    /// </summary>
    public WorkstationCollector(ICimQuery cim, IRegistryReader registry, IUninstallKeySource uninstallKeySource)
    {
        _cim = cim ?? throw new ArgumentNullException(nameof(cim));
        _machineFacts = new MachineFactsCollector(cim, registry);
        _securityPosture = new SecurityPostureCollector(cim, registry);
        _software = new SoftwareInventoryNormalizer(uninstallKeySource);
    }

    public override ICollectorMetadata Metadata { get; } = new WorkstationCollectorMetadata();

    /// <summary>
    /// All work is synchronous and wrapped in a completed task; the facts are gathered first so
    /// they are cached even though software and posture come later.
    /// </summary>
    protected override Task<CollectorOutcome> CollectAsync(ScanContext context)
    {
        var facts = _machineFacts.Collect();
        // Stored right away so a later GatherDeviceIdentityInputs call reuses these facts rather
        // than querying again.
        _lastFacts = facts.Facts;
        var software = _software.Collect();
        var posture = _securityPosture.Collect();
        // Warnings keep probe order: facts, software, posture, then this class's own queries and
        // event logs as they run below.
        var warnings = new List<CollectorWarning>(facts.Warnings);
        warnings.AddRange(software.Warnings);
        warnings.AddRange(posture.Warnings);

        // Null on failure, with a warning added. This keeps a failed query (ServiceHealth null)
        // apart from a machine that reported zero services.
        var services = _cim.TryQuery("SELECT Name, StartMode, State FROM Win32_Service", @"root\cimv2", CimWarning, warnings);
        // Auto-start services whose state is anything but Running, matched case-insensitively; a
        // missing Name becomes an empty string so the name list and the count stay the same
        // length. Example: rows {Auto, Running}, {Auto, Stopped}, {Manual, Stopped} give total 3,
        // auto-start 2, not running 1 with one name.
        var autoNotRunning = services?
            .Where(s => string.Equals(s.String("StartMode"), "Auto", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(s.String("State"), "Running", StringComparison.OrdinalIgnoreCase))
            .Select(s => s.String("Name") ?? string.Empty)
            .ToArray();

        // The null-forgiving use of autoNotRunning holds because ServiceHealth is built only when
        // services is non-null, and autoNotRunning is then non-null too. Each agent list below
        // filters the same software entries, so an entry with one category lands in at most one
        // list.
        var inventory = new WorkstationInventory
        {
            MachineFacts = facts.Facts,
            Software = software.Entries,
            SecurityPosture = posture,
            ServiceHealth = services is null ? null : new ServiceHealthSummary
            {
                TotalServiceCount = services.Count,
                AutoStartServiceCount = services.Count(s => string.Equals(s.String("StartMode"), "Auto", StringComparison.OrdinalIgnoreCase)),
                AutoStartNotRunningCount = autoNotRunning!.Length,
                AutoStartNotRunningServiceNames = autoNotRunning,
            },
            Batteries = Rows("SELECT EstimatedChargeRemaining, BatteryStatus FROM Win32_Battery", warnings, row => new BatteryInfo
            {
                EstimatedChargeRemaining = (int?)row.Int64("EstimatedChargeRemaining"),
                BatteryStatus = (int?)row.Int64("BatteryStatus"),
                BatteryStatusDescription = DescribeBatteryStatus(row.Int64("BatteryStatus")),
            }),
            Printers = Rows("SELECT Name, Default, PortName FROM Win32_Printer", warnings, row => new PrinterInfo
            {
                Name = row.String("Name"),
                Default = row.Bool("Default"),
                PortName = row.String("PortName"),
            }),
            // Drive type 4 is a network drive.
            SharedDrives = Rows("SELECT DeviceID, ProviderName, Size, FreeSpace FROM Win32_LogicalDisk WHERE DriveType = 4", warnings, row => new MappedDriveInfo
            {
                DriveLetter = row.String("DeviceID"),
                ProviderName = row.String("ProviderName"),
                SizeBytes = row.UInt64("Size"),
                FreeSpaceBytes = row.UInt64("FreeSpace"),
            }),
            EventLogSummaries = new[] { new EventLogSummaryReader().SummarizeOrWarn("System", warnings), new EventLogSummaryReader().SummarizeOrWarn("Application", warnings) },
            RemoteAccessAgents = InCategory(software.Entries, "RemoteAccess"),
            RmmAgents = InCategory(software.Entries, "Rmm"),
            BackupAgents = InCategory(software.Entries, "Backup"),
            SecurityAgents = InCategory(software.Entries, "Security"),
            Browsers = InCategory(software.Entries, "Browser"),
        };

        // The inventory is returned in both branches; warnings only change the outcome kind.
        return Task.FromResult(warnings.Count > 0
            ? CollectorOutcome.WithWarnings(inventory, warnings)
            : CollectorOutcome.Success(inventory));
    }

    /// <summary>The fingerprint inputs from the facts of the last run, collecting them if there was none.</summary>
    public DeviceFingerprintInputs GatherDeviceIdentityInputs()
    {
        // The first call with no prior collection runs the facts probe and keeps its result.
        // Warnings from that probe are dropped here. The MAC is taken from the first adapter, in
        // CIM row order, whose address is not blank.
        var facts = _lastFacts ??= _machineFacts.Collect().Facts;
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
    /// Exact, case-sensitive match on the category string; entries with any other or a null
    /// category are left out, and an empty array comes back when none match.
    /// </summary>
    private static IReadOnlyList<SoftwareEntry> InCategory(IReadOnlyList<SoftwareEntry> entries, string category) =>
        entries.Where(e => e.Category == category).ToArray();

    /// <summary>
    /// Maps Win32_Battery status codes 1 to 11 to text; any other value, or null, gives null while
    /// the raw number is still kept in BatteryStatus.
    /// </summary>
    private static string? DescribeBatteryStatus(long? status) => status switch
    {
        1 => "Discharging",
        2 => "On AC power",
        3 => "Fully charged",
        4 => "Low",
        5 => "Critical",
        6 => "Charging",
        7 => "Charging and high",
        8 => "Charging and low",
        9 => "Charging and critical",
        10 => "Undefined",
        11 => "Partially charged",
        _ => null,
    };

    /// <summary>
    /// A failed query yields an empty array rather than null. An empty list therefore means either
    /// no devices or a failed query, and only the warning tells these apart.
    /// </summary>
    private IReadOnlyList<T> Rows<T>(string wql, List<CollectorWarning> warnings, Func<IReadOnlyDictionary<string, object>, T> map) =>
        _cim.TryQuery(wql, @"root\cimv2", CimWarning, warnings)?.Select(map).ToArray() ?? Array.Empty<T>();
}

/// <summary>
/// Metadata of the workstation collector: read-only CIM, registry and event-log queries on this
/// device; nothing is installed, configured or modified.
/// </summary>
internal sealed class WorkstationCollectorMetadata : ICollectorMetadata
{
    /// <summary>
    /// Descriptive metadata; the lists below are plain data that the collector code itself does not
    /// read.
    /// </summary>
    public string CollectorName => "Workstation";

    public string CollectorVersion => "1.0.0";

    public IReadOnlyList<string> SupportedOperatingSystems { get; } = ["Windows 10", "Windows 11"];

    public bool RequiresAdmin => false;

    /// <summary>
    /// Admin is optional: the TPM and volume-encryption queries listed below commonly need it, and
    /// without it those probes end as warnings rather than failing the run.
    /// </summary>
    public bool BenefitsFromAdmin => true;

    public bool StandardUserSupported => true;

    public TimeSpan ExpectedDuration => TimeSpan.FromSeconds(20);

    public string CleanupRequirements =>
        "None — every step is a read-only CIM/WMI, registry, or event-log query; no files are written and no state is modified.";

    /// <summary>
    /// Covers the queries of this class and of its three helper collectors, since they all run
    /// inside one collection.
    /// </summary>
    public IReadOnlyList<string> RequiredPermissions { get; } =
    [
        "CIM root\\cimv2 query (Win32_ComputerSystem, Win32_ComputerSystemProduct, Win32_BIOS, Win32_Processor, Win32_PhysicalMemory, Win32_OperatingSystem, Win32_DiskDrive, Win32_LogicalDisk, Win32_NetworkAdapterConfiguration, SoftwareLicensingProduct, Win32_Service, Win32_Battery, Win32_Printer)",
        "CIM root\\cimv2\\Security\\MicrosoftTpm query (Win32_Tpm) — commonly requires administrator privileges",
        "CIM root\\cimv2\\Security\\MicrosoftVolumeEncryption query (Win32_EncryptableVolume) — commonly requires administrator privileges",
        "CIM root\\StandardCimv2 query (MSFT_NetFirewallProfile)",
        "CIM root\\SecurityCenter2 query (AntiVirusProduct)",
        "CIM root\\Microsoft\\Windows\\Defender query (MSFT_MpComputerStatus)",
        "Read access to the HKLM (64- and 32-bit) and HKCU Uninstall keys",
        "Read access to HKLM\\SYSTEM\\CurrentControlSet\\Control\\SecureBoot\\State, ...\\CloudDomainJoin\\JoinInfo and the reboot-pending markers",
        "Read access to HKLM\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Authentication\\LogonUI (LastLoggedOnUser)",
        "Windows Event Log read access (System, Application logs)"
    ];

    public IReadOnlyList<string> PotentialEdrSensitiveActions { get; } =
    [
        "Broad WMI/CIM enumeration across several namespaces in a short window — some EDR products flag it as reconnaissance even when read-only.",
        "Enumeration of installed software, services and security products — resembles discovery techniques (MITRE ATT&CK T1518/T1007) despite being read-only inventory."
    ];

    public ScanScope Scope => ScanScope.Device;

    /// <summary>
    /// Names the three helper classes built in the constructor.
    /// </summary>
    public IReadOnlyList<string> Dependencies { get; } =
    [
        "MachineFactsCollector",
        "SoftwareInventoryNormalizer",
        "SecurityPostureCollector"
    ];

    /// <summary>
    /// nameof ties each entry to a WorkstationInventory property, so renaming a property keeps this
    /// list in step at compile time.
    /// </summary>
    public IReadOnlyList<string> DataReturned { get; } =
    [
        nameof(WorkstationInventory.MachineFacts),
        nameof(WorkstationInventory.Software),
        nameof(WorkstationInventory.SecurityPosture),
        nameof(WorkstationInventory.ServiceHealth),
        nameof(WorkstationInventory.Batteries),
        nameof(WorkstationInventory.Printers),
        nameof(WorkstationInventory.SharedDrives),
        nameof(WorkstationInventory.EventLogSummaries),
        nameof(WorkstationInventory.RemoteAccessAgents),
        nameof(WorkstationInventory.RmmAgents),
        nameof(WorkstationInventory.BackupAgents),
        nameof(WorkstationInventory.SecurityAgents),
        nameof(WorkstationInventory.Browsers)
    ];
}
