/*
 * Runs ServerCollector over FakeCim, FakeRegistry and a fake uninstall-key source, set up as a
 * small domain controller that also serves files and DNS. DomainController() starts from the
 * workstation laptop fixture, replaces the OS, service, server-feature and share rows, and marks
 * the cluster class as failing. Tests then edit that fixture to vary one source at a time. FakeCim
 * records its queries, which shows whether a class was read at all.
 */
using PelbeNia.Scanner.Collectors.Server;
using PelbeNia.Scanner.Collectors.Software;
using PelbeNia.Scanner.Tests.Support;

namespace PelbeNia.Scanner.Tests.Collectors;

public sealed class ServerCollectorTests
{
    /// <summary>
    /// Builds a Win32_Service row; StartMode defaults to Auto, which matters for the
    /// stopped-critical-service check.
    /// </summary>
    private static Dictionary<string, object> Service(string name, string state, string startMode = "Auto") =>
        new() { ["Name"] = name, ["State"] = state, ["StartMode"] = startMode };

    /// <summary>A small domain controller that is also a file and DNS server, with one backup product.</summary>
    private static FakeCim DomainController()
    {
        var cim = WorkstationCollectorTests.Laptop();
        cim.Rows["Win32_OperatingSystem"] = [new() { ["Caption"] = "Microsoft Windows Server 2022 Standard", ["ProductType"] = 2u }];
        cim.Rows["Win32_Service"] =
        [
            Service("NTDS", "Running"), Service("DNS", "Running"), Service("LanmanServer", "Running"),
            Service("Netlogon", "Stopped"), Service("Spooler", "Stopped", "Manual"), Service("MSSQL$SQLEXPRESS", "Running"),
        ];
        cim.Rows["Win32_ServerFeature"] = [new() { ["ID"] = 10u, ["Name"] = "Active Directory Domain Services" }, new() { ["ID"] = 13u, ["Name"] = "DNS Server" }, new() { ["ID"] = 487u, ["Name"] = "File Server" }];
        cim.Rows["Win32_Share"] = [new() { ["Name"] = "SYSVOL", ["Path"] = @"C:\Windows\SYSVOL\sysvol" }, new() { ["Name"] = "Data", ["Path"] = @"D:\Data", ["Description"] = "Team share" }];
        // A failing cluster class shows that the collector reports cluster membership as
        // unavailable with a reason, instead of failing.
        cim.Failing.Add("MSCluster_Cluster");
        return cim;
    }

    /// <summary>
    /// One backup product and one SQL Server product, both read under the HKLM64 source name.
    /// </summary>
    private static FakeUninstallKeySource Software() => new(new()
    {
        ["registry:HKLM64"] =
        [
            new UninstallKeyRow { SubKeyName = "v", DisplayName = "Veeam Backup & Replication", Publisher = "Veeam Software Group GmbH" },
            new UninstallKeyRow { SubKeyName = "s", DisplayName = "Microsoft SQL Server 2019 Express" },
        ],
    });

    private static async Task<ServerInventory> RunAsync(FakeCim cim)
    {
        var result = await new ServerCollector(cim, new FakeRegistry(), Software()).RunAsync(TestContexts.Device());
        return Assert.IsType<ServerInventory>(result.Data);
    }

