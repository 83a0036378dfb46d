using PelbeNia.Scanner.Contracts.Collectors;
using PelbeNia.Scanner.Contracts.Session;

namespace PelbeNia.Scanner.Collectors.Wifi;

/// <summary>
/// Read-only Wi-Fi environment survey: interfaces, the current connection signal/security/channel,
/// visible SSIDs across the radio environment, channel usage, default-gateway latency, and a small
/// gateway-ICMP packet-loss burst. Snapshot-only — no walkthrough, no background tasks.
/// </summary>
public sealed class WifiCollector : CollectorBase
{
    /// <summary>
    /// Five echoes keep the gateway burst inside the 5-10 range the metadata advertises; each lost
    /// echo moves loss by 20 points.
    /// </summary>
    private const int SnapshotPacketLossPingCount = 5;

    public override ICollectorMetadata Metadata { get; } = new WifiCollectorMetadata();

    protected override async Task<CollectorOutcome> CollectAsync(ScanContext context)
    {
        using var sampler = new WifiSampler();

        WifiSnapshotResult result = await sampler
            .CaptureAsync(includePacketLossBurst: true, packetLossPingCount: SnapshotPacketLossPingCount, locationMarker: null, cancellationToken: context.CancellationToken)
            .ConfigureAwait(false);

        // Notes come back even on a full run, so any surviving note turns the outcome into a
        // warning result rather than a plain success.
        var warnings = BuildWarnings(result.Notes);
        return warnings.Count > 0
            ? CollectorOutcome.WithWarnings(result, warnings)
            : CollectorOutcome.Success(result);
    }

    /// <summary>
    /// Maps each sampler note to one partial-failure warning, in note order; an empty list yields
    /// no warnings.
    /// </summary>
    private static List<CollectorWarning> BuildWarnings(IReadOnlyList<string> notes)
    {
        var warnings = new List<CollectorWarning>();

        foreach (string note in notes)
        {
            // The "no interface" note is dropped because the result's HasWirelessInterface flag
            // already reports that case; the prefix match is case-insensitive.
            if (note.StartsWith("No wireless interface available", StringComparison.OrdinalIgnoreCase))
            {
                continue; // surfaced via hasWirelessInterface: false instead.
            }

            warnings.Add(new CollectorWarning
            {
                Code = "wifi_query_partial_failure",
                Message = note
            });
        }

        return warnings;
    }
}
