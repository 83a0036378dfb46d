using System.Collections.Generic;
using PelbeNia.Scanner.Collectors.ExternalIp;
using PelbeNia.Scanner.Collectors.Network;
using PelbeNia.Scanner.Collectors.Pii;
using PelbeNia.Scanner.Collectors.Server;
using PelbeNia.Scanner.Collectors.Wifi;
using PelbeNia.Scanner.Collectors.Workstation;
using PelbeNia.Scanner.Contracts.Collectors;
using PelbeNia.Scanner.Contracts.Session;

namespace PelbeNia.Scanner.Core;

/// <summary>
/// The shared map from each scan profile to the collector(s) that service it. Every host needs exactly
/// this mapping to construct a ScanOrchestrator — it lives here rather than in any one host to avoid
/// having independently-maintained copies of the same profile-to-collector wiring.
///
/// Mapping:
/// - Workstation / Server / Network each have their own collector.
/// - Both Wi-Fi profiles use the single WifiCollector.
/// - The external IP profile has its own small collector.
/// - PII discovery uses PiiDiscoveryCollector.
/// </summary>
public static class CollectorRegistry
{
    /// <summary>
    /// Every ScanProfile missing from this map is reported by the orchestrator as a warning with no
    /// collectors registered, not an error.
    /// </summary>
    public static IReadOnlyDictionary<ScanProfile, IReadOnlyList<ICollector>> BuildCollectorsByProfile(
        WorkstationCollector workstationCollector,
        ServerCollector serverCollector,
        NetworkCollector networkCollector,
        WifiCollector wifiCollector,
        ExternalIpCollector externalIpCollector,
        PiiDiscoveryCollector piiDiscoveryCollector)
    {
        // WifiSnapshot and WifiWalkthrough share one collector instance, so requesting both runs the same
        // collector twice in one session.
        return new Dictionary<ScanProfile, IReadOnlyList<ICollector>>
        {
            [ScanProfile.WorkstationStandard]  = new ICollector[] { workstationCollector },
            [ScanProfile.ServerStandard]       = new ICollector[] { serverCollector },
            [ScanProfile.NetworkDiscovery]     = new ICollector[] { networkCollector },
            [ScanProfile.WifiSnapshot]         = new ICollector[] { wifiCollector },
            [ScanProfile.WifiWalkthrough]      = new ICollector[] { wifiCollector },
            [ScanProfile.ExternalIpDetection]  = new ICollector[] { externalIpCollector },
            [ScanProfile.PiiFilenameDiscovery] = new ICollector[] { piiDiscoveryCollector },
        };
    }
}
