namespace PelbeNia.Scanner.Collectors.Server;

/// <summary>
/// A single Hyper-V virtual machine reported by <c>Msvm_ComputerSystem</c> — name/state only.
/// </summary>
public sealed class VirtualMachineInfo
{
    /// <summary>Virtual machine name.</summary>
    public string? Name { get; init; }

    /// <summary>Raw enabled-state value, when reported.</summary>
    public int? EnabledStateRaw { get; init; }
}
