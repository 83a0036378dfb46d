/*
 * Drives WifiSampler and WifiWalkthroughSession against in-memory fakes for the WLAN client and
 * the gateway pinger, so each test decides what the radio reports and which queries fail. FakeWlan
 * exposes two interfaces and answers the current-connection query from a queue that tests fill one
 * sample at a time. It always returns the same three access points and one visible network. Tests
 * turn single queries into failures through the Failing set, then check the snapshot's values and
 * the notes it leaves. FakePinger finds a gateway only for the connected interface and counts
 * packet-loss runs, so a test can show the measurement was skipped.
 */
using PelbeNia.Scanner.Collectors.Wifi;
using PelbeNia.Scanner.Collectors.Wifi.Interop;
using PelbeNia.Scanner.Collectors.Wifi.Network;
using PelbeNia.Scanner.Tests.Support;

namespace PelbeNia.Scanner.Tests.Collectors;

public sealed class WifiTests
{
    /// <summary>
    /// Only Connected ever returns a link or a gateway, so any snapshot value tied to it shows
    /// which interface the sampler chose.
    /// </summary>
    private static readonly Guid Idle = Guid.Parse("11111111-1111-1111-1111-111111111111");
    private static readonly Guid Connected = Guid.Parse("22222222-2222-2222-2222-222222222222");

    /// <summary>
    /// The link is always to the "Office" SSID; only the BSSID and quality vary between tests, and
    /// the remaining codes stay constant.
    /// </summary>
    private static WlanConnectionInfo Link(string bssid, uint quality = 60) =>
        new() { Ssid = "Office", Bssid = bssid, SignalQualityPercent = quality, PhyTypeCode = 7, AuthAlgorithmCode = 7, CipherAlgorithmCode = 4 };

    private sealed class FakeWlan : IWlanClient
    {
        /// <summary>
        /// Each connection query on the Connected interface consumes one entry. A queued null reads
        /// as a successful query with no link, and an empty queue also yields no link.
        /// </summary>
        public Queue<WlanConnectionInfo?> Connections { get; } = new();
        /// <summary>
        /// Holds the names "connection" and "networks"; a listed query returns a failure with an
        /// error code instead of data.
        /// </summary>
        public HashSet<string> Failing { get; } = new();

        public WlanQueryResult<IReadOnlyList<WlanInterfaceInfo>> EnumerateInterfaces() => WlanQueryResult<IReadOnlyList<WlanInterfaceInfo>>.Success(new[]
        {
            new WlanInterfaceInfo { InterfaceGuid = Idle, Description = "USB dongle", StateCode = 4 },
            new WlanInterfaceInfo { InterfaceGuid = Connected, Description = "Intel Wi-Fi 6E", StateCode = 1 },
        });

        /// <summary>
        /// The failure check comes before the dequeue, so a failing query leaves queued links
        /// untouched.
        /// </summary>
        public WlanQueryResult<WlanConnectionInfo> GetCurrentConnection(Guid interfaceGuid) =>
            Failing.Contains("connection") ? WlanQueryResult<WlanConnectionInfo>.Failure("ERROR_ACCESS_DENIED")
            : WlanQueryResult<WlanConnectionInfo>.Success(interfaceGuid == Connected && Connections.Count > 0 ? Connections.Dequeue() : null);

        /// <summary>
        /// Two entries share 2437000 kHz and one sits at 5180000 kHz, which gives the per-channel
        /// counts the first test asserts.
        /// </summary>
        public WlanQueryResult<IReadOnlyList<WlanBssEntryInfo>> GetBssEntries(Guid interfaceGuid) => WlanQueryResult<IReadOnlyList<WlanBssEntryInfo>>.Success(new[]
        {
            new WlanBssEntryInfo { Ssid = "Office", Bssid = "AA:BB:CC:00:00:01", RssiDbm = -48, LinkQualityPercent = 90, ChannelCenterFrequencyKHz = 2437000, PhyTypeCode = 7 },
            new WlanBssEntryInfo { Ssid = "Guest", Bssid = "AA:BB:CC:00:00:02", RssiDbm = -70, LinkQualityPercent = 50, ChannelCenterFrequencyKHz = 2437000 },
            new WlanBssEntryInfo { Ssid = "Office", Bssid = "AA:BB:CC:00:00:03", RssiDbm = -60, LinkQualityPercent = 70, ChannelCenterFrequencyKHz = 5180000 },
        });

