using PelbeNia.Scanner.Contracts.Collectors;

namespace PelbeNia.Scanner.Collectors.MachineFacts;

/// <summary>
/// Outcome of one Tier-1 machine-facts collection run: the collected identity and hardware
/// <see cref="MachineFacts"/> plus any <see cref="CollectorWarning">warnings</see> from probes that
/// were skipped or unavailable. The list fields of <see cref="MachineFacts"/> default to empty
/// so an absent CIM source still yields a usable, explicit value.
/// </summary>
public sealed class MachineFactsResult
{
    /// <summary>Factual machine identity and hardware inventory; populated best-effort.</summary>
    public required MachineFacts Facts { get; init; }

    /// <summary>
    /// Warnings for probes that could not be gathered (for example a missing CIM entry or an unreadable
    /// registry value).
    /// </summary>
    public required IReadOnlyList<CollectorWarning> Warnings { get; init; }
}
