namespace PelbeNia.Scanner.Collectors.Software;

/// <summary>
/// One normalized installed-software entry, the output of
/// <see cref="SoftwareInventoryNormalizer"/>.
///
/// If a specific value cannot be produced, the entry is still emitted with
/// the field missing or defaulted (see "Category" below and the InstallDate
/// parsing in the normalizer).
/// </summary>
public sealed class SoftwareEntry
{
    public required string Name { get; init; }
    public string? Publisher { get; init; }
    public string? Version { get; init; }
    /// <summary>
    /// Null when the raw value was blank or unparseable, never a sentinel date.
    /// </summary>
    public DateTime? InstallDate { get; init; }
    public string? InstallLocation { get; init; }

    /// <summary>
    /// "x64" for the native 64-bit hive, "x86" for WOW6432Node on x64,
    /// "unknown" for per-user (HKCU) entries.
    /// </summary>
    public required string Architecture { get; init; }

    /// <summary>
    /// True when either the normal or the quiet uninstall string is non-blank.
    /// </summary>
    public bool HasUninstallCommand { get; init; }
    /// <summary>
    /// A single tag, or a comma-joined list of tags when duplicates from several branches were
    /// merged.
    /// </summary>
    public required string InventorySource { get; init; }
    public bool IsSystemComponent { get; init; }
    /// <summary>
    /// Set only when the subkey name parses as a GUID, kept with any braces it had.
    /// </summary>
    public string? ProductCode { get; init; }

    /// <summary>
    /// Category assigned by <see cref="SoftwareCategoryClassifier"/>.
    /// Defaults to "Unknown" when no rule matches.
    /// </summary>
    public string Category { get; init; } = SoftwareCategoryClassifier.Unknown;
}