        public WlanQueryResult<IReadOnlyList<WlanAvailableNetworkInfo>> GetAvailableNetworks(Guid interfaceGuid) =>
            Failing.Contains("networks") ? WlanQueryResult<IReadOnlyList<WlanAvailableNetworkInfo>>.Failure("ERROR_NDIS_DOT11_POWER_STATE_INVALID")
            : WlanQueryResult<IReadOnlyList<WlanAvailableNetworkInfo>>.Success(new[] { new WlanAvailableNetworkInfo { Ssid = "Office", NumberOfBssids = 2, Connectable = true, SignalQualityPercent = 90, SecurityEnabled = true } });

        /// <summary>
        /// Fixed so the walkthrough test can see this count carried through to its result.
        /// </summary>
        public int NativeNotificationCount => 3;

        public void Dispose() { }
    }

    private sealed class FakePinger : IGatewayPinger
    {
        public int PacketLossCalls { get; private set; }

        /// <summary>
        /// A non-null gateway proves the sampler passed the connected interface's id.
        /// </summary>
        public string? DiscoverDefaultGateway(Guid? preferredInterfaceId) => preferredInterfaceId == Connected ? "192.0.2.1" : null;

        public Task<GatewayLatencySample> MeasureLatencyAsync(string? gatewayIpAddress, CancellationToken cancellationToken) =>
            Task.FromResult(new GatewayLatencySample { Timestamp = DateTimeOffset.UtcNow, GatewayIpAddress = gatewayIpAddress, Success = true, RoundtripTimeMs = 3 });

        public Task<PacketLossSample> MeasurePacketLossAsync(string? gatewayIpAddress, int pingCount, CancellationToken cancellationToken)
        {
            PacketLossCalls++;
            return Task.FromResult(new PacketLossSample { Timestamp = DateTimeOffset.UtcNow, GatewayIpAddress = gatewayIpAddress, PingsSent = pingCount, PingsReceived = pingCount, PacketLossPercent = 0 });
        }
    }

    [Fact]
    public async Task A_snapshot_reads_the_connected_interface_and_its_matching_access_point()
    {
        var wlan = new FakeWlan();
        wlan.Connections.Enqueue(Link("aa:bb:cc:00:00:01"));
        var pinger = new FakePinger();

        // With false as the first argument, the sampler is expected to skip the packet-loss
        // measurement; 5 is the ping count.
        var snapshot = await new WifiSampler(wlan, pinger).CaptureAsync(false, 5, null, CancellationToken.None);

        Assert.True(snapshot.HasWirelessInterface);
        Assert.Equal(2, snapshot.Interfaces.Count);
        var signal = snapshot.CurrentConnection!;
        Assert.Equal(Connected.ToString(), signal.InterfaceId);
        // The link's lowercase BSSID still matches the uppercase entry, and that entry's -48 RSSI
        // is used directly instead of being estimated from quality.
        Assert.Equal(-48, signal.EstimatedSignalStrengthDbm);
        Assert.True(signal.DbmFromDirectRssiReading);
        // 2437000 kHz is 2437 MHz, channel 6 of the 2.4 GHz band; the 5180000 kHz entry becomes
        // channel 36 of the 5 GHz band.
        Assert.Equal(("2.4 GHz", 6, 2437.0), (signal.Band, signal.Channel, signal.FrequencyMHz));
        Assert.Equal(
            new[] { ("2.4 GHz", 6, 2), ("5 GHz", 36, 1) },
            snapshot.ChannelUsage.Select(c => (c.Band!, c.Channel, c.VisibleNetworkCount)));
        Assert.Equal("192.0.2.1", snapshot.GatewayLatency!.GatewayIpAddress);
        Assert.Null(snapshot.PacketLoss);
        Assert.Equal(0, pinger.PacketLossCalls);
        Assert.Empty(snapshot.Notes);
    }

