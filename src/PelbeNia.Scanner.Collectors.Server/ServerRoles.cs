namespace PelbeNia.Scanner.Collectors.Server;

/// <summary>
/// Installed Windows Server roles/features information: the feature-level enumeration from
/// <c>Win32_ServerFeature</c>, when available, plus best-effort service-based role indicators.
/// </summary>
public sealed class ServerRoles
{
    /// <summary>Installed server features/roles enumerated from <c>Win32_ServerFeature</c>, when available.</summary>
    public required IReadOnlyList<ServerFeatureInfo> InstalledFeatures { get; init; }

    /// <summary><c>true</c> when <c>Win32_ServerFeature</c> enumeration was possible on this build.</summary>
    public required bool ServerFeatureEnumerationAvailable { get; init; }

    /// <summary>Reason <c>Win32_ServerFeature</c> enumeration was unavailable, when it was.</summary>
    public string? ServerFeatureEnumerationUnavailableReason { get; init; }

    /// <summary>Best-effort Domain Controller detection.</summary>
    public required ServiceBasedRoleStatus DomainController { get; init; }

    /// <summary>Best-effort DNS Server detection.</summary>
    public required ServiceBasedRoleStatus DnsServer { get; init; }

    /// <summary>Best-effort DHCP Server detection.</summary>
    public required ServiceBasedRoleStatus DhcpServer { get; init; }

    /// <summary>Best-effort File Server detection.</summary>
    public required ServiceBasedRoleStatus FileServer { get; init; }

    /// <summary>Best-effort Print Server detection.</summary>
    public required ServiceBasedRoleStatus PrintServer { get; init; }

    /// <summary>Best-effort Hyper-V role detection.</summary>
    public required ServiceBasedRoleStatus HyperV { get; init; }

    /// <summary>Best-effort IIS detection.</summary>
    public required ServiceBasedRoleStatus Iis { get; init; }

    /// <summary>Best-effort Remote Desktop Services detection.</summary>
    public required ServiceBasedRoleStatus RemoteDesktopServices { get; init; }

    /// <summary>Best-effort SQL Server detection.</summary>
    public required ServiceBasedRoleStatus SqlServer { get; init; }
}
