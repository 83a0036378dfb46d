namespace PelbeNia.Scanner.Collectors.Software;

/// <summary>
/// One raw uninstall-key row read from a single registry branch, before any
/// normalization (filtering, date parsing, deduplication) is applied by
/// <see cref="SoftwareInventoryNormalizer"/>.
///
/// <see cref="SubKeyName"/> is the registry subkey name (e.g. a GUID or
/// "KB5034441"); every other field corresponds to the identically named
/// value under that subkey. Missing values are surfaced as null/empty as
/// read -- defaulting and filtering are the collector's responsibility, not
/// this abstraction's.
/// </summary>
public sealed class UninstallKeyRow
{
    /// <summary>
    /// Always set; every other field is optional and may be null.
    /// </summary>
    public required string SubKeyName { get; init; }

    public string? DisplayName { get; init; }
    public string? Publisher { get; init; }
    public string? DisplayVersion { get; init; }
    public string? InstallLocation { get; init; }
    public string? InstallDate { get; init; }
    public string? UninstallString { get; init; }
    public string? QuietUninstallString { get; init; }
    /// <summary>
    /// A non-empty value makes the normalizer drop the row as an update or component entry.
    /// </summary>
    public string? ParentKeyName { get; init; }

    /// <summary>
    /// True only when the registry value is a DWORD equal to 1; a missing value or any other type
    /// counts as false.
    /// </summary>
    public bool SystemComponent { get; init; }
}
