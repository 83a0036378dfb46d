namespace PelbeNia.Scanner.Collectors.MachineFacts;

/// <summary>
/// Factual, Tier-1 description of the machine a client is scanned on: identity, hardware, operating
/// system, domain/workgroup state, who is signed in, and the hardware topology (memory modules,
/// physical disks, logical volumes, network adapters). Every field is <see langword="null"/> (or an
/// empty list) when its value could not be determined, rather than a fabricated default, so the UI can
/// render an explicit "not determined" state. This record is Windows-shaped: enumerations come from
/// <see cref="MachineDeviceType"/>, <see cref="DomainJoinState"/>, and <see cref="WindowsActivationStatus"/>,
/// and is intentionally not a contract record.
/// </summary>
public sealed class MachineFacts
{
    /// <summary>The authoritative machine name (<c>Environment.MachineName</c>; CIM Win32_ComputerSystem.Name as a fallback).</summary>
    public string? ComputerName { get; init; }

    /// <summary>Same machine name as <see cref="ComputerName"/>; the NinjaOne normalized-model machine-name field reads this name.</summary>
    public string? MachineName { get; init; }

    /// <summary>Host name from <c>Dns.GetHostName()</c>, also surfaced as the NinjaOne normalized-model hostname field.</summary>
    public string? Hostname { get; init; }

    /// <summary>Where <see cref="Hostname"/> was read from: <see langword="\"dns\""/> or <see langword="\"cim\""/>.</summary>
    public string? HostnameSource { get; init; }

    /// <summary>Hardware manufacturer from Win32_ComputerSystem, else the BIOS manufacturer.</summary>
    public string? Manufacturer { get; init; }

    /// <summary>Hardware model from Win32_ComputerSystem.</summary>
    public string? Model { get; init; }

    /// <summary>BIOS serial number, or the NinjaOne pipeline-compatible serial marker.</summary>
    public string? SerialNumber { get; init; }

    /// <summary>Managed IT asset tag from the BIOS registry marker, or the NinjaOne pipeline-compatible asset-tag marker.</summary>
    public string? AssetTag { get; init; }

    /// <summary>BIOS version from Win32_BIOS, else from <c>HKLM\HARDWARE\DESCRIPTION\System\BIOS\BIOSVersion</c>.</summary>
    public string? BiosVersion { get; init; }

    /// <summary>BIOS release date from Win32_BIOS.</summary>
    public DateTime? BiosReleaseDate { get; init; }

    /// <summary>Motherboard/system UUID used by pipelines as a serial/device-name fallback.</summary>
    public string? SystemUuid { get; init; }

    /// <summary>Processor name from the first Win32_Processor, else from <c>HKLM\HARDWARE\DESCRIPTION\System\CentralProcessor\0 ProcessorNameString</c>.</summary>
    public string? ProcessorName { get; init; }

    /// <summary>Total physical processor cores summed across Win32_Processor.NumberOfCores.</summary>
    public int? PhysicalCoreCount { get; init; }

    /// <summary>Total logical processors summed across Win32_Processor.NumberOfLogicalProcessors.</summary>
    public int? LogicalProcessorCount { get; init; }

    /// <summary>Total physical memory in bytes from Win32_ComputerSystem.TotalPhysicalMemory.</summary>
    public ulong? TotalPhysicalMemoryBytes { get; init; }

    /// <summary>OS caption from Win32_OperatingSystem (for example "Microsoft Windows 11 Pro").</summary>
    public string? OsCaption { get; init; }

    /// <summary>OS version from Win32_OperatingSystem.</summary>
    public string? OsVersion { get; init; }

    /// <summary>OS build number from Win32_OperatingSystem.</summary>
    public string? OsBuildNumber { get; init; }

    /// <summary>OS architecture from Win32_OperatingSystem.</summary>
    public string? OsArchitecture { get; init; }

    /// <summary>The OS install date from Win32_OperatingSystem.</summary>
    public DateTime? OsInstallDate { get; init; }

    /// <summary>OS last boot time from Win32_OperatingSystem.LastBootUpTime.</summary>
    public DateTime? LastBootUpTime { get; init; }

    /// <summary>Uptime derived from <see cref="LastBootUpTime"/> (now minus last boot) when known.</summary>
    public TimeSpan? Uptime { get; init; }

    /// <summary>Windows device type derived from Win32_OperatingSystem.ProductType.</summary>
    public MachineDeviceType DeviceType { get; init; }

    /// <summary>Windows activation/license status surfaced as raw product/license state only.</summary>
    public WindowsActivationStatus? ActivationStatus { get; init; }

