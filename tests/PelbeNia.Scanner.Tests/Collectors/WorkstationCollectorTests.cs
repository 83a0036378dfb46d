/*
 * Checks that the workstation and machine-facts collectors turn WMI rows, registry values and
 * uninstall entries into typed inventory. FakeCim, FakeRegistry and FakeUninstallKeySource stand
 * in for the system. Laptop builds a complete domain-joined machine and Software a four-entry
 * uninstall list. Tests take those and then replace or fail single WMI classes, or add registry
 * keys, to reach one branch. The same collector also supplies device identity inputs, which go to
 * DeviceFingerprintGenerator so the tests can check which tier it picks. The last test uses the
 * real RegistryReader instead of a fake.
 */
using Microsoft.Win32;
using PelbeNia.Scanner.Collectors.MachineFacts;
using PelbeNia.Scanner.Collectors.Registry;
using PelbeNia.Scanner.Collectors.Software;
using PelbeNia.Scanner.Collectors.Workstation;
using PelbeNia.Scanner.Contracts.Collectors;
using PelbeNia.Scanner.DeviceIdentity;
using PelbeNia.Scanner.Tests.Support;

namespace PelbeNia.Scanner.Tests.Collectors;

public sealed class WorkstationCollectorTests
{
    /// <summary>
    /// Any subkey under this key counts as Entra join evidence in the join-state theory.
    /// </summary>
    private const string JoinInfo = @"SYSTEM\CurrentControlSet\Control\CloudDomainJoin\JoinInfo";

    /// <summary>A small domain-joined laptop, as WMI surfaces it.</summary>
    internal static FakeCim Laptop()
    {
        var cim = new FakeCim();
        // Rows are keyed by WMI class name, and values carry the CLR types WMI would return, such
        // as ulong sizes, uint counts and ushort flags.
        cim.Rows["Win32_ComputerSystem"] = [new() { ["Name"] = "LAPTOP-7", ["Manufacturer"] = "Dell Inc.", ["Model"] = "Latitude 7440", ["TotalPhysicalMemory"] = 17179869184UL, ["PartOfDomain"] = true, ["Domain"] = "corp.example", ["UserName"] = @"CORP\alice" }];
        cim.Rows["Win32_BIOS"] = [new() { ["Manufacturer"] = "Dell Inc.", ["SerialNumber"] = "PF3ABC9", ["SMBIOSBIOSVersion"] = "1.14.0", ["ReleaseDate"] = "20240131000000.000000+000" }];
        cim.Rows["Win32_ComputerSystemProduct"] = [new() { ["UUID"] = "4C4C4544-0046-3310-8033-B7C04F503339" }];
        cim.Rows["Win32_Processor"] = [new() { ["Name"] = "Intel(R) Core(TM) i7 ", ["NumberOfCores"] = 10u, ["NumberOfLogicalProcessors"] = 12u }];
        // LastBootUpTime is in CIM datetime form, and the +060 suffix is a minute offset from UTC,
        // so 08:00 local is expected to become 07:00 UTC. ProductType 1 is expected to map to
        // Workstation.
        cim.Rows["Win32_OperatingSystem"] = [new() { ["Caption"] = "Microsoft Windows 11 Pro", ["Version"] = "10.0.22631", ["BuildNumber"] = "22631", ["ProductType"] = 1u, ["LastBootUpTime"] = "20261213080000.000000+060" }];
        cim.Rows["SoftwareLicensingProduct"] = [new() { ["LicenseStatus"] = 1u }];
        cim.Rows["Win32_LogicalDisk"] = [new() { ["DeviceID"] = "C:", ["Size"] = 512000000000UL, ["FreeSpace"] = 128000000000UL, ["DriveType"] = 3u }];
        // The adapter lists an IPv4 and an IPv6 address, and only the IPv4 one is expected in
        // IPv4Addresses. This MAC becomes the primary identity input.
        cim.Rows["Win32_NetworkAdapterConfiguration"] = [new() { ["Description"] = "Wi-Fi", ["MACAddress"] = "00:11:22:33:44:55", ["IPAddress"] = new[] { "192.0.2.10", "fe80::1" } }];
        // SpecVersion holds comma-separated values; the test expects only the first, "2.0".
        cim.Rows["Win32_Tpm"] = [new() { ["IsEnabled_InitialValue"] = true, ["SpecVersion"] = "2.0, 0, 1.59" }];
        cim.Rows["Win32_EncryptableVolume"] = [new() { ["DriveLetter"] = "C:", ["ProtectionStatus"] = 1u }];
        cim.Rows["MSFT_NetFirewallProfile"] = [new() { ["Name"] = "Domain", ["Enabled"] = (ushort)1 }, new() { ["Name"] = "Public", ["Enabled"] = (ushort)0 }];
        // Spooler is set to start automatically but is stopped, so it alone should appear among
        // auto-start services that are not running.
        cim.Rows["Win32_Service"] = [new() { ["Name"] = "Spooler", ["StartMode"] = "Auto", ["State"] = "Stopped" }, new() { ["Name"] = "Dhcp", ["StartMode"] = "Auto", ["State"] = "Running" }];
        cim.Rows["Win32_Battery"] = [new() { ["EstimatedChargeRemaining"] = (ushort)80, ["BatteryStatus"] = (ushort)2 }];
        return cim;
    }

