using Microsoft.Win32;
using PelbeNia.Scanner.Contracts.Collectors;

namespace PelbeNia.Scanner.Collectors.Registry;

/// <summary>
/// Registry reads for collectors: an absent key or value is plain absence, while a denied or
/// failed read (the registry does not exist off Windows) becomes a warning.
/// </summary>
public static class RegistryValues
{
    /// <summary>The value under HKLM (64-bit view), or null when absent or unreadable.</summary>
    public static object? TryReadMachineValue(this IRegistryReader registry, string subKeyPath, string valueName, List<CollectorWarning> warnings, string warningCode)
    {
        var result = registry.ReadValue(RegistryHive.LocalMachine, RegistryView.Registry64, subKeyPath, valueName);
        if (result.Status is RegistryReadStatus.AccessDenied or RegistryReadStatus.Error)
        {
            warnings.Add(new CollectorWarning { Code = warningCode, Message = $@"HKLM\{subKeyPath}\{valueName}: {result.ErrorMessage}" });
        }

        return result.Status == RegistryReadStatus.Success ? result.Value : null;
    }

    /// <summary>Whether the HKLM key exists; null (with a warning) when that could not be told.</summary>
    public static bool? TryMachineKeyExists(this IRegistryReader registry, string subKeyPath, List<CollectorWarning> warnings, string warningCode)
    {
        var result = registry.KeyExists(RegistryHive.LocalMachine, RegistryView.Registry64, subKeyPath);
        if (result.Status == RegistryReadStatus.Success)
        {
            return result.Exists;
        }

        warnings.Add(new CollectorWarning { Code = warningCode, Message = $@"HKLM\{subKeyPath}: {result.ErrorMessage}" });
        return null;
    }
}
