using System.Text.Json;

namespace PelbeNia.Scanner.Contracts.Session;

/// <summary>
/// The wire value of each <see cref="ScanProfile"/>: its snake_case name, as
/// <c>authorized_scan_profiles</c> carries it.
/// </summary>
public static class ScanProfileWireMapping
{
    public static string ToWireValue(ScanProfile profile) =>
        JsonNamingPolicy.SnakeCaseLower.ConvertName(profile.ToString());

    /// <summary>The profile a wire value names, or null for a value this build does not know.</summary>
    public static ScanProfile? FromWireValue(string? wireValue)
    {
        foreach (var profile in Enum.GetValues<ScanProfile>())
        {
            if (string.Equals(ToWireValue(profile), wireValue, StringComparison.Ordinal))
            {
                return profile;
            }
        }
        return null;
    }
}

/// <summary>Which session scope may run a profile.</summary>
public static class ScanProfileScope
{
    /// <summary>Workstation, server and PII scan this device; network, Wi-Fi and external IP the location.</summary>
    public static ScanScope ScopeOf(ScanProfile profile) => profile switch
    {
        ScanProfile.WorkstationStandard or ScanProfile.ServerStandard or ScanProfile.PiiFilenameDiscovery => ScanScope.Device,
        _ => ScanScope.Location,
    };
}

/// <summary>The scan type of a profile: the key of its data in the run's results.</summary>
public static class ScanProfileType
{
    public static string ScanTypeOf(ScanProfile profile) => profile switch
    {
        ScanProfile.WorkstationStandard => "workstation",
        ScanProfile.ServerStandard => "server",
        ScanProfile.NetworkDiscovery => "network",
        ScanProfile.WifiSnapshot or ScanProfile.WifiWalkthrough => "wifi",
        ScanProfile.ExternalIpDetection => "external_ip",
        ScanProfile.PiiFilenameDiscovery => "pii",
        _ => "custom",
    };
}
