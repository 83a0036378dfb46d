/*
 * Tests NetworkCollector with fixed LocalAdapter lists and a FakeArp cache in place of the
 * machine's real adapters. Loopback addresses all answer ICMP locally, which keeps device counts
 * predictable. The 10.x adapters in the size test are only judged by size, never swept. Quiet()
 * turns off reverse DNS and opts into no adapters or large subnets. SweepAsync runs the collector
 * and unwraps the NetworkInventory.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using PelbeNia.Scanner.Collectors.Network;
using PelbeNia.Scanner.Collectors.Network.ArpCache;
using PelbeNia.Scanner.Contracts.Collectors;
using PelbeNia.Scanner.Tests.Support;

namespace PelbeNia.Scanner.Tests.Collectors;

/// <summary>Every subnet these tests sweep lies in 127.0.0.0/8; nothing else is ever probed.</summary>
public sealed class NetworkCollectorTests
{
    /// <summary>
    /// Returns the same dictionary on each Read, giving the ARP entries present before the sweep.
    /// </summary>
    private sealed class FakeArp(Dictionary<IPAddress, string> entries) : IArpCacheReader
    {
        public IReadOnlyDictionary<IPAddress, string> Read() => entries;
    }

    private static readonly FakeArp NoArp = new(new());

    /// <summary>
    /// A short InterBatchDelay keeps the waits small, and the empty sets mean no adapter is opted
    /// in by id and no large subnet is confirmed.
    /// </summary>
    private static NetworkCollectorOptions Quiet() => new()
    {
        EnableReverseDns = false,
        InterBatchDelay = TimeSpan.FromMilliseconds(5),
        ExplicitlyIncludedAdapterIds = new HashSet<string>(),
        ConfirmedLargeSubnets = new HashSet<string>(),
    };

    private static LocalAdapter Adapter(string id, AdapterKind kind, string address, int prefix) =>
        new(id, $"{kind} adapter {id}", kind, IPAddress.Parse(address), prefix);

    private static async Task<NetworkInventory> SweepAsync(NetworkCollectorOptions options, IArpCacheReader arp, params LocalAdapter[] adapters)
    {
        var result = await new NetworkCollector(options, arp, adapters).RunAsync(TestContexts.Device());
        return Assert.IsType<NetworkInventory>(result.Data);
    }

    [Fact]
    public async Task A_loopback_subnet_is_swept_by_icmp_tcp_and_the_arp_cache()
    {
        // A listener on port 9100 of one loopback address gives the TCP probe an open port to find
        // there.
        var listener = new TcpListener(IPAddress.Parse("127.77.0.3"), 9100);
        listener.Start();
        var arp = new FakeArp(new() { [IPAddress.Parse("127.77.0.4")] = "B8:27:EB:11:22:33" });
        var progress = new List<int>();
        var context = TestContexts.Device();
        try
        {
            var result = await new NetworkCollector(Quiet(), arp, [Adapter("lo-test", AdapterKind.Physical, "127.77.0.1", 29)])
                .RunAsync(new ScanContext
                {
                    ScanSessionId = context.ScanSessionId, AssessmentId = context.AssessmentId, AssessmentLocationId = "loc",
                    ScanScope = context.ScanScope, CollectionSource = context.CollectionSource, RunningElevated = false,
                    WorkingDirectory = context.WorkingDirectory, ReportProgress = (_, percent) => progress.Add(percent),
                });

            var inventory = Assert.IsType<NetworkInventory>(result.Data);
            var subnet = Assert.Single(inventory.Subnets);
            Assert.Equal("127.77.0.0/29", subnet.Cidr);
            // A /29 spans 8 addresses; minus network and broadcast that is 6 hosts, and excluding
            // the adapter's own .1 leaves the five devices .2 to .6 asserted next.
            Assert.Equal(6, subnet.EstimatedHostCount);
            Assert.Equal(SubnetScanDecision.Scanned, subnet.Decision);
            Assert.Equal(new[] { "127.77.0.2", "127.77.0.3", "127.77.0.4", "127.77.0.5", "127.77.0.6" }, subnet.Devices.Select(d => d.IpAddress));
            Assert.All(subnet.Devices, d => Assert.Contains("Icmp", d.ResponseMethods));
            var printer = subnet.Devices.Single(d => d.IpAddress == "127.77.0.3");
            // The open 9100 port adds a TcpConnect response method and leads to a printer guess.
            Assert.Contains(9100, printer.OpenPorts);
            Assert.Contains("TcpConnect:9100", printer.ResponseMethods);
            Assert.StartsWith("Printer", printer.DeviceTypeGuess);
            var pi = subnet.Devices.Single(d => d.IpAddress == "127.77.0.4");
            // The pre-seeded ARP entry supplies the MAC, a manufacturer guess and an Arp response
            // method, and raises confidence above a device seen by ICMP alone.
            Assert.Equal("B8:27:EB:11:22:33", pi.MacAddress);
            Assert.Equal("Raspberry Pi Foundation", pi.ManufacturerGuess);
            Assert.True(pi.PresentInArpCacheBeforeScan);
            Assert.Contains("Arp", pi.ResponseMethods);
            Assert.True(pi.ConfidenceScore > subnet.Devices.Single(d => d.IpAddress == "127.77.0.2").ConfidenceScore);
            Assert.Equal(5, inventory.TotalDevicesDiscovered);
            // Progress is reported once at the start and once at the end, 0 then 100.
            Assert.Equal(new[] { 0, 100 }, progress);
        }
        finally
        {
            listener.Stop();
        }
    }

    [Theory]
    [InlineData(NetworkInterfaceType.Loopback, "lo", "Loopback", AdapterKind.Loopback)]
    [InlineData(NetworkInterfaceType.Tunnel, "Teredo", "Teredo Tunneling Pseudo-Interface", AdapterKind.Tunnel)]
    [InlineData(NetworkInterfaceType.Ethernet, "OpenVPN", "TAP-Windows Adapter V9", AdapterKind.Vpn)]
    [InlineData(NetworkInterfaceType.Ethernet, "vEthernet (WSL)", "Hyper-V Virtual Ethernet Adapter", AdapterKind.Container)]
    [InlineData(NetworkInterfaceType.Ethernet, "VMnet8", "VMware Virtual Ethernet Adapter for VMnet8", AdapterKind.Virtual)]
    [InlineData(NetworkInterfaceType.Wireless80211, "Wi-Fi", "Intel(R) Wi-Fi 6E AX211 160MHz", AdapterKind.Physical)]
    public void Adapters_are_classified_by_type_then_name(NetworkInterfaceType type, string name, string description, AdapterKind expected) =>
        Assert.Equal(expected, LocalAdapter.Classify(type, name, description));

    [Fact]
    public async Task Vpn_virtual_and_container_adapters_need_both_the_flag_and_the_explicit_id()
    {
        var adapters = new[]
        {
            Adapter("lo", AdapterKind.Loopback, "127.0.0.1", 8),
            Adapter("vpn0", AdapterKind.Vpn, "127.78.0.1", 30),
            Adapter("vm1", AdapterKind.Virtual, "127.78.1.1", 30),
            Adapter("br0", AdapterKind.Container, "127.78.2.1", 30),
        };

        // With no flags and no ids nothing is swept. Each of the four adapters gets a warning, and
        // the first, for the loopback adapter, says it is never scanned.
        var notOptedIn = await SweepAsync(Quiet(), NoArp, adapters);
        Assert.Empty(notOptedIn.Subnets);
        Assert.Equal(4, notOptedIn.AdapterExclusionWarnings.Count);
        Assert.Contains("never scanned", notOptedIn.AdapterExclusionWarnings[0]);

        // All three flags are set but only vm1 is listed by id, so vm1's /30 is the one subnet
        // swept and vpn0 is warned about as not explicitly included.
        var flagsOnly = await SweepAsync(new NetworkCollectorOptions { EnableReverseDns = false, IncludeVpnAdapters = true, IncludeVirtualAdapters = true, IncludeContainerAdapters = true, ExplicitlyIncludedAdapterIds = new HashSet<string> { "vm1" }, ConfirmedLargeSubnets = new HashSet<string>() }, NoArp, adapters);
        Assert.Equal("127.78.1.0/30", Assert.Single(flagsOnly.Subnets).Cidr);
        Assert.Contains(flagsOnly.AdapterExclusionWarnings, w => w.Contains("vpn0") && w.Contains("not explicitly included"));

        // Ids without the matching Include flags still sweep nothing, so both conditions are
        // needed.
        var idOnly = await SweepAsync(new NetworkCollectorOptions { EnableReverseDns = false, ExplicitlyIncludedAdapterIds = new HashSet<string> { "vpn0", "vm1", "br0" }, ConfirmedLargeSubnets = new HashSet<string>() }, NoArp, adapters);
        Assert.Empty(idOnly.Subnets);
    }

    [Fact]
    public async Task Subnets_larger_than_a_slash_24_wait_for_confirmation_and_beyond_a_slash_16_are_refused()
    {
        var inventory = await SweepAsync(Quiet(), NoArp,
            Adapter("a", AdapterKind.Physical, "10.20.0.5", 20),
            Adapter("b", AdapterKind.Physical, "10.0.0.5", 12));

        var (twenty, twelve) = (inventory.Subnets[0], inventory.Subnets[1]);
        // A /20 holds 4096 addresses, or 4094 hosts, which is above the /24 limit but within /16,
        // so it waits for confirmation. The /12 is beyond /16 and is excluded outright.
        Assert.Equal((SubnetScanDecision.RequiresConfirmation, "10.20.0.0/20", 4094), (twenty.Decision, twenty.Cidr, twenty.EstimatedHostCount));
        Assert.Equal(SubnetScanDecision.ExcludedTooLarge, twelve.Decision);
        Assert.All(inventory.Subnets, s => { Assert.Empty(s.Devices); Assert.NotNull(s.SkipReason); Assert.True(s.IsLargeSubnet); });
        Assert.True(inventory.AnySubnetRequiresConfirmation);
        Assert.True(inventory.AnySubnetExcludedAsTooLarge);

        // Confirming the /23 by its CIDR lets it be swept; with TCP probing and the delay turned
        // off, devices are found by ICMP.
        var confirmed = await SweepAsync(
            new NetworkCollectorOptions { EnableReverseDns = false, EnableTcpPortProbe = false, InterBatchDelay = TimeSpan.Zero, ExplicitlyIncludedAdapterIds = new HashSet<string>(), ConfirmedLargeSubnets = new HashSet<string> { "127.79.0.0/23" } },
            NoArp, Adapter("c", AdapterKind.Physical, "127.79.0.1", 23));
        var swept = Assert.Single(confirmed.Subnets);
        Assert.Equal(SubnetScanDecision.Scanned, swept.Decision);
        Assert.Null(swept.SkipReason);
        // A /23 has 512 addresses, which is 510 hosts; minus the adapter's own .1 that leaves 509
        // devices.
        Assert.Equal(509, swept.Devices.Count);
    }
}
