using System.Globalization;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using PelbeNia.Scanner.Contracts.Collectors;

namespace PelbeNia.Scanner.Collectors.Software;

/// <summary>
/// Pure normalization logic for installed-software inventory.
///
/// Reads the three uninstall-hive branches -- HKLM 64-bit,
/// HKLM 32-bit via WOW6432Node, and HKCU -- through
/// <see cref="IUninstallKeySource"/> (raw registry access lives there). Each raw row is then filtered and mapped to a
/// <see cref="SoftwareEntry"/>:
/// - Rows without a display name are skipped. Such rows can occur for phantom/orphan entries.
/// - KB-style subkeys (e.g. KB5034441) and rows with a non-empty ParentKeyName
///   (update/component rows) are skipped, since they represent hotfixes rather
///   than installed applications.
/// - A blank or unparseable InstallDate is left null.
/// - Category is assigned from the name/publisher pair.
///
/// Deduplication ("prefer 64-bit when duplicated") is also applied
/// here.
///
/// The behavior of per-subkey open/access failures follows the collectors' model:
/// one hive failing is a recorded <see cref="CollectorWarning"/>, not a
/// fatal error. This type returns both the normalized entries and the
/// warnings so the collector can record them in
/// <see cref="CollectorResult.Warnings"/>.
/// </summary>
public sealed class SoftwareInventoryNormalizer
{
    private const string Hklm64Path = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
    private const string Hklm32Path = @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall";
    /// <summary>
    /// Same relative path as the 64-bit one; it differs only by being opened under HKCU.
    /// </summary>
    private const string HkcuPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";

    public const string Hklm64SourceTag = "registry:HKLM64";
    public const string Hklm32SourceTag = "registry:HKLM32";
    public const string HkcuSourceTag = "registry:HKCU";

    // KB updates appear as subkeys named e.g. "KB5034441". Installed applications
    // have GUID subkeys instead. Filtering them keeps the inventory to genuinely
    // user-facing software.
    private static readonly Regex KbPattern = new(
        @"^KB\d{6,7}$",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);

    private readonly IUninstallKeySource _uninstallKeySource;

    public SoftwareInventoryNormalizer()
        : this(new Win32UninstallKeySource())
    {
    }

    public SoftwareInventoryNormalizer(IUninstallKeySource uninstallKeySource)
    {
        _uninstallKeySource = uninstallKeySource ?? throw new ArgumentNullException(nameof(uninstallKeySource));
    }

    /// <summary>
    /// Reads all three uninstall branches via
    /// <see cref="IUninstallKeySource"/>, normalizes and deduplicates the
    /// entries, and returns them along with any warnings encountered
    /// (never throws for per-branch or per-subkey failures).
    /// </summary>
    public SoftwareInventoryResult Collect()
    {
        // Warnings from all three branches collect here so one failing branch never hides the
        // others' rows.
        var warnings = new List<CollectorWarning>();
        var rawEntries = new List<SoftwareEntry>();

        ReadSource(RegistryHive.LocalMachine, RegistryView.Registry64, Hklm64Path, Hklm64SourceTag, "x64", rawEntries, warnings);
        ReadSource(RegistryHive.LocalMachine, RegistryView.Registry32, Hklm32Path, Hklm32SourceTag, "x86", rawEntries, warnings);
        // HKCU is read through the 64-bit view and tagged "unknown", since a per-user key carries
        // no architecture here.
        ReadSource(RegistryHive.CurrentUser, RegistryView.Registry64, HkcuPath, HkcuSourceTag, "unknown", rawEntries, warnings);

        // Deduplication runs only after all three branches are read, so cross-branch duplicates
        // are seen together.
        var normalized = Deduplicate(rawEntries);

        return new SoftwareInventoryResult
        {
            Entries = normalized,
            Warnings = warnings
        };
    }

    private void ReadSource(
        RegistryHive hive,
        RegistryView view,
        string uninstallPath,
        string sourceTag,
        string architecture,
        List<SoftwareEntry> sink,
        List<CollectorWarning> warnings)
    {
        var result = _uninstallKeySource.ReadUninstallKeys(hive, view, uninstallPath, sourceTag);

        warnings.AddRange(result.Warnings);

        foreach (var row in result.Rows)
        {
            // Architecture is fixed by the branch being read, not by anything stored in the row.
            var entry = ToSoftwareEntry(row, sourceTag, architecture);
            if (entry is not null)
            {
                sink.Add(entry);
            }
        }
    }