    /// <summary>
    /// Each row is expected to land in one category: remote access, backup, browser or security.
    /// The last row has no publisher, so its name alone must classify it.
    /// </summary>
    internal static FakeUninstallKeySource Software() => new(new()
    {
        ["registry:HKLM64"] =
        [
            new UninstallKeyRow { SubKeyName = "a", DisplayName = "TeamViewer", Publisher = "TeamViewer" },
            new UninstallKeyRow { SubKeyName = "b", DisplayName = "Veeam Agent for Microsoft Windows", Publisher = "Veeam" },
            new UninstallKeyRow { SubKeyName = "c", DisplayName = "Google Chrome", Publisher = "Google LLC" },
            new UninstallKeyRow { SubKeyName = "d", DisplayName = "SentinelOne Agent" },
        ],
    });

    [Fact]
    public async Task RunAsync_builds_the_inventory_and_feeds_a_serial_tier_fingerprint()
    {
        var registry = new FakeRegistry();
        // A value of 1 under the Secure Boot state key is expected to set SecureBootEnabled.
        registry.Values[@"SYSTEM\CurrentControlSet\Control\SecureBoot\State\UEFISecureBootEnabled"] = 1;
        var collector = new WorkstationCollector(Laptop(), registry, Software());

        var result = await collector.RunAsync(TestContexts.Device());

        var inventory = Assert.IsType<WorkstationInventory>(result.Data);
        var facts = inventory.MachineFacts;
        Assert.Equal("Dell Inc.", facts.Manufacturer);
        Assert.Equal("PF3ABC9", facts.SerialNumber);
        Assert.Equal(17179869184UL, facts.TotalPhysicalMemoryBytes);
        Assert.Equal(12, facts.LogicalProcessorCount);
        Assert.Equal(new DateTime(2026, 12, 13, 7, 0, 0, DateTimeKind.Utc), facts.LastBootUpTime);
        Assert.Equal(MachineDeviceType.Workstation, facts.DeviceType);
        Assert.Equal(DomainJoinState.DomainJoined, facts.JoinState);
        Assert.Equal("corp.example", facts.Domain);
        Assert.Equal(@"CORP\alice", facts.LoggedInUser);
        Assert.Equal("cim:ComputerSystem.UserName", facts.LoggedInUserSource);
        Assert.Equal("Licensed", facts.ActivationStatus!.LicenseStatusDescription);
        Assert.Equal(new[] { "192.0.2.10" }, facts.NetworkAdapters[0].IPv4Addresses);
        Assert.Equal("C:", Assert.Single(facts.LogicalVolumes).DeviceId);
        Assert.Equal(4, inventory.Software.Count);
        Assert.True(inventory.SecurityPosture.TpmEnabled);
        Assert.Equal("2.0", inventory.SecurityPosture.TpmSpecVersion);
        Assert.True(inventory.SecurityPosture.SecureBootEnabled);
        Assert.Equal("Protection On", inventory.SecurityPosture.BitLockerVolumes[0].ProtectionStatusDescription);
        Assert.Equal(new bool?[] { true, false }, inventory.SecurityPosture.FirewallProfiles.Select(p => p.Enabled));
        Assert.Equal(new[] { "Spooler" }, inventory.ServiceHealth!.AutoStartNotRunningServiceNames);
        Assert.Equal("On AC power", inventory.Batteries[0].BatteryStatusDescription);
        Assert.Equal("TeamViewer", Assert.Single(inventory.RemoteAccessAgents).Name);
        Assert.Single(inventory.BackupAgents);
        Assert.Single(inventory.SecurityAgents);
        Assert.Single(inventory.Browsers);

        var inputs = collector.GatherDeviceIdentityInputs();
        Assert.Equal("00:11:22:33:44:55", inputs.PrimaryMacAddress);
        // A usable serial number puts the fingerprint on its first tier.
        Assert.Equal(FingerprintTier.SerialNumber, new DeviceFingerprintGenerator().Generate(inputs).TierUsed);
    }

