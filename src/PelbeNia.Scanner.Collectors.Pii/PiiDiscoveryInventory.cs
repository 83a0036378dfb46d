/*
 * Result of one filename-only PII scan: counters, matches and a cap flag, or a not-run shape with
 * zero counts.
 */
namespace PelbeNia.Scanner.Collectors.Pii;

public sealed class PiiDiscoveryInventory
{
    public required bool Enabled { get; init; }

    public required int AllowedFolderCount { get; init; }

    public required int TotalFoldersSearched { get; init; }

    public required int TotalFilesEnumerated { get; init; }

    public required IReadOnlyList<PiiMatch> Matches { get; init; }

    /// <summary>
    /// Null after a run; set only when disabled or no non-blank folders remained.
    /// </summary>
    public string? NotRunReason { get; init; }

    public required bool TruncatedDueToLimit { get; init; }

    public required DateTimeOffset ScanCompletedAt { get; init; }
}
