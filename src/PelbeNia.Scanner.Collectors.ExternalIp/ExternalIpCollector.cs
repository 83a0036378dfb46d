/*
 * Finds the host's public IP addresses by asking several HTTP echo endpoints at once, and reports
 * which addresses they agree on. CollectAsync first guesses the local adapter carrying the default
 * route, then awaits all provider queries. Each query has its own timeout and ends as a success or
 * failure record rather than an exception. Successful answers are grouped per IP version into
 * ranked addresses with an agreement ratio. The outcome is a failure when no provider yields an
 * address, with the inventory attached either way, and the metadata class describes the collector
 * to the scanner.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.Json;
using PelbeNia.Scanner.Contracts.Collectors;
using PelbeNia.Scanner.Contracts.Session;

namespace PelbeNia.Scanner.Collectors.ExternalIp;

public sealed class ExternalIpCollector : CollectorBase
{
    private static readonly TimeSpan ProviderTimeout = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Each entry pairs an endpoint with the address family its answer must have; an answer of the
    /// other family counts as a failure. The entries per family form the confidence denominator:
    /// with three IPv4 and two IPv6 entries, an IPv4 address returned by two providers scores 2/3 =
    /// 0.67.
    /// </summary>
    private static readonly IReadOnlyList<IpLookupProvider> Providers =
    [
        new("ipify (IPv4)", new Uri("https://api.ipify.org"), AddressFamily.InterNetwork),
        new("ipify (IPv6)", new Uri("https://api6.ipify.org"), AddressFamily.InterNetworkV6),
        new("icanhazip (IPv4)", new Uri("https://ipv4.icanhazip.com"), AddressFamily.InterNetwork),
        new("icanhazip (IPv6)", new Uri("https://ipv6.icanhazip.com"), AddressFamily.InterNetworkV6),
        new("AWS checkip (IPv4)", new Uri("https://checkip.amazonaws.com"), AddressFamily.InterNetwork)
    ];

    private readonly HttpClient _httpClient;

    public ExternalIpCollector()
        : this(null)
    {
    }

    public ExternalIpCollector(HttpClient? httpClient)
    {
        // With no client given, the collector creates its own; a supplied client is used as is for
        // every provider request.
        _httpClient = httpClient ?? new HttpClient();
    }

    public override ICollectorMetadata Metadata { get; } = new ExternalIpCollectorMetadata();

    protected override async Task<CollectorOutcome> CollectAsync(ScanContext context)
    {
        var warnings = new List<CollectorWarning>();

        // The shared warnings list is filled only inside this call, so it alone decides between
        // WithWarnings and Success below.
        var (interfaceName, interfaceDescription) = DetermineActiveLocalInterface(warnings);

        var providerResults = await QueryAllProvidersAsync(context.CancellationToken)
            .ConfigureAwait(false);

        var detected = BuildDetectedAddresses(providerResults);

        var inventory = new ExternalIpInventory
        {
            DetectedAddresses               = detected,
            ProviderResults                 = providerResults,
            ActiveLocalInterfaceName        = interfaceName,
            ActiveLocalInterfaceDescription = interfaceDescription,
            DetectedAt                      = DateTimeOffset.UtcNow
        };

        if (detected.Count == 0)
        {
            // The inventory is still attached so the per-provider failure reasons reach the
            // consumer.
            return CollectorOutcome.Failure(new[]
            {
                new CollectorError
                {
                    Code = "external_ip_no_provider_succeeded",
                    Message = "No public IP-lookup provider returned a usable address "
                              + "(no internet connectivity, all providers unreachable, or all requests timed out)."
                }
            }, inventory);
        }

        return warnings.Count > 0
            ? CollectorOutcome.WithWarnings(inventory, warnings)
            : CollectorOutcome.Success(inventory);
    }

    private async Task<IReadOnlyList<ProviderQueryResult>> QueryAllProvidersAsync(CancellationToken ct)
    {
        // Fan out all providers in parallel so total wall-clock time is still bounded by the single-provider
        // timeout rather than the sum of all timeouts if every provider is unreachable.
        var tasks = Providers.Select(p => QueryProviderAsync(p, ct));

        // WhenAll returns results in the order of Providers, which is the order ProviderResults
        // keeps. No query throws here because QueryProviderAsync turns every exception into a
        // failed result.
        return await Task.WhenAll(tasks).ConfigureAwait(false);
    }

    private async Task<ProviderQueryResult> QueryProviderAsync(IpLookupProvider provider, CancellationToken ct)
    {
        var sw = Stopwatch.StartNew();
        // Any family other than IPv4 is labelled IPv6; this label is also the grouping key in
        // BuildDetectedAddresses.
        var versionLabel = provider.ExpectedFamily == AddressFamily.InterNetwork ? "IPv4" : "IPv6";

        // Linking to the scan token lets either scan cancellation or the five-second timer cancel
        // the request and the body read, and the catch filters below tell the two apart.
        using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeoutCts.CancelAfter(ProviderTimeout);

        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, provider.Uri);
            request.Headers.UserAgent.ParseAdd("PelbeNiaScanner/1.0 (+external-ip-detection)");

            // ResponseHeadersRead returns once headers arrive, so the body read below must pass
            // the same token for the timeout to cover it.
            using var response = await _httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead,
                timeoutCts.Token).ConfigureAwait(false);

            if (!response.IsSuccessStatusCode)
            {
                return Failed(provider, versionLabel, sw,
                    $"HTTP {(int)response.StatusCode} {response.ReasonPhrase}");
            }

            var body = await response.Content.ReadAsStringAsync(timeoutCts.Token).ConfigureAwait(false);
            var parsedAddress = ExtractIpAddress(body);

            if (parsedAddress is null)
            {
                return Failed(provider, versionLabel, sw, "Response did not contain a parseable IP address.");
            }

            if (parsedAddress.AddressFamily != provider.ExpectedFamily)
            {
                return Failed(provider, versionLabel, sw,
                    $"Provider returned a {parsedAddress.AddressFamily} address when "
                    + $"{versionLabel} was expected.");
            }

            sw.Stop();

            return new ProviderQueryResult
            {
                ProviderName     = provider.Name,
                ProviderUri      = provider.Uri.ToString(),
                IpVersionQueried = versionLabel,
                Succeeded        = true,
                ReturnedIpAddress = parsedAddress.ToString(),
                DurationMs       = sw.ElapsedMilliseconds
            };
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // An OperationCanceledException while the scan token is still unset did not come from
            // scan cancellation, so it is reported as a timeout.
            return Failed(provider, versionLabel, sw,
                $"Request timed out after {ProviderTimeout.TotalSeconds:0}s.");
        }
        catch (OperationCanceledException)
        {
            // Reached when the scan token was cancelled; the result is still a failure record, so
            // WhenAll completes normally with every entry present.
            return Failed(provider, versionLabel, sw, "Scan was cancelled.");
        }
        catch (Exception ex)
        {
            // Network, TLS and other errors become a failure reason holding the exception type
            // name and message.
            return Failed(provider, versionLabel, sw, $"{ex.GetType().Name}: {ex.Message}");
        }
    }

    /// <summary>
    /// Stops the caller's stopwatch so DurationMs covers the time from query start to the point of
    /// failure.
    /// </summary>
    private static ProviderQueryResult Failed(IpLookupProvider provider, string versionLabel,
        Stopwatch sw, string reason)
    {
        sw.Stop();

        return new ProviderQueryResult
        {
            ProviderName     = provider.Name,
            ProviderUri      = provider.Uri.ToString(),
            IpVersionQueried = versionLabel,
            Succeeded        = false,
            FailureReason    = reason,
            DurationMs       = sw.ElapsedMilliseconds
        };
    }

    /// <summary>
    /// Returns null for empty bodies and for text that is neither a bare address nor a JSON object
    /// with a string property holding one.
    /// </summary>
    private static IPAddress? ExtractIpAddress(string body)
    {
        var trimmed = body.Trim();

        if (trimmed.Length == 0)
        {
            return null;
        }

        // Plain-text responses (ipify, icanhazip, checkip.amazonaws.com) are expected to be the bare address
        // itself — a straight parse covers the happy path with no extra allocation.
        if (IPAddress.TryParse(trimmed, out var parsed))
        {
            return parsed;
        }

        // Defensive fallback only: some hosted IP-echo services serve JSON of the form {"ip":"1.2.3.4"}.
        // Scan any top-level string property rather than hard-coding a field name so a rename upstream
        // doesn't silently break detection.
        try
        {
            // JsonDocument is disposed so its pooled buffers are returned.
            using var doc = JsonDocument.Parse(trimmed);

            if (doc.RootElement.ValueKind == JsonValueKind.Object)
            {
                // Only top-level properties are checked, in document order; the first string that
                // parses as an address wins, and nested objects or arrays are ignored.
                foreach (var property in doc.RootElement.EnumerateObject())
                {
                    if (property.Value.ValueKind == JsonValueKind.String &&
                        IPAddress.TryParse(property.Value.GetString(), out var fromJson))
                    {
                        return fromJson;
                    }
                }
            }
        }
        catch (JsonException)
        {
            // Not JSON and not a bare address — fall through to the null return below.
        }

        return null;
    }

    private static IReadOnlyList<DetectedPublicIp> BuildDetectedAddresses(
        IReadOnlyList<ProviderQueryResult> providerResults)
    {
        // Versions appear in order of first appearance in providerResults, which puts IPv4 first
        // given the Providers order. Within each version, addresses follow by descending
        // agreement.
        var detected = new List<DetectedPublicIp>();

        // Confidence is computed per IP version (IPv4 and IPv6 have different provider pools), so this
        // groups within a version rather than across all successful results — otherwise a dual-stack host
        // would see spurious disagreement just because IPv4 and IPv6 providers can't agree with each other.
        foreach (var versionGroup in providerResults.GroupBy(r => r.IpVersionQueried))
        {
            // Counts every provider of this version, failed ones included, so a failure lowers
            // confidence. For example, two IPv6 providers where one times out give 1/2 = 0.5.
            var providersForVersion = versionGroup.Count();

            // Addresses differing only in letter case merge into one group. Ties in count keep the
            // order of first appearance, because OrderByDescending is stable.
            var addressGroups = versionGroup
                .Where(r => r.Succeeded && r.ReturnedIpAddress is not null)
                .GroupBy(r => r.ReturnedIpAddress!, StringComparer.OrdinalIgnoreCase)
                .OrderByDescending(g => g.Count());

            foreach (var addressGroup in addressGroups)
            {
                var agreeingProviders = addressGroup.Select(r => r.ProviderName).ToArray();
                // True only when every provider of this version, failed ones included, returned
                // this address.
                var allAgreed = agreeingProviders.Length == providersForVersion;

                detected.Add(new DetectedPublicIp
                {
                    IpAddress                 = addressGroup.Key,
                    IpVersion                 = versionGroup.Key,
                    AgreeingProviders         = agreeingProviders,
                    ProvidersQueriedForThisVersion = providersForVersion,
                    AllProvidersAgreed        = allAgreed,
                    ConfidenceScore           = providersForVersion > 0
                        ? Math.Round((double)agreeingProviders.Length / providersForVersion, 2)
                        : 0
                });
            }
        }

        return detected;
    }

    private static (string? InterfaceName, string? InterfaceDescription) DetermineActiveLocalInterface(
        List<CollectorWarning> warnings)
    {
        try
        {
            // "Active" here means an operational, non-loopback adapter that has at least one default
            // gateway — a reasonable approximation of the adapter carrying the host's default route,
            // without resorting to any native API or elevation.
            var candidate = NetworkInterface.GetAllNetworkInterfaces()
                .Where(ni => ni.OperationalStatus == OperationalStatus.Up)
                .Where(ni => ni.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .Where(ni =>
                {
                    try
                    {
                        return ni.GetIPProperties().GatewayAddresses.Any(
                            g => !IPAddress.Any.Equals(g.Address) && !IPAddress.IPv6Any.Equals(g.Address));
                    }
                    catch (Exception)
                    {
                        return false;
                    }
                })
                .FirstOrDefault();

            // The first match in enumeration order wins, so with several qualifying adapters the
            // choice follows the order the OS reports them in.
            return candidate is null
                ? (null, null)
                : (candidate.Name, candidate.Description);
        }
        catch (Exception ex)
        {
            // Only a failure to enumerate adapters produces a warning; finding no qualifying
            // adapter just yields nulls.
            warnings.Add(new CollectorWarning
            {
                Code    = "external_ip_active_interface_unavailable",
                Message = "Could not determine the active local interface: "
                          + $"{ex.GetType().Name}: {ex.Message}"
            });

            return (null, null);
        }
    }

    /// <summary>
    /// Name is copied into each result as is, and Uri becomes ProviderUri through ToString.
    /// </summary>
    private sealed record IpLookupProvider(string Name, Uri Uri, AddressFamily ExpectedFamily);
}

/// <summary>
/// Fixed description read by the scanner; every value is a constant and nothing here inspects the
/// host.
/// </summary>
public sealed class ExternalIpCollectorMetadata : ICollectorMetadata
{
    public string CollectorName => "ExternalIp";

    public string CollectorVersion => "1.0.0";

    public bool RequiresAdmin => false;

    public bool BenefitsFromAdmin => false;

    public bool StandardUserSupported => true;

    public IReadOnlyList<string> SupportedOperatingSystems { get; } =
    [
        "Windows 10",
        "Windows 11",
        "Windows Server 2016",
        "Windows Server 2019",
        "Windows Server 2022",
        "Windows Server 2025"
    ];

    /// <summary>
    /// Twice the per-provider timeout; queries run in parallel, so a run where every provider hangs
    /// takes about five seconds plus adapter enumeration.
    /// </summary>
    public TimeSpan ExpectedDuration => TimeSpan.FromSeconds(10);

    /// <summary>
    /// The host list is plain text and does not derive from Providers, so changing the endpoints
    /// means updating this text by hand.
    /// </summary>
    public IReadOnlyList<string> RequiredPermissions { get; } =
    [
        "Outbound HTTPS GET to a small set of well-known public IP-lookup services (api.ipify.org, "
        + "api6.ipify.org, ipv4.icanhazip.com, ipv6.icanhazip.com, checkip.amazonaws.com) — standard user, "
        + "no special permission",
        "Enumerate local network adapters (System.Net.NetworkInformation.NetworkInterface) to guess the active "
        + "local interface — standard user, read-only"
    ];

    public string CleanupRequirements =>
        "None — no files are written and no persistent state is modified; only outbound HTTPS GETs are made.";

    public ScanScope Scope => ScanScope.Location;

    public IReadOnlyList<string> PotentialEdrSensitiveActions { get; } =
    [
        "Outbound HTTPS requests to a handful of third-party IP-echo services that the customer network may "
        + "not otherwise talk to — some egress-monitoring/DLP tooling flags first-contact connections to "
        + "unfamiliar external hosts even though this is a plain read-only GET with no payload beyond the "
        + "request itself."
    ];

    public IReadOnlyList<string> Dependencies { get; } = [];

    /// <summary>
    /// nameof ties these names to ExternalIpInventory properties, so renaming one there updates
    /// this list or fails at compile time.
    /// </summary>
    public IReadOnlyList<string> DataReturned { get; } = new[]
    {
        nameof(ExternalIpInventory.DetectedAddresses),
        nameof(ExternalIpInventory.ProviderResults),
        nameof(ExternalIpInventory.ActiveLocalInterfaceName),
        nameof(ExternalIpInventory.ActiveLocalInterfaceDescription),
        nameof(ExternalIpInventory.DetectedAt)
    };
}