    [Fact]
    public async Task Without_a_matching_access_point_dbm_is_estimated_and_failed_queries_leave_notes()
    {
        var wlan = new FakeWlan();
        // The BSSID ending 99 matches no BSS entry, so the sampler must fall back to the link's
        // quality.
        wlan.Connections.Enqueue(Link("AA:BB:CC:00:00:99", quality: 60));
        wlan.Failing.Add("networks");
        var pinger = new FakePinger();

        var snapshot = await new WifiSampler(wlan, pinger).CaptureAsync(true, 5, null, CancellationToken.None);

        // With no access point to read, quality 60 is expected to give -70 dBm, flagged as an
        // estimate, and no channel.
        Assert.Equal(-70, snapshot.CurrentConnection!.EstimatedSignalStrengthDbm);
        Assert.False(snapshot.CurrentConnection.DbmFromDirectRssiReading);
        Assert.Null(snapshot.CurrentConnection.Channel);
        Assert.Empty(snapshot.VisibleNetworks);
        // The BSS list still arrives although the network list failed, so one failed query does
        // not empty the others.
        Assert.Equal(3, snapshot.VisibleBssids.Count);
        Assert.Contains("Visible network list unavailable: ERROR_NDIS_DOT11_POWER_STATE_INVALID.", snapshot.Notes);
        Assert.Equal(5, snapshot.PacketLoss!.PingsSent);

        // The same fake is reused; its link queue is already empty, but the failing query is
        // answered before the queue is touched.
        wlan.Failing.Add("connection");
        var noConnection = await new WifiSampler(wlan, pinger).CaptureAsync(false, 5, null, CancellationToken.None);
        Assert.Null(noConnection.CurrentConnection);
        Assert.Contains(noConnection.Notes, n => n.StartsWith("Current-connection query unavailable"));
    }

    [Fact]
    public async Task A_walkthrough_tags_samples_and_detects_roam_disconnect_and_reconnect()
    {
        var wlan = new FakeWlan();
        // The sequence gives one roam (01 to 03), one drop (null) and one reconnect to 03.
        foreach (var link in new[] { Link("AA:BB:CC:00:00:01"), Link("AA:BB:CC:00:00:03"), null, Link("AA:BB:CC:00:00:03") })
        {
            wlan.Connections.Enqueue(link);
        }
        using var session = new WifiWalkthroughSession(new WifiSampler(wlan, new FakePinger()));

        var first = await session.StartSampleAsync();
        // Added after one sample, so it is expected to tag the next sample and that sample's
        // signal, and to record sample index 1.
        session.AddLocationMarker("Warehouse");
        var second = await session.StartSampleAsync();
        await session.StartSampleAsync();
        await session.StartSampleAsync();
        var result = session.StopAndGetResults();

        Assert.Null(first.LocationMarker);
        Assert.Equal("Warehouse", second.LocationMarker);
        Assert.Equal("Warehouse", second.Signal!.LocationMarker);
        Assert.Equal(1, Assert.Single(result.LocationMarkers).SampleIndexWhenAdded);
        var roam = Assert.Single(result.RoamingTransitions);
        Assert.Equal(("AA:BB:CC:00:00:01", "AA:BB:CC:00:00:03"), (roam.FromBssid, roam.ToBssid));
        Assert.Single(result.DisconnectEvents);
        Assert.Single(result.ReconnectEvents);
        Assert.Equal(3, result.NativeNotificationCount);
        // After StopAndGetResults the session refuses further samples.
        await Assert.ThrowsAsync<InvalidOperationException>(() => session.StartSampleAsync());
    }
}
