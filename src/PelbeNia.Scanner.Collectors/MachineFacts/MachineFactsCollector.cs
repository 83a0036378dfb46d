/*
 * Gathers hardware, OS, identity, user, domain-join, storage and network facts about the local
 * machine without throwing. Collect runs six CIM queries up front, keeping the first row of most.
 * It then fills each field from its preferred source, falling back to another CIM value, a
 * registry value or the process environment when the first is empty. Further queries and registry
 * probes for memory, disks, volumes, adapters, join state and pending reboot run inside the same
 * initializer. One warnings list is passed through every helper and returned alongside the facts.
 * No state is kept between calls.
 */
using System.Net;
using PelbeNia.Scanner.Collectors.Cim;
using PelbeNia.Scanner.Collectors.Registry;
using PelbeNia.Scanner.Contracts.Collectors;
using Candidate = PelbeNia.Scanner.Collectors.MachineFacts.IdentityFieldNormalizer.FallbackCandidate;

namespace PelbeNia.Scanner.Collectors.MachineFacts;

/// <summary>
/// Collects <see cref="MachineFacts"/> from CIM, the registry and the process, each field from the
/// source its comment names. A probe that fails leaves its fields null or empty and adds a warning;
/// <see cref="Collect"/> never throws.
/// </summary>
public sealed class MachineFactsCollector
{
    /// <summary>
    /// Code for every failed root\cimv2 query made here.
    /// </summary>
    private const string CimWarning = "machine_facts_cim_unavailable";
    /// <summary>
    /// Code for denied or failed HKLM reads, including the join-state and reboot-marker probes.
    /// </summary>
    private const string RegistryWarning = "machine_facts_registry_unavailable";
    /// <summary>
    /// Used with PartialProductKey IS NOT NULL so the licensing query returns only rows that have
    /// an installed key; only the first such row is read.
    /// </summary>
    private const string WindowsLicensingApplicationId = "55c92734-d682-4d71-983e-d6ec3f16059f";

    private readonly ICimQuery _cim;
    private readonly IRegistryReader _registry;

    /// <summary>
    /// Both sources are required; a null throws at construction instead of at Collect.
    /// </summary>
    public MachineFactsCollector(ICimQuery cim, IRegistryReader registry)
    {
        _cim = cim ?? throw new ArgumentNullException(nameof(cim));
        _registry = registry ?? throw new ArgumentNullException(nameof(registry));
    }

