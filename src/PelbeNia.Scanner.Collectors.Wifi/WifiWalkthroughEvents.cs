namespace PelbeNia.Scanner.Collectors.Wifi;

/// <summary>
/// A spot marker a tech typed during a walkthrough, tagged with the exact moment it was recorded
/// so it can be lined up against the sample timeline.
/// </summary>
public sealed class WifiLocationMarkerEvent
{
    /// <summary>
    /// Compared against sample timestamps to place the marker on the timeline; the index below
    /// provides a second alignment that survives clock skew.
    /// </summary>
    public required DateTimeOffset Timestamp { get; init; }
    public required string Label { get; init; }
    /// <summary>The sample count at the moment the marker was added.</summary>
    public required int SampleIndexWhenAdded { get; init; }
}

/// <summary>A roam from one access-point BSSID to another on the same SSID.</summary>
public sealed class WifiRoamingTransition
{
    /// <summary>
    /// A roam has both ends as required BSSIDs, while the SSID may be null when the network name is
    /// hidden or unreported.
    /// </summary>
    public required DateTimeOffset Timestamp { get; init; }
    public string? Ssid { get; init; }
    public required string FromBssid { get; init; }
    public required string ToBssid { get; init; }
}

/// <summary>
/// A transition into (or out of) the fully connected state — either a genuine new association or
/// the same association coming back after a drop.
/// </summary>
public sealed class WifiConnectionEvent
{
    /// <summary>
    /// Ssid and Bssid are both optional, so consumers must tolerate an event that records only the
    /// moment of the transition.
    /// </summary>
    public required DateTimeOffset Timestamp { get; init; }
    public string? Ssid { get; init; }
    public string? Bssid { get; init; }
}
