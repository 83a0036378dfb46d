namespace PelbeNia.Scanner.Collectors.Wifi;

/// <summary>
/// One tagged reading from a walkthrough's background sampling loop — one per timer tick or
/// native Wi-Fi notification.
/// </summary>
public sealed class WifiWalkthroughSampleRecord
{
    public required DateTimeOffset Timestamp { get; init; }
    /// <summary>
    /// Each record wraps a full sample, so the marker is carried here and the sample's own marker
    /// may differ.
    /// </summary>
    public required WifiSignalSample Sample { get; init; }
    /// <summary>The location marker active when this sample was taken; null if none was set.</summary>
    public string? LocationMarker { get; init; }
}

/// <summary>
/// A manual "Mark Location" action during a walkthrough — this walkthrough's single
/// user-positioned data point. Laptop GPS was deliberately not adopted, per the master spec's usability
/// note: this is far simpler and more accurate inside a building than consumer GPS.
/// </summary>
public sealed class WifiLocationMarkerEvent
{
    public required DateTimeOffset Timestamp { get; init; }
    public required string Label { get; init; }
}

/// <summary>
/// One walkthrough transition, in plain language (e.g. "Warehouse Laptop roamed from POINT-LIVING to
/// POINT-WHS"), not just raw BSSIDs. Signal strength alone never claims intent — this is observed
/// association state across two already-recorded samples, not a speculative guess.
/// </summary>
public sealed class WifiRoamingTransition
{
    public required DateTimeOffset Timestamp { get; init; }
    /// <summary>
    /// Both sides of a transition are required strings, so one is recorded only between two
    /// associated samples.
    /// </summary>
    public required string PreviousSsid { get; init; }
    public required string PreviousBssid { get; init; }
    public int? PreviousDbm { get; init; }
    public required string NewSsid { get; init; }
    public required string NewBssid { get; init; }
    public int? NewDbm { get; init; }
    /// <summary>
    /// Required here, unlike connection events, where the marker may be null.
    /// </summary>
    public required string LocationMarker { get; init; }
}

/// <summary>A disconnect or reconnect event during a walkthrough, with timestamp, marker, and prior/new signal.</summary>
public sealed class WifiConnectionEvent
{
    public required DateTimeOffset Timestamp { get; init; }
    public required bool IsDisconnect { get; init; }
    public string? PriorSsid { get; init; }
    public string? PriorBssid { get; init; }
    public int? PriorDbm { get; init; }
    /// <summary>
    /// Latency before the change, letting an event show degradation ahead of the drop.
    /// </summary>
    public double? PriorLatencyMs { get; init; }
    public string? NewSsid { get; init; }
    public string? NewBssid { get; init; }
    public int? NewDbm { get; init; }
    public string? LocationMarker { get; init; }

    /// <summary>Derived — not a raw Native Wifi signal-quality reading.</summary>
    public string? HandoffStabilityClassification { get; init; }
}
