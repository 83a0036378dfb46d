namespace PelbeNia.Scanner.Collectors.MachineFacts;

/// <summary>Factual data for one logical volume from Win32_LogicalDisk.</summary>
public sealed class LogicalVolumeInfo
{
    /// <summary>Drive letter/device ID from Win32_LogicalDisk.DeviceID, such as <c>C:</c>.</summary>
    public string? DeviceId { get; init; }

    /// <summary>Volume size in bytes from Win32_LogicalDisk.Size.</summary>
    public ulong? SizeBytes { get; init; }

    /// <summary>Volume free space in bytes from Win32_LogicalDisk.FreeSpace.</summary>
    public ulong? FreeSpaceBytes { get; init; }

    /// <summary>Windows drive type code from Win32_LogicalDisk.DriveType.</summary>
    public uint? DriveType { get; init; }

    /// <summary>Volume file system from Win32_LogicalDisk.FileSystem.</summary>
    public string? FileSystem { get; init; }
}
