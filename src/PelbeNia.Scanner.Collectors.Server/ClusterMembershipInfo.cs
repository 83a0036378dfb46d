namespace PelbeNia.Scanner.Collectors.Server;

/// <summary>
/// Cluster membership information — best-effort when failover clustering is present (<c>MSCluster_Cluster</c>
/// under <c>root\MSCluster</c>); clustering may or may not be in use and the absence of any/all of these fields
/// is not itself a failure.
/// </summary>
public sealed class ClusterMembershipInfo
{
    /// <summary>
    /// <c>true</c> when this device is a member of a failover cluster. Only meaningful when
    /// <see cref="Available"/> is <c>true</c>.
    /// </summary>
    public bool IsClustered { get; init; }

    /// <summary><c>true</c> when cluster membership information was available on this device; <c>false</c> otherwise.</summary>
    public required bool Available { get; init; }

    /// <summary>Cluster name, when this device is a member of one.</summary>
    public string? ClusterName { get; init; }

    /// <summary>Cluster node name(s), when this device is a member of one.</summary>
    public IReadOnlyList<string> NodeNames { get; init; } = Array.Empty<string>();

    /// <summary>Reason cluster membership was unavailable, when <see cref="Available"/> is <c>false</c>.</summary>
    public string? UnavailableReason { get; init; }
}
