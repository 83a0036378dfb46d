using PelbeNia.Scanner.Contracts.Collectors;

namespace PelbeNia.Scanner.Collectors.Software;

/// <summary>
/// Result of <see cref="SoftwareInventoryNormalizer.Collect"/>: the normalized
/// entries plus any per-hive/per-subkey warnings encountered along the way
/// (the collector continues with partial results).
/// </summary>
public sealed class SoftwareInventoryResult
{
    /// <summary>
    /// Entries are already filtered and deduplicated.
    /// </summary>
    public required IReadOnlyList<SoftwareEntry> Entries { get; init; }
    public required IReadOnlyList<CollectorWarning> Warnings { get; init; }
}
