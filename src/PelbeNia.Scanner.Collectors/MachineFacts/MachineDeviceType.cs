namespace PelbeNia.Scanner.Collectors.MachineFacts;

/// <summary>Windows device type derived from Win32_OperatingSystem.ProductType.</summary>
public enum MachineDeviceType
{
    /// <summary>Win32_OperatingSystem.ProductType was missing or unknown.</summary>
    Unknown = 0,

    /// <summary>Client workstation (ProductType 1).</summary>
    Workstation = 1,

    /// <summary>Domain controller (ProductType 2).</summary>
    DomainController = 2,

    /// <summary>Server operating system (ProductType 3).</summary>
    Server = 3,
}
