using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace PelbeNia.Scanner.Collectors.Network;

/// <summary>What an adapter is, which decides whether its subnet may be swept.</summary>
public enum AdapterKind
{
    Physical,
    Loopback,
    Tunnel,
    Vpn,
    Virtual,
    Container
}

/// <summary>One IPv4 unicast address of an operational local adapter.</summary>
public sealed record LocalAdapter(string AdapterId, string Description, AdapterKind Kind, IPAddress Address, int PrefixLength)
{
    private static readonly string[] VpnMarkers = ["VPN", "TAP-", "TAP ", "tun", "WireGuard", "AnyConnect", "FortiClient", "GlobalProtect"];
    private static readonly string[] ContainerMarkers = ["vEthernet", "Hyper-V", "Docker", "WSL", "veth", "br-", "virbr", "cni"];
    private static readonly string[] VirtualMarkers = ["Virtual", "VMware", "VirtualBox", "vmnet", "Parallels"];

    /// <summary>The operational adapters' IPv4 unicast addresses, as the machine reports them.</summary>
    public static IReadOnlyList<LocalAdapter> Enumerate() =>
        NetworkInterface.GetAllNetworkInterfaces()
            .Where(nic => nic.OperationalStatus == OperationalStatus.Up)
            .SelectMany(nic => nic.GetIPProperties().UnicastAddresses
                .Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork)
                .Select(a => new LocalAdapter(nic.Id, nic.Description, Classify(nic.NetworkInterfaceType, nic.Name, nic.Description), a.Address, a.PrefixLength)))
            .ToArray();

    /// <summary>Classifies by interface type first, then by the name and description the driver gives.</summary>
    public static AdapterKind Classify(NetworkInterfaceType type, string name, string description)
    {
        if (type == NetworkInterfaceType.Loopback) return AdapterKind.Loopback;
        if (type == NetworkInterfaceType.Tunnel) return AdapterKind.Tunnel;
        var text = $"{name} {description}";
        bool Has(string[] markers) => markers.Any(m => text.Contains(m, StringComparison.OrdinalIgnoreCase));
        if (type == NetworkInterfaceType.Ppp || Has(VpnMarkers)) return AdapterKind.Vpn;
        if (Has(ContainerMarkers)) return AdapterKind.Container;
        return Has(VirtualMarkers) ? AdapterKind.Virtual : AdapterKind.Physical;
    }
}