    /// <summary>True when the machine is a domain member (Win32_ComputerSystem.PartOfDomain); null when CIM was unavailable.</summary>
    public bool? PartOfDomain { get; init; }

    /// <summary>Joined AD domain/DNS name from Win32_ComputerSystem.Domain when the machine is domain-joined, else null.</summary>
    public string? Domain { get; init; }

    /// <summary>The local workgroup when the machine is a workgroup member, else null.</summary>
    public string? Workgroup { get; init; }

    /// <summary>
    /// The machine's join posture combining CIM <c>PartOfDomain</c> with the
    /// <c>HKLM\SECURITY\Policy\PolDmHN</c> (AD) and <c>dsregcmd</c> (Entra) evidence.
    /// <see cref="DomainJoinState.Unknown"/> when the evidence is consistent with a workgroup machine
    /// but CIM is unavailable.
    /// </summary>
    public DomainJoinState JoinState { get; init; }

    /// <summary>True when a reboot appears to be required.</summary>
    public bool PendingReboot { get; init; }

    /// <summary>
    /// The account the scanner process is running as (Environment.UserName). Implementation-specific: on
    /// Windows this is the bare account name, which is expected platform behavior rather than a bug.
    /// Contrast <see cref="LastLoggedOnUser"/>, which is the human operator identity surfaced in the report.
    /// </summary>
    public string? CurrentUser { get; init; }

    /// <summary>
    /// The last account that signed in (Win32_ComputerSystem.UserName); the primary source of "who is signed in now" on managed machines.
    /// </summary>
    [Obsolete("Prefer LoggedInUser/LoggedInUserSource.")]
    public string? LastLoggedOnUser { get; init; }

    /// <summary>
    /// The observed, active human operator identity, source-labeled (resolution-order source #3, after
    /// RMM-provided identity and before the collecting-process account). On managed Windows this is the
    /// CIM last-at-console user, near-equal to the legacy <see cref="LastLoggedOnUser"/>; null when no
    /// human identity could be determined, so the report renders an explicit "not determined" state.
    /// Replaces the deprecated <see cref="LastLoggedOnUser"/> field.
    /// </summary>
    public string? LoggedInUser { get; init; }

    /// <summary>
    /// Where <see cref="LoggedInUser"/> was read from (for example <see langword="\"cim:ComputerSystem.UserName\""/>
    /// or a "SYSTEM-type" account); null when <see cref="LoggedInUser"/> is null.
    /// </summary>
    public string? LoggedInUserSource { get; init; }

    /// <summary>
    /// The account the scanner process is running as, surfaced as a bounded last-resort candidate
    /// (resolution-order source #4, after the observed logged-in user and RMM-provided identity) rather
    /// than the old top-precedence user field.
    /// </summary>
    public string? ScannerProcessUser { get; init; }

    /// <summary>
    /// Where <see cref="ScannerProcessUser"/> was read from (for example <see langword="\"cim:ComputerSystem.UserName\""/>
    /// or <see langword="\"process:Environment.UserName\""/>); null when <see cref="ScannerProcessUser"/> is null.
    /// </summary>
    public string? ScannerProcessUserSource { get; init; }

    /// <summary>
    /// Memory modules from Win32_PhysicalMemory; empty when CIM was unavailable. New topology model:
    /// documented NinjaOne community fields do not include a module-level RAM collection.
    /// </summary>
    public IReadOnlyList<MemoryModuleInfo> MemoryModules { get; init; } = Array.Empty<MemoryModuleInfo>();

    /// <summary>
    /// Physical disks from Win32_DiskDrive, aggregated into NinjaOne Drives, Drives - Total,
    /// and Drives - Public Summary. Empty when CIM was unavailable.
    /// </summary>
    public IReadOnlyList<PhysicalDiskInfo> PhysicalDisks { get; init; } = Array.Empty<PhysicalDiskInfo>();

    /// <summary>
    /// Logical volumes from Win32_LogicalDisk with size and free space. Empty when CIM was
    /// unavailable or no local fixed/external drive was present.
    /// </summary>
    public IReadOnlyList<LogicalVolumeInfo> LogicalVolumes { get; init; } = Array.Empty<LogicalVolumeInfo>();

    /// <summary>
    /// Network adapters enabled for IP from Win32_NetworkAdapterConfiguration; empty when CIM was
    /// unavailable or no enabled adapter reported configuration details.
    /// </summary>
    public IReadOnlyList<NetworkAdapterInfo> NetworkAdapters { get; init; } = Array.Empty<NetworkAdapterInfo>();
}
