namespace PelbeNia.Scanner.Collectors.MachineFacts;

/// <summary>Factual IP configuration for one enabled network adapter.</summary>
public sealed class NetworkAdapterInfo
{
    /// <summary>Adapter description from Win32_NetworkAdapterConfiguration.Description.</summary>
    public string? Description { get; init; }

    /// <summary>Adapter MAC address from Win32_NetworkAdapterConfiguration.MACAddress.</summary>
    public string? MacAddress { get; init; }

    /// <summary>DHCP state from Win32_NetworkAdapterConfiguration.DHCPEnabled.</summary>
    public bool? DhcpEnabled { get; init; }

    /// <summary>IPv4 addresses from Win32_NetworkAdapterConfiguration.IPAddress.</summary>
    public IReadOnlyList<string> IPv4Addresses { get; init; } = Array.Empty<string>();

    /// <summary>IPv6 addresses from Win32_NetworkAdapterConfiguration.IPAddress.</summary>
    public IReadOnlyList<string> IPv6Addresses { get; init; } = Array.Empty<string>();

    /// <summary>Default gateways from Win32_NetworkAdapterConfiguration.DefaultIPGateway.</summary>
    public IReadOnlyList<string> DefaultGateways { get; init; } = Array.Empty<string>();

    /// <summary>DNS servers from Win32_NetworkAdapterConfiguration.DNSServerSearchOrder.</summary>
    public IReadOnlyList<string> DnsServers { get; init; } = Array.Empty<string>();
}
