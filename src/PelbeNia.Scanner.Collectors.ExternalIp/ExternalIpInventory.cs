namespace PelbeNia.Scanner.Collectors.ExternalIp;

/// <summary>Top-level inventory for the endpoint's publicly observable network identity. A consensus address (<see cref="DetectedAddresses"/> non-empty) still reveals nothing about whether that address is a true internet-facing interface in its own right or sits behind further NAT upstream — that distinction requires comparing it against the adapter-level IP inventory, which is out of scope here.</summary>
public sealed class ExternalIpInventory
{
    /// <summary>Ranked best-first: grouped by IP version, then by descending provider-agreement count within a version (IPv4 and IPv6 are ranked independently so a dual-stack host isn&apos;t penalized for the two pools disagreeing with each other).</summary>
    public required IReadOnlyList<DetectedPublicIp> DetectedAddresses { get; init; }

    /// <summary>One entry per provider queried, in provider order — successes and failures alike, so the ranking/confidence logic is auditable without re-running the scan.</summary>
    public required IReadOnlyList<ProviderQueryResult> ProviderResults { get; init; }

    /// <summary>Name of the adapter guessed to be the active local interface (has an operational default gateway). Null if it couldn&apos;t be determined — not a scan failure, just less ranking context for consumers.</summary>
    public string? ActiveLocalInterfaceName { get; init; }

    /// <summary>Human-readable description of <see cref="ActiveLocalInterfaceName"/>. Null when the active interface couldn&apos;t be determined.</summary>
    public string? ActiveLocalInterfaceDescription { get; init; }

    /// <summary>
    /// Taken in UTC after all providers have finished, so it marks the end of the lookup rather
    /// than its start.
    /// </summary>
    public required DateTimeOffset DetectedAt { get; init; }
}

/// <summary>A de-duplicated public address and how many independent providers agreed on it, within a single IP version (IPv4 and IPv6 are never ranked as competing against each other).</summary>
public sealed class DetectedPublicIp
{
    /// <summary>
    /// Text form of the address exactly as the agreeing providers returned it after parsing; this
    /// is also the key that results were grouped on.
    /// </summary>
    public required string IpAddress { get; init; }

    /// <summary>&quot;IPv4&quot; or &quot;IPv6&quot; — the pool this address was observed in.</summary>
    public required string IpVersion { get; init; }

    /// <summary>
    /// Display names of the providers that returned this address, in the order of the provider
    /// list.
    /// </summary>
    public required IReadOnlyList<string> AgreeingProviders { get; init; }

    /// <summary>
    /// Counts every provider queried for this version, failed ones included, so it can be larger
    /// than the number of successful answers.
    /// </summary>
    public required int ProvidersQueriedForThisVersion { get; init; }

    /// <summary>True when every provider queried for this IP version returned <see cref="IpAddress"/>.</summary>
    public required bool AllProvidersAgreed { get; init; }

    /// <summary><see cref="AgreeingProviders"/> count divided by <see cref="ProvidersQueriedForThisVersion"/>, rounded to two decimal places — a simple relative confidence signal consumers can threshold or just display as a percentage. 1.0 means unanimous agreement within this IP version; lower values mean partial disagreement or providers that failed to answer.</summary>
    public required double ConfidenceScore { get; init; }
}

/// <summary>One entry per provider queried — successes and failures alike, in provider order — so consumers can audit exactly which probes agreed/disagreed without re-running the scan.</summary>
public sealed class ProviderQueryResult
{
    /// <summary>
    /// Display name from the fixed provider list; IPv4 and IPv6 entries for the same service get
    /// different names.
    /// </summary>
    public required string ProviderName { get; init; }

    public required string ProviderUri { get; init; }

    /// <summary>&quot;IPv4&quot; or &quot;IPv6&quot; — the address family this provider is expected to return.</summary>
    public required string IpVersionQueried { get; init; }

    /// <summary>
    /// False covers HTTP errors, timeouts, cancellation, unparseable bodies and address-family
    /// mismatches alike; check FailureReason to tell them apart.
    /// </summary>
    public required bool Succeeded { get; init; }

    /// <summary>Response text parsed as an address (after defensive JSON unwrapping) when <see cref="Succeeded"/> is true. Null otherwise.</summary>
    public string? ReturnedIpAddress { get; init; }

    /// <summary>Why this provider yielded no address — an HTTP error, timeout, cancellation, unparseable body, or address-family mismatch. Null when <see cref="Succeeded"/> is true.</summary>
    public string? FailureReason { get; init; }

    /// <summary>
    /// Wall-clock time measured from the start of this provider's query until the result was built,
    /// whether it succeeded or failed.
    /// </summary>
    public required long DurationMs { get; init; }
}
