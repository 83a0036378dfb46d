/*
 * Runs PiiDiscoveryCollector over a temporary folder tree that is created per test and deleted in
 * Dispose. It checks name matching, the disabled shape, the file cap and a drive root used as an
 * allowed folder. Every file holds the same filler text, so only their names tell them apart.
 */
using PelbeNia.Scanner.Collectors.Pii;
using PelbeNia.Scanner.Contracts.Collectors;
using PelbeNia.Scanner.Tests.Support;

namespace PelbeNia.Scanner.Tests.Collectors;

public sealed class PiiDiscoveryCollectorTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("pii-").FullName;

    public void Dispose() => Directory.Delete(_root, recursive: true);

    private void Touch(string relativePath)
    {
        var path = Path.Combine(_root, relativePath);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, "content is never read");
    }

    [Fact]
    public async Task A_matching_file_name_is_reported_by_relative_path_and_term()
    {
        // Only the first file's name holds a matched term; the other is still counted, giving two
        // files enumerated.
        Touch("hr/Payroll 2024.xlsx");
        Touch("notes.txt");

        var result = await new PiiDiscoveryCollector(true, new[] { _root }).RunAsync(TestContexts.Device());

        Assert.Equal(CollectorStatus.Completed, result.Status);
        var inventory = Assert.IsType<PiiDiscoveryInventory>(result.Data);
        var match = Assert.Single(inventory.Matches);
        // The path is reported relative to the allowed root with forward slashes, and the root
        // itself appears only as the category AllowedRoot1.
        Assert.Equal("hr/Payroll 2024.xlsx", match.SanitizedRelativePath);
        Assert.Equal("AllowedRoot1", match.PathCategory);
        Assert.Contains("\"Payroll\"", match.MatchReason);
        Assert.Equal(2, inventory.TotalFilesEnumerated);
    }

    [Fact]
    public async Task Disabled_collector_returns_the_not_run_shape()
    {
        Touch("SSN list.csv");

        // The parameterless constructor leaves the collector disabled, so even a file whose name
        // would match yields no matches, only a not-run reason.
        var result = await new PiiDiscoveryCollector().RunAsync(TestContexts.Device());

        var inventory = Assert.IsType<PiiDiscoveryInventory>(result.Data);
        Assert.False(inventory.Enabled);
        Assert.NotNull(inventory.NotRunReason);
        Assert.Empty(inventory.Matches);
    }

    [Fact]
    public async Task The_file_cap_truncates_with_a_warning()
    {
        Touch("a.txt");
        Touch("b.txt");
        Touch("c.txt");

        // Three files against a cap of 2: enumeration stops at two, marks the inventory truncated
        // and lowers the status to CompletedWithWarnings.
        var result = await new PiiDiscoveryCollector(true, new[] { _root }, maxFilesEnumerated: 2).RunAsync(TestContexts.Device());

        Assert.Equal(CollectorStatus.CompletedWithWarnings, result.Status);
        var inventory = Assert.IsType<PiiDiscoveryInventory>(result.Data);
        Assert.True(inventory.TruncatedDueToLimit);
        Assert.Equal(2, inventory.TotalFilesEnumerated);
        Assert.Contains(result.Warnings, w => w.Code == "pii_scan_truncated");
    }

    [Fact]
    public async Task A_drive_root_is_searched_as_the_root_itself()
    {
        var driveRoot = Path.GetPathRoot(_root)!;

        // The root of the temp folder's drive is passed as an allowed folder, and a cap of one
        // file bounds how much of the drive is walked.
        var result = await new PiiDiscoveryCollector(true, new[] { driveRoot }, maxFilesEnumerated: 1).RunAsync(TestContexts.Device());

        var inventory = Assert.IsType<PiiDiscoveryInventory>(result.Data);
        Assert.DoesNotContain(result.Warnings, w => w.Code == "pii_allowed_folder_missing");
        Assert.True(inventory.TotalFoldersSearched >= 1);
    }
}
