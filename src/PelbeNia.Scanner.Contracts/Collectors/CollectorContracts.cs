/*
 * A collector is described by metadata (supported operating systems, privilege needs, expected
 * duration, permissions, actions an endpoint detection tool may flag, dependencies, returned data,
 * cleanup and scope) and runs asynchronously against a ScanContext to produce a CollectorResult.
 * CollectorStatus lists the states a collector run can be in.
 */
using PelbeNia.Scanner.Contracts.Session;

namespace PelbeNia.Scanner.Contracts.Collectors;

public interface ICollector
{
    ICollectorMetadata Metadata { get; }

    Task<CollectorResult> RunAsync(
        ScanContext context
    );
}

public interface ICollectorMetadata
{
    string CollectorName { get; }

    string CollectorVersion { get; }

    IReadOnlyList<string> SupportedOperatingSystems { get; }

    bool RequiresAdmin { get; }

    bool BenefitsFromAdmin { get; }

    bool StandardUserSupported { get; }

    TimeSpan ExpectedDuration { get; }

    IReadOnlyList<string> RequiredPermissions { get; }

    IReadOnlyList<string> PotentialEdrSensitiveActions { get; }

    IReadOnlyList<string> Dependencies { get; }

    IReadOnlyList<string> DataReturned { get; }

    string CleanupRequirements { get; }

    ScanScope Scope { get; }
}

public enum CollectorStatus
{
    NotRequested,
    Running,
    Completed,
    CompletedWithWarnings,
    Skipped,
    Failed
}