    /// <summary>
    /// Maps one raw key row to a <see cref="SoftwareEntry"/>, applying the
    /// filtering and defaulting rules documented on this type. Returns null
    /// when the row should be skipped (blank display name, KB-style subkey,
    /// or a parent/component row).
    /// </summary>
    private static SoftwareEntry? ToSoftwareEntry(
        UninstallKeyRow row,
        string sourceTag,
        string architecture)
    {
        // Skip rows with no display name.
        if (string.IsNullOrWhiteSpace(row.DisplayName))
        {
            return null;
        }

        // Skip KB update subkeys (e.g. KB5034441).
        if (KbPattern.IsMatch(row.SubKeyName))
        {
            return null;
        }

        // Skip sub-entries belonging to a parent entry (update/component rows).
        if (!string.IsNullOrEmpty(row.ParentKeyName))
        {
            return null;
        }

        // An unparseable date yields null, and the entry is still emitted.
        var installDate = TryParseInstallDate(row.InstallDate);
        var hasUninstall =
            !string.IsNullOrWhiteSpace(row.UninstallString) ||
            !string.IsNullOrWhiteSpace(row.QuietUninstallString);

        // Only surface the ProductCode when the subkey name looks like a GUID,
        // which is how Windows Installer products (and many others) are keyed.
        string? productCode = Guid.TryParse(row.SubKeyName.Trim('{', '}'), out _) ? row.SubKeyName : null;

        return new SoftwareEntry
        {
            Name = row.DisplayName.Trim(),
            Publisher = row.Publisher,
            Version = row.DisplayVersion,
            InstallDate = installDate,
            InstallLocation = row.InstallLocation,
            Architecture = architecture,
            HasUninstallCommand = hasUninstall,
            InventorySource = sourceTag,
            IsSystemComponent = row.SystemComponent,
            ProductCode = productCode,
            Category = SoftwareCategoryClassifier.Categorize(row.DisplayName, row.Publisher)
        };
    }

    private static DateTime? TryParseInstallDate(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return null;
        }
        // The registry convention is yyyyMMdd; fall back to a general parse
        // for safety against nonstandard values.
        if (DateTime.TryParseExact(raw, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed))
        {
            return parsed;
        }
        // Both parses use the invariant culture, so the result does not depend on the scanning
        // machine's locale.
        return DateTime.TryParse(raw, CultureInfo.InvariantCulture, DateTimeStyles.None, out parsed)
            ? parsed
            : null;
    }

    /// <summary>
    /// Collapses entries shared across branch locations, preferring the 64-bit
    /// hive record when the same name/publisher/version appears in more than one.
    /// The losing copies' sources are merged into InventorySource so
    /// the merge is traceable.
    /// </summary>
    private static IReadOnlyList<SoftwareEntry> Deduplicate(List<SoftwareEntry> entries)
    {
        // Keys are trimmed and upper-cased, and a null publisher or version groups with an empty
        // one, so "Foo " by null and "foo" by "" count as the same product.
        var groups = entries.GroupBy(
            e => (
                Name: e.Name.Trim().ToUpperInvariant(),
                Publisher: (e.Publisher ?? string.Empty).Trim().ToUpperInvariant(),
                Version: (e.Version ?? string.Empty).Trim().ToUpperInvariant()));

        var result = new List<SoftwareEntry>();

        foreach (var group in groups)
        {
            // Within the group, pick the 64-bit record if any exist;
            // otherwise keep the first one seen.
            var ordered = group.OrderBy(ArchitecturePriority).ToList();
            var winner = ordered[0];

            var distinctSources = ordered.Select(e => e.InventorySource).Distinct().ToArray();
            // A new entry is built only when sources differ; duplicates within one branch collapse
            // silently into the winner.
            var merged = distinctSources.Length > 1
                ? new SoftwareEntry
                {
                    Name = winner.Name,
                    Publisher = winner.Publisher,
                    Version = winner.Version,
                    InstallDate = winner.InstallDate,
                    InstallLocation = winner.InstallLocation,
                    Architecture = winner.Architecture,
                    HasUninstallCommand = winner.HasUninstallCommand,
                    InventorySource = string.Join(",", distinctSources),
                    IsSystemComponent = winner.IsSystemComponent,
                    ProductCode = winner.ProductCode,
                    Category = winner.Category
                }
                : winner;

            result.Add(merged);
        }

        return result;
    }

    /// <summary>
    /// Any architecture other than x64 or x86, including "unknown", ranks last.
    /// </summary>
    private static int ArchitecturePriority(SoftwareEntry entry) => entry.Architecture switch
    {
        "x64" => 0,
        "x86" => 1,
        _ => 2
    };
}
