/*
 * Feeds SoftwareInventoryNormalizer rows from two registry views, plus one source name with no
 * rows. It checks which rows survive, how duplicates merge, and how dates and categories come out.
 */
using PelbeNia.Scanner.Collectors.Software;
using PelbeNia.Scanner.Tests.Support;

namespace PelbeNia.Scanner.Tests.Collectors;

public sealed class SoftwareInventoryNormalizerTests
{
    [Fact]
    public void Rows_are_filtered_deduplicated_dated_and_categorized()
    {
        // Of the seven rows, three are dropped: the KB-named update, the child with a
        // ParentKeyName and the blank-named row. The two matching backup-agent rows then merge,
        // leaving three entries.
        var source = new FakeUninstallKeySource(new()
        {
            ["registry:HKLM64"] = new[]
            {
                new UninstallKeyRow { SubKeyName = "{6F1B5C6B-0D3E-4A53-9F0B-2C1A0E1B1C11}", DisplayName = "Veeam Agent", Publisher = "Veeam", DisplayVersion = "6.1", InstallDate = "20240131" },
                new UninstallKeyRow { SubKeyName = "KB5034441", DisplayName = "Security Update" },
                new UninstallKeyRow { SubKeyName = "child", DisplayName = "Office Proofing", ParentKeyName = "Office" },
                new UninstallKeyRow { SubKeyName = "blank", DisplayName = "  " },
            },
            ["registry:HKLM32"] = new[]
            {
                new UninstallKeyRow { SubKeyName = "veeam32", DisplayName = "Veeam Agent", Publisher = "Veeam", DisplayVersion = "6.1", InstallDate = "not a date" },
                new UninstallKeyRow { SubKeyName = "tv", DisplayName = "TeamViewer", InstallDate = "2023-05-06" },
                new UninstallKeyRow { SubKeyName = "rmm", DisplayName = "Datto RMM", Publisher = "Datto" },
            },
        }, "registry:HKCU");

        // The second constructor argument, registry:HKCU, has no rows in the dictionary and is the
        // source behind the one hive-error warning asserted last.
        var result = new SoftwareInventoryNormalizer(source).Collect();

        Assert.Equal(3, result.Entries.Count);
        var veeam = result.Entries.Single(e => e.Name == "Veeam Agent");
        Assert.Equal("x64", veeam.Architecture);
        // The merged entry keeps x64 from the 64-bit row and lists both sources in order. Its
        // unparsable 32-bit date is ignored in favour of the yyyyMMdd one.
        Assert.Equal("registry:HKLM64,registry:HKLM32", veeam.InventorySource);
        Assert.Equal(new DateTime(2024, 1, 31), veeam.InstallDate);
        Assert.Equal("Backup", veeam.Category);
        Assert.NotNull(veeam.ProductCode);
        var teamViewer = result.Entries.Single(e => e.Name == "TeamViewer");
        Assert.Equal("RemoteAccess", teamViewer.Category);
        Assert.Equal(new DateTime(2023, 5, 6), teamViewer.InstallDate);
        // A non-GUID subkey name gives no product code, while the dashed date still parses.
        Assert.Null(teamViewer.ProductCode);
        Assert.Equal("Rmm", result.Entries.Single(e => e.Name == "Datto RMM").Category);
        Assert.Equal("software_inventory_hive_error", Assert.Single(result.Warnings).Code);
    }
}