    /// <summary>
    /// Each query or probe that fails only nulls its own fields, so one unreachable namespace or
    /// key does not blank out the rest.
    /// </summary>
    public MachineFactsResult Collect()
    {
        var warnings = new List<CollectorWarning>();
        // First gives null both when the query failed and when it returned no rows; every later
        // read uses ?. so either case leaves the dependent fields null.
        var system = First(Query("SELECT Name, Manufacturer, Model, TotalPhysicalMemory, PartOfDomain, Domain, Workgroup, UserName FROM Win32_ComputerSystem", warnings));
        var bios = First(Query("SELECT Manufacturer, SerialNumber, SMBIOSBIOSVersion, ReleaseDate FROM Win32_BIOS", warnings));
        var product = First(Query("SELECT UUID FROM Win32_ComputerSystemProduct", warnings));
        // All processor rows are kept because the core and logical-processor counts are summed
        // across sockets, while the name comes from the first row only.
        var processors = Query("SELECT Name, NumberOfCores, NumberOfLogicalProcessors FROM Win32_Processor", warnings);
        var os = First(Query("SELECT Caption, Version, BuildNumber, OSArchitecture, InstallDate, LastBootUpTime, ProductType FROM Win32_OperatingSystem", warnings));
        var license = First(Query($"SELECT LicenseStatus FROM SoftwareLicensingProduct WHERE ApplicationID = '{WindowsLicensingApplicationId}' AND PartialProductKey IS NOT NULL", warnings));

        // The CIM name is normalized once and reused as the fallback for both the computer name
        // and the hostname.
        var cimName = IdentityFieldNormalizer.NormalizeHostname(system?.String("Name"));
        // The process's machine name is preferred, and the CIM name is used only when it
        // normalizes to null.
        var computerName = IdentityFieldNormalizer.NormalizeHostname(Environment.MachineName) ?? cimName;
        // Candidates are listed in preference order, DNS host name then CIM name, and each carries
        // the source label stored in HostnameSource.
        var hostname = IdentityFieldNormalizer.ResolveFirst(
            new Candidate("dns", () => IdentityFieldNormalizer.NormalizeHostname(Dns.GetHostName())),
            new Candidate("cim", () => cimName));
        // A blank CIM UserName is treated as absent, so the registry's last logged-on user becomes
        // the next candidate.
        var cimUser = system?.String("UserName");
        var loggedInUser = IdentityFieldNormalizer.ResolveFirst(
            new Candidate("cim:ComputerSystem.UserName", () => string.IsNullOrWhiteSpace(cimUser) ? null : cimUser),
            new Candidate("registry:LogonUI.LastLoggedOnUser", () => _registry.TryReadMachineValue(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Authentication\LogonUI", "LastLoggedOnUser", warnings, RegistryWarning) as string));
        // The scanner's own account, which feeds both CurrentUser and ScannerProcessUser.
        var processUser = IdentityFieldNormalizer.ResolveFirst(
            new Candidate("process:Environment.UserName", () => string.IsNullOrWhiteSpace(Environment.UserName) ? null : Environment.UserName));

        // Three states: true, false, or null when the query failed or the property was missing;
        // DetermineJoinState and the Domain/Workgroup choice below depend on all three.
        var partOfDomain = system?.Bool("PartOfDomain");
        var lastBoot = os?.Date("LastBootUpTime");
        // The boxed CIM number is read as long and narrowed to int for the status and its
        // description.
        var licenseStatus = (int?)license?.Int64("LicenseStatus");
        // Registry fallback source for the BIOS version when the CIM BIOS row has none.
        const string BiosKey = @"HARDWARE\DESCRIPTION\System\BIOS";

        var facts = new MachineFacts
        {
            ComputerName = computerName,
            MachineName = computerName,
            Hostname = hostname.Value,
            HostnameSource = hostname.Value is null ? null : hostname.Source,
            Manufacturer = IdentityFieldNormalizer.SanitizeOemValue(system?.String("Manufacturer"))
                ?? IdentityFieldNormalizer.SanitizeOemValue(bios?.String("Manufacturer")),
            Model = IdentityFieldNormalizer.SanitizeOemValue(system?.String("Model")),
            SerialNumber = IdentityFieldNormalizer.SanitizeOemValue(bios?.String("SerialNumber")),
            BiosVersion = bios?.String("SMBIOSBIOSVersion") ?? RegistryText(BiosKey, "BIOSVersion", warnings),
            BiosReleaseDate = bios?.Date("ReleaseDate"),
            SystemUuid = IdentityFieldNormalizer.SanitizeOemValue(product?.String("UUID")),
            ProcessorName = processors?.FirstOrDefault()?.String("Name")?.Trim()
                ?? RegistryText(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0", "ProcessorNameString", warnings)?.Trim(),
            PhysicalCoreCount = Sum(processors, "NumberOfCores"),
            LogicalProcessorCount = Sum(processors, "NumberOfLogicalProcessors"),
            TotalPhysicalMemoryBytes = system?.UInt64("TotalPhysicalMemory"),
            OsCaption = os?.String("Caption"),
            OsVersion = os?.String("Version"),
            OsBuildNumber = os?.String("BuildNumber"),
            OsArchitecture = os?.String("OSArchitecture"),
            OsInstallDate = os?.Date("InstallDate"),
            LastBootUpTime = lastBoot,
            Uptime = lastBoot is null ? null : DateTime.UtcNow - lastBoot.Value,
            DeviceType = os?.Int64("ProductType") switch
            {
                1 => MachineDeviceType.Workstation,
                2 => MachineDeviceType.DomainController,
                3 => MachineDeviceType.Server,
                _ => MachineDeviceType.Unknown,
            },
            ActivationStatus = license is null ? null : new WindowsActivationStatus
            {
                ProductName = os?.String("Caption"),
                LicenseStatus = licenseStatus,
                LicenseStatusDescription = DescribeLicenseStatus(licenseStatus),
            },
            PartOfDomain = partOfDomain,
            Domain = partOfDomain == true ? system?.String("Domain") : null,
            Workgroup = partOfDomain == false ? system?.String("Workgroup") ?? system?.String("Domain") : null,
            JoinState = DetermineJoinState(partOfDomain, warnings),
            PendingReboot = IsRebootPending(warnings),
            CurrentUser = processUser.Value,
#pragma warning disable CS0618 // The legacy field keeps its documented source for older readers.
            LastLoggedOnUser = string.IsNullOrWhiteSpace(cimUser) ? null : cimUser,
#pragma warning restore CS0618
            LoggedInUser = loggedInUser.Value,
            LoggedInUserSource = loggedInUser.Value is null ? null : loggedInUser.Source,
            ScannerProcessUser = processUser.Value,
            ScannerProcessUserSource = processUser.Value is null ? null : processUser.Source,
            MemoryModules = Rows("SELECT Capacity, Speed, Manufacturer, DeviceLocator FROM Win32_PhysicalMemory", warnings, row => new MemoryModuleInfo
            {
                CapacityBytes = row.UInt64("Capacity"),
                SpeedMHz = (uint?)row.UInt64("Speed"),
                Manufacturer = row.String("Manufacturer"),
                DeviceLocator = row.String("DeviceLocator"),
            }),
            PhysicalDisks = Rows("SELECT Model, InterfaceType, Size, MediaType FROM Win32_DiskDrive", warnings, row => new PhysicalDiskInfo
            {
                Model = row.String("Model"),
                InterfaceType = row.String("InterfaceType"),
                SizeBytes = row.UInt64("Size"),
                MediaType = row.String("MediaType"),
            }),
            // Removable (2) and local fixed (3) drives only.
            LogicalVolumes = Rows("SELECT DeviceID, Size, FreeSpace, DriveType, FileSystem FROM Win32_LogicalDisk WHERE DriveType = 2 OR DriveType = 3", warnings, row => new LogicalVolumeInfo
            {
                DeviceId = row.String("DeviceID"),
                SizeBytes = row.UInt64("Size"),
                FreeSpaceBytes = row.UInt64("FreeSpace"),
                DriveType = (uint?)row.UInt64("DriveType"),
                FileSystem = row.String("FileSystem"),
            }),
            NetworkAdapters = Rows("SELECT Description, MACAddress, DHCPEnabled, IPAddress, DefaultIPGateway, DNSServerSearchOrder FROM Win32_NetworkAdapterConfiguration WHERE IPEnabled = TRUE", warnings, row => new NetworkAdapterInfo
            {
                Description = row.String("Description"),
                MacAddress = row.String("MACAddress"),
                DhcpEnabled = row.Bool("DHCPEnabled"),
                IPv4Addresses = row.Strings("IPAddress").Where(a => !a.Contains(':')).ToArray(),
                IPv6Addresses = row.Strings("IPAddress").Where(a => a.Contains(':')).ToArray(),
                DefaultGateways = row.Strings("DefaultIPGateway"),
                DnsServers = row.Strings("DNSServerSearchOrder"),
            }),
        };

        // The warnings include those added by the registry helpers and the extra queries run
        // inside the initializer above.
        return new MachineFactsResult { Facts = facts, Warnings = warnings };
    }

    /// <summary>
    /// CIM's PartOfDomain decides AD membership; an Entra join shows as a subkey of
    /// <c>CloudDomainJoin\JoinInfo</c>. Both together are a hybrid join.
    /// </summary>
    private DomainJoinState DetermineJoinState(bool? partOfDomain, List<CollectorWarning> warnings)
    {
        // Each subkey under this key is read as one Entra join entry; only the count of subkeys
        // matters here.
        const string JoinInfoKey = @"SYSTEM\CurrentControlSet\Control\CloudDomainJoin\JoinInfo";
        // Read through the 64-bit view so a 32-bit process sees the native key.
        var joinInfo = _registry.GetSubKeyNames(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64, JoinInfoKey);
        // Only denied or failed reads warn; any other non-success status, such as a missing key,
        // counts as not Entra joined and adds no warning.
        if (joinInfo.Status is RegistryReadStatus.AccessDenied or RegistryReadStatus.Error)
        {
            warnings.Add(new CollectorWarning { Code = RegistryWarning, Message = $@"HKLM\{JoinInfoKey}: {joinInfo.ErrorMessage}" });
        }

        // True only for a successful read with at least one subkey.
        var entraJoined = joinInfo.Status == RegistryReadStatus.Success && joinInfo.SubKeyNames.Count > 0;
        // Cases are tried in order. Example: PartOfDomain null (CIM failed) with one JoinInfo
        // subkey skips the first two rows and matches (_, true), giving EntraJoined. Null with no
        // subkeys matches only the final arm, giving Unknown.
        return (partOfDomain, entraJoined) switch
        {
            (true, true) => DomainJoinState.HybridJoined,
            (true, false) => DomainJoinState.DomainJoined,
            (_, true) => DomainJoinState.EntraJoined,
            (false, false) => DomainJoinState.Workgroup,
            _ => DomainJoinState.Unknown,
        };
    }

    /// <summary>Any of the three servicing markers means a reboot is pending.</summary>
    private bool IsRebootPending(List<CollectorWarning> warnings) =>
        _registry.TryMachineKeyExists(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Component Based Servicing\RebootPending", warnings, RegistryWarning) == true
        | _registry.TryMachineKeyExists(@"SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update\RebootRequired", warnings, RegistryWarning) == true
        | _registry.TryReadMachineValue(@"SYSTEM\CurrentControlSet\Control\Session Manager", "PendingFileRenameOperations", warnings, RegistryWarning) is not null;

    /// <summary>
    /// SoftwareLicensingProduct status codes 0 to 6 become text; any other value or null gives null
    /// while the raw number is still kept.
    /// </summary>
    private static string? DescribeLicenseStatus(int? status) => status switch
    {
        0 => "Unlicensed",
        1 => "Licensed",
        2 => "Out-of-box grace",
        3 => "Out-of-tolerance grace",
        4 => "Non-genuine grace",
        5 => "Notification",
        6 => "Extended grace",
        _ => null,
    };

    /// <summary>
    /// A string value is returned as is, and a multi-string value is joined with spaces, so ["A",
    /// "B"] becomes "A B". Other value types, or an absent or unreadable value, give null.
    /// </summary>
    private string? RegistryText(string subKeyPath, string valueName, List<CollectorWarning> warnings) =>
        _registry.TryReadMachineValue(subKeyPath, valueName, warnings, RegistryWarning) switch
        {
            string text => text,
            string[] lines => string.Join(" ", lines),
            _ => null,
        };

    /// <summary>
    /// Every query here goes to root\cimv2 under the machine-facts warning code.
    /// </summary>
    private IReadOnlyList<IReadOnlyDictionary<string, object>>? Query(string wql, List<CollectorWarning> warnings) =>
        _cim.TryQuery(wql, @"root\cimv2", CimWarning, warnings);

    /// <summary>
    /// A failed query gives an empty array, so list fields are never null.
    /// </summary>
    private IReadOnlyList<T> Rows<T>(string wql, List<CollectorWarning> warnings, Func<IReadOnlyDictionary<string, object>, T> map) =>
        Query(wql, warnings)?.Select(map).ToArray() ?? Array.Empty<T>();

    /// <summary>
    /// Null for a failed query and for an empty result alike.
    /// </summary>
    private static IReadOnlyDictionary<string, object>? First(IReadOnlyList<IReadOnlyDictionary<string, object>>? rows) =>
        rows?.FirstOrDefault();

    /// <summary>
    /// Null when the query failed or returned no rows; rows missing the value add 0. Example: two
    /// processors reporting 8 cores each give 16, and rows of 4 plus one missing give 4.
    /// </summary>
    private static int? Sum(IReadOnlyList<IReadOnlyDictionary<string, object>>? rows, string name) =>
        rows is null || rows.Count == 0 ? null : (int)rows.Sum(row => row.Int64(name) ?? 0);
}
