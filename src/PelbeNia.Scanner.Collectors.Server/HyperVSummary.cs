namespace PelbeNia.Scanner.Collectors.Server;

/// <summary>
/// Hyper-V detection and, when this device is a Hyper-V host and enumeration succeeds, a compact
/// VM inventory summary.
/// </summary>
public sealed class HyperVSummary
{
    /// <summary><c>true</c> when Hyper-V was detected as present/enabled on this device.</summary>
    public required bool RoleDetected { get; init; }

    /// <summary><c>true</c> when Hyper-V management information was retrievable on this device/session.</summary>
    public required bool Available { get; init; }

    /// <summary>Number of virtual machines enumerated, when this device is a Hyper-V host and enumeration succeeded.</summary>
    public int? VirtualMachineCount { get; init; }

    /// <summary>List of enumerated virtual machines (name/state only), when hosting and enumerable.</summary>
    public IReadOnlyList<VirtualMachineInfo> VirtualMachines { get; init; } = Array.Empty<VirtualMachineInfo>();

    /// <summary>Reason Hyper-V information was unavailable, when <see cref="Available"/> is <c>false</c>.</summary>
    public string? UnavailableReason { get; init; }
}
