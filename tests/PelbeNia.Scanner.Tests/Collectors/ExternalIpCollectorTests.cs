/*
 * Runs ExternalIpCollector against FuncHandler answers chosen by provider host. It checks the
 * per-version confidence scores and provider results, and the failure shape when no provider
 * succeeds.
 */
using System.Net;
using PelbeNia.Scanner.Collectors.ExternalIp;
using PelbeNia.Scanner.Contracts.Collectors;
using PelbeNia.Scanner.Tests.Support;

namespace PelbeNia.Scanner.Tests.Collectors;

public sealed class ExternalIpCollectorTests
{
    [Fact]
    public async Task Providers_agree_per_ip_version_and_a_wrong_family_answer_is_rejected()
    {
        // Three IPv4 providers answer, two with the same address and one in JSON; the IPv6
        // provider reached through the default branch answers with an IPv4 address.
        var handler = new FuncHandler(request => request.RequestUri!.Host switch
        {
            "api.ipify.org" => FuncHandler.Text("203.0.113.7\n"),
            "ipv4.icanhazip.com" => FuncHandler.Text("203.0.113.7"),
            "checkip.amazonaws.com" => FuncHandler.Text("{\"ip\":\"198.51.100.9\"}"),
            "api6.ipify.org" => FuncHandler.Text("2001:db8::5"),
            _ => FuncHandler.Text("203.0.113.7"), // the IPv6 provider answering with IPv4
        });

        var result = await new ExternalIpCollector(new HttpClient(handler)).RunAsync(TestContexts.Device());

        Assert.Equal(CollectorStatus.Completed, result.Status);
        var inventory = Assert.IsType<ExternalIpInventory>(result.Data);
        var v4 = inventory.DetectedAddresses.Where(a => a.IpVersion == "IPv4").ToList();
        Assert.Equal("203.0.113.7", v4[0].IpAddress);
        // Confidence is the share of providers of that version that named the address: 2 of 3
        // gives 0.67 and 1 of 3 gives 0.33. For IPv6 the rejected provider still counts, so 1 of 2
        // gives 0.5.
        Assert.Equal(0.67, v4[0].ConfidenceScore);
        Assert.False(v4[0].AllProvidersAgreed);
        Assert.Equal(0.33, v4.Single(a => a.IpAddress == "198.51.100.9").ConfidenceScore);
        var v6 = Assert.Single(inventory.DetectedAddresses, a => a.IpVersion == "IPv6");
        Assert.Equal("2001:db8::5", v6.IpAddress);
        Assert.Equal(0.5, v6.ConfidenceScore);
        var rejected = inventory.ProviderResults.Single(p => p.ProviderUri.Contains("ipv6.icanhazip"));
        Assert.False(rejected.Succeeded);
        Assert.Contains("IPv6 was expected", rejected.FailureReason);
        // Five requests in all: three IPv4 and two IPv6 providers, each asked once.
        Assert.Equal(5, handler.Requests.Count);
    }

    [Fact]
    public async Task Every_provider_failing_fails_the_collector_with_the_inventory_attached()
    {
        var handler = new FuncHandler(_ => FuncHandler.Text("busy", HttpStatusCode.ServiceUnavailable));

        // Every provider gets a 503, so the collector fails yet still attaches an inventory with
        // each provider's failure reason.
        var result = await new ExternalIpCollector(new HttpClient(handler)).RunAsync(TestContexts.Device());

        Assert.Equal(CollectorStatus.Failed, result.Status);
        Assert.Equal("external_ip_no_provider_succeeded", Assert.Single(result.Errors).Code);
        var inventory = Assert.IsType<ExternalIpInventory>(result.Data);
        Assert.Empty(inventory.DetectedAddresses);
        Assert.All(inventory.ProviderResults, p => Assert.StartsWith("HTTP 503", p.FailureReason));
    }
}
