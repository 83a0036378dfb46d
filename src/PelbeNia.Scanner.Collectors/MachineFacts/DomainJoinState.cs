namespace PelbeNia.Scanner.Collectors.MachineFacts;

/// <summary>
/// Factual domain/directory join posture combining the CIM <c>PartOfDomain</c> flag with the registry
/// and dsregcmd evidence.
/// </summary>
public enum DomainJoinState
{
    /// <summary>Neither CIM nor the registry/dsregcmd evidence could decide the join posture.</summary>
    Unknown = 0,

    /// <summary>The machine is a workgroup member (PolDmHN names a workgroup, or PartOfDomain is false with no Entra evidence).</summary>
    Workgroup = 1,

    /// <summary>The machine is joined to an Active Directory domain (PolDmHN names a domain).</summary>
    DomainJoined = 2,

    /// <summary>The machine is Microsoft Entra joined (dsregcmd <c>AzureAdJoined : YES</c>).</summary>
    EntraJoined = 3,

    /// <summary>The machine is both AD and Entra joined (<c>PartOfDomain</c> plus dsregcmd Entra join both present).</summary>
    HybridJoined = 4,
}
