using PelbeNia.Scanner.Contracts.Collectors;

namespace PelbeNia.Scanner.Collectors.Software;

/// <summary>
/// Result of reading one uninstall-hive branch through
/// <see cref="IUninstallKeySource"/>: the rows readable from that branch plus
/// any per-subkey/per-hive warnings encountered (the collector continues
/// with partial results).
/// </summary>
public sealed class UninstallKeySourceResult
{
    public required IReadOnlyList<UninstallKeyRow> Rows { get; init; }
    public required IReadOnlyList<CollectorWarning> Warnings { get; init; }

    /// <summary>
    /// Shared instance with empty arrays; callers must not try to change it.
    /// </summary>
    public static UninstallKeySourceResult Empty { get; } = new()
    {
        Rows = Array.Empty<UninstallKeyRow>(),
        Warnings = Array.Empty<CollectorWarning>()
    };
}
