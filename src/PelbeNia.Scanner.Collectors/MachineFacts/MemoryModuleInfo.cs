namespace PelbeNia.Scanner.Collectors.MachineFacts;

/// <summary>Factual data for one physical memory module from Win32_PhysicalMemory.</summary>
public sealed class MemoryModuleInfo
{
    /// <summary>Module capacity in bytes from Win32_PhysicalMemory.Capacity.</summary>
    public ulong? CapacityBytes { get; init; }

    /// <summary>Module speed in MHz from Win32_PhysicalMemory.Speed.</summary>
    public uint? SpeedMHz { get; init; }

    /// <summary>Module manufacturer from Win32_PhysicalMemory.Manufacturer.</summary>
    public string? Manufacturer { get; init; }

    /// <summary>Physical slot/device locator from Win32_PhysicalMemory.DeviceLocator.</summary>
    public string? DeviceLocator { get; init; }
}