    [Fact]
    public async Task A_domain_controller_shows_its_roles_backup_shares_and_services()
    {
        var cim = DomainController();
        var inventory = await RunAsync(cim);

        var roles = inventory.Roles!;
        Assert.True(roles.ServerFeatureEnumerationAvailable);
        Assert.Equal(3, roles.InstalledFeatures.Count);
        Assert.True(roles.DomainController.ServicePresent);
        Assert.True(roles.DomainController.ConfirmedByServerFeature);
        Assert.True(roles.DnsServer.ServicePresent);
        Assert.True(roles.FileServer.ConfirmedByServerFeature);
        Assert.False(roles.DhcpServer.ServicePresent);
        Assert.Equal(new[] { "Veeam Backup & Replication" }, inventory.BackupSoftware!.ProductNames);
        Assert.Equal(new[] { "SYSVOL", "Data" }, inventory.SharedFolders.Select(s => s.Name));
        Assert.Equal(6, inventory.Services!.TotalCount);
        // Four of the six services are running: NTDS, DNS, LanmanServer and the SQL instance.
        Assert.Equal(4, inventory.Services.CountsByState["Running"]);
        Assert.False(inventory.ClusterMembership!.Available);
        Assert.NotNull(inventory.ClusterMembership.UnavailableReason);
        Assert.False(inventory.HyperV!.RoleDetected);
        Assert.Equal("Microsoft Windows Server 2022 Standard", inventory.MachineFacts!.OsCaption);
    }

    [Fact]
    public async Task Roles_match_by_service_name_or_prefix_and_are_corroborated_where_sources_exist()
    {
        var roles = (await RunAsync(DomainController())).Roles!;
        // The SQL role matches the named instance's service by prefix. No server feature covers
        // SQL, so its confirmation is null, while the installed SQL product gives a software
        // match.
        Assert.Equal(new[] { "MSSQL$SQLEXPRESS" }, roles.SqlServer.MatchedServiceNames);
        Assert.Equal(new[] { "Running" }, roles.SqlServer.MatchedServiceStates);
        Assert.Null(roles.SqlServer.ConfirmedByServerFeature);
        Assert.True(roles.SqlServer.SoftwareInventoryMatch);
        // False rather than null here, because feature enumeration worked and listed no print
        // feature.
        Assert.False(roles.PrintServer.ConfirmedByServerFeature);

        var cim = DomainController();
        // With feature enumeration failing, roles still come from services, but the domain
        // controller's feature confirmation becomes null and a reason is recorded.
        cim.Failing.Add("Win32_ServerFeature");
        var unconfirmed = (await RunAsync(cim)).Roles!;
        Assert.False(unconfirmed.ServerFeatureEnumerationAvailable);
        Assert.NotNull(unconfirmed.ServerFeatureEnumerationUnavailableReason);
        Assert.True(unconfirmed.DomainController.ServicePresent);
        Assert.Null(unconfirmed.DomainController.ConfirmedByServerFeature);
    }

    [Fact]
    public async Task Only_automatic_critical_services_that_are_stopped_are_listed()
    {
        var services = (await RunAsync(DomainController())).Services!;
        // Netlogon is Auto and stopped, so it is listed; Spooler is stopped but Manual, so it is
        // not.
        Assert.Equal(new[] { "Netlogon" }, services.CriticalServicesStopped);
    }

    [Fact]
    public async Task Virtual_machines_are_listed_only_when_the_hyper_v_role_is_present()
    {
        var absent = DomainController();
        await RunAsync(absent);
        // Without the vmms service, the Msvm_ComputerSystem class is never queried.
        Assert.DoesNotContain(absent.Queries, q => q.EndsWith("Msvm_ComputerSystem"));

        var host = DomainController();
        host.Rows["Win32_Service"] = [Service("vmms", "Running")];
        host.Rows["Msvm_ComputerSystem"] = [new() { ["ElementName"] = "APP01", ["EnabledState"] = (ushort)2 }, new() { ["ElementName"] = "SQL01", ["EnabledState"] = (ushort)3 }];
        var hyperV = (await RunAsync(host)).HyperV!;
        Assert.True(hyperV.RoleDetected);
        Assert.True(hyperV.Available);
        Assert.Equal(2, hyperV.VirtualMachineCount);
        // EnabledState is kept raw, so the second machine's 3 is reported as given.
        Assert.Equal(3, hyperV.VirtualMachines[1].EnabledStateRaw);
        // The recorded query carries the root\virtualization\v2 namespace as a prefix.
        Assert.Contains(@"root\virtualization\v2:Msvm_ComputerSystem", host.Queries);
    }
}