    [Fact]
    public void A_placeholder_serial_falls_back_to_the_system_uuid()
    {
        var cim = Laptop();
        // Replacing the row drops every other BIOS property too, leaving only the placeholder
        // serial, which the collector must discard.
        cim.Rows["Win32_BIOS"] = [new() { ["SerialNumber"] = "To Be Filled By O.E.M." }];
        var collector = new WorkstationCollector(cim, new FakeRegistry(), Software());

        var inputs = collector.GatherDeviceIdentityInputs();

        Assert.Null(inputs.SerialNumber);
        // The UUID from Win32_ComputerSystemProduct is still present, so the fingerprint falls to
        // the second tier.
        Assert.Equal(FingerprintTier.BiosUuid, new DeviceFingerprintGenerator().Generate(inputs).TierUsed);
    }

    [Theory]
    [InlineData(true, true, DomainJoinState.HybridJoined)]
    [InlineData(false, true, DomainJoinState.EntraJoined)]
    [InlineData(false, false, DomainJoinState.Workgroup)]
    [InlineData(null, false, DomainJoinState.Unknown)]
    public void Join_state_combines_part_of_domain_with_entra_evidence(bool? partOfDomain, bool entra, DomainJoinState expected)
    {
        var cim = Laptop();
        // A null PartOfDomain is modelled as a failed Win32_ComputerSystem query, which leaves the
        // join state Unknown.
        if (partOfDomain is null) cim.Failing.Add("Win32_ComputerSystem");
        else cim.Rows["Win32_ComputerSystem"] = [new() { ["PartOfDomain"] = partOfDomain.Value, ["Workgroup"] = "WORKGROUP" }];
        var registry = new FakeRegistry();
        // The subkey name is arbitrary; its presence alone is the evidence.
        if (entra) registry.SubKeys[JoinInfo] = ["4f2c0c0e"];

        // Expected mapping: PartOfDomain true with Entra evidence is hybrid joined, false with
        // evidence is Entra joined, and false without it is workgroup.
        Assert.Equal(expected, new MachineFactsCollector(cim, registry).Collect().Facts.JoinState);
    }

    [Theory]
    [InlineData(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Component Based Servicing\RebootPending", null)]
    [InlineData(@"SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update\RebootRequired", null)]
    [InlineData(null, @"SYSTEM\CurrentControlSet\Control\Session Manager\PendingFileRenameOperations")]
    public void Each_servicing_marker_means_a_pending_reboot(string? key, string? value)
    {
        var registry = new FakeRegistry();
        // Checked first on a clean registry, so the true result below comes from the one marker
        // added.
        Assert.False(new MachineFactsCollector(Laptop(), registry).Collect().Facts.PendingReboot);
        if (key is not null) registry.Keys.Add(key);
        // Values are addressed by key path plus value name. The marker is a multi-string holding a
        // source path and an empty target.
        if (value is not null) registry.Values[value] = new[] { @"\??\C:\old.dll", "" };

        Assert.True(new MachineFactsCollector(Laptop(), registry).Collect().Facts.PendingReboot);
    }

    [Fact]
    public void A_failed_query_leaves_its_fields_null_with_a_warning()
    {
        var cim = Laptop();
        cim.Failing.Add("Win32_BIOS");

        // Win32_BIOS fails while every other class still answers.
        var result = new MachineFactsCollector(cim, new FakeRegistry()).Collect();

        Assert.Null(result.Facts.BiosVersion);
        Assert.Null(result.Facts.SerialNumber);
        // Fields from other classes survive, so one failed class does not fail the whole
        // collection.
        Assert.Equal("Latitude 7440", result.Facts.Model);
        Assert.Contains(result.Warnings, w => w.Message.Contains("Win32_BIOS") && w.Message.Contains("Invalid class"));
    }

    [Fact]
    public void An_empty_value_name_is_a_read_of_the_keys_default_value()
    {
        // Reads the registry of the machine running the test; the only check is that an empty
        // value name raises no exception.
        var reader = new RegistryReader();

        Assert.Null(Record.Exception(() => reader.ReadValue(RegistryHive.ClassesRoot, RegistryView.Default, ".txt", "")));
    }
}
