namespace PelbeNia.Scanner.Collectors.Server;

/// <summary>
/// Detection of installed backup software — detection only, names only.
/// </summary>
public sealed class BackupSoftwareInfo
{
    /// <summary><c>true</c> when at least one recognized product was detected.</summary>
    public required bool Detected { get; init; }

    /// <summary>
    /// Human-readable names of recognized products detected. Empty when nothing recognized was detected.
    /// </summary>
    public IReadOnlyList<string> ProductNames { get; init; } = Array.Empty<string>();
}
