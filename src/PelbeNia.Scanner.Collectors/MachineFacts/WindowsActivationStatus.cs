namespace PelbeNia.Scanner.Collectors.MachineFacts;

/// <summary>Factual activation/license state surfaced when provider data can be cleanly mapped.</summary>
public sealed class WindowsActivationStatus
{
    /// <summary>Windows product name from Win32_OperatingSystem.Caption.</summary>
    public string? ProductName { get; init; }

    /// <summary>Raw Windows license status when provider data exists; null otherwise.</summary>
    public int? LicenseStatus { get; init; }

    /// <summary>Friendly text for <see cref="LicenseStatus"/>, or <see langword="null"/> for unknown values.</summary>
    public string? LicenseStatusDescription { get; init; }
}
