namespace PelbeNia.Scanner.Collectors.MachineFacts;

/// <summary>Factual data for one physical disk from Win32_DiskDrive.</summary>
public sealed class PhysicalDiskInfo
{
    /// <summary>Disk model from Win32_DiskDrive.Model.</summary>
    public string? Model { get; init; }

    /// <summary>Disk interface from Win32_DiskDrive.InterfaceType.</summary>
    public string? InterfaceType { get; init; }

    /// <summary>Disk size in bytes from Win32_DiskDrive.Size.</summary>
    public ulong? SizeBytes { get; init; }

    /// <summary>Disk media type from Win32_DiskDrive.MediaType.</summary>
    public string? MediaType { get; init; }
}
