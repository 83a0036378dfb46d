/*
 * Returns canned uninstall rows by source tag and ignores hive, view and path. A tag listed as
 * failing returns no rows and one software_inventory_hive_error warning naming the tag. An unknown
 * tag returns empty rows and no warnings.
 */
using Microsoft.Win32;
using PelbeNia.Scanner.Collectors.Software;
using PelbeNia.Scanner.Contracts.Collectors;

namespace PelbeNia.Scanner.Tests.Support;

/// <summary>Uninstall rows per source tag (<c>registry:HKLM64</c>, <c>registry:HKLM32</c>, <c>registry:HKCU</c>).</summary>
public sealed class FakeUninstallKeySource(Dictionary<string, UninstallKeyRow[]> rowsByTag, params string[] failingTags) : IUninstallKeySource
{
    /// <summary>
    /// The failing check comes first, so a tag that is both failing and configured returns only the
    /// warning.
    /// </summary>
    public UninstallKeySourceResult ReadUninstallKeys(RegistryHive hive, RegistryView view, string uninstallPath, string sourceTag) =>
        failingTags.Contains(sourceTag)
            ? new UninstallKeySourceResult
            {
                Rows = Array.Empty<UninstallKeyRow>(),
                Warnings = new[] { new CollectorWarning { Code = "software_inventory_hive_error", Message = $"{sourceTag} unreadable" } },
            }
            : new UninstallKeySourceResult { Rows = rowsByTag.GetValueOrDefault(sourceTag, Array.Empty<UninstallKeyRow>()), Warnings = Array.Empty<CollectorWarning>() };
}
