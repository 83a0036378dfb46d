namespace PelbeNia.Scanner.Collectors.Server;

/// <summary>
/// A best-effort, service-based role/feature status indicator. Role presence is inferred from a well-known
/// service being present on the device; this is not an authoritative role enumeration.
/// </summary>
public sealed class ServiceBasedRoleStatus
{
    /// <summary>Logical role/feature name this indicator evaluates (for example <c>"Domain Controller"</c>).</summary>
    public required string RoleName { get; init; }

    /// <summary>Well-known service name(s) checked to detect the role.</summary>
    public required string ServiceNamesChecked { get; init; }

    /// <summary>
    /// <c>true</c> when a matching service is present (running or not); <c>false</c> when no matching service
    /// was found.
    /// </summary>
    public required bool ServicePresent { get; init; }

    /// <summary>Matching service name(s) that were actually found, when any.</summary>
    public IReadOnlyList<string> MatchedServiceNames { get; init; } = Array.Empty<string>();

    /// <summary>State of each matching service found, when any.</summary>
    public IReadOnlyList<string> MatchedServiceStates { get; init; } = Array.Empty<string>();

    /// <summary>
    /// <c>true</c> when <c>Win32_ServerFeature</c> also confirms this role as installed;
    /// <c>false</c> when it does not; <c>null</c> when no corroboration was possible.
    /// </summary>
    public bool? ConfirmedByServerFeature { get; init; }

    /// <summary>
    /// <c>true</c> when this role also appears among the device's installed software; <c>false</c> when it does not;
    /// <c>null</c> when no software inventory was available.
    /// </summary>
    public bool? SoftwareInventoryMatch { get; init; }

    /// <summary>Human-readable note about how this indicator was determined or interpreted.</summary>
    public string? Note { get; init; }
}
