using PelbeNia.Scanner.Contracts.Collectors;
using PelbeNia.Scanner.Contracts.Session;

namespace PelbeNia.Scanner.Collectors.Pii;

/// <summary>
/// Filename-only PII discovery: given an explicit, technician-supplied list of folders
/// ("allow-listed roots"), enumerates file/folder NAMES (and metadata — size, extension,
/// last-modified date) only, matching a fixed category term list case-insensitively
/// against each name. <b>Never</b> opens, reads, hashes, copies, moves, modifies, or
/// otherwise inspects file CONTENT — a filename match is only a signal that a folder is
/// worth a human's attention, nothing else. Never performs a full-disk walk and never
/// touches any path outside the supplied allow-list (every enumerated entry is
/// independently re-checked to still be under the allow-listed root after resolving it
/// to an absolute path, and reparse points/symlinks are explicitly skipped rather than
/// followed). Disabled by default: both an explicit enable flag AND at least one
/// non-blank allow-listed folder path are required to do anything at all — emits an
/// explicit "not run" shape otherwise, never a fabricated zero-match result.
/// </summary>
public sealed class PiiDiscoveryCollector : CollectorBase
{
    /// <summary>Default cap on total filesystem entries enumerated (files + folders) across all allow-listed roots combined. Overridable via the constructor.</summary>
    public const int DefaultMaxFilesEnumerated = 50_000;

    // Category term list (case-insensitive, `OrdinalIgnoreCase` substring match against
    // the NAME portion only — never against a full path, so a sensitive term in a
    // caller-supplied folder's own directory name, e.g. a prefix below the allow-listed
    // root, can never cause that root's own contents to be reported as a "match" for an
    // unrelated filename). Order is the priority used when a single name matches more
    // than one term (first match wins).
    private static readonly IReadOnlyList<string> SensitiveTerms =
    [
        "Social Security",
        "SSN",
        "Payroll",
        "Tax Return",
        "W-2",
        "W2",
        "Patient",
        "Medical",
        "Background Check",
        "Credit Card",
        "Driver License",
        "Banking",
        "ACH",
        "Employee Records",
    ];

    private readonly bool _enabled;
    private readonly IReadOnlyList<string> _allowedFolders;
    private readonly int _maxFilesEnumerated;

    /// <summary>
    /// The parameterless form is the disabled default: with no enable flag and no folders,
    /// CollectAsync always returns the "not run" shape.
    /// </summary>
    public PiiDiscoveryCollector() : this(enabled: false, allowedFolders: [])
    {
    }

    public PiiDiscoveryCollector(bool enabled, IReadOnlyList<string> allowedFolders, int maxFilesEnumerated = DefaultMaxFilesEnumerated)
    {
        _enabled = enabled;
        // Null becomes empty, and blank entries are dropped before counting, so a list holding
        // only whitespace counts as zero folders and the scan does not run.
        _allowedFolders = (allowedFolders ?? [])
            .Where(f => !string.IsNullOrWhiteSpace(f))
            .Select(f => f.Trim())
            .ToArray();
        // Zero or a negative cap falls back to the default of 50,000 rather than meaning "no
        // limit" or "enumerate nothing".
        _maxFilesEnumerated = maxFilesEnumerated > 0 ? maxFilesEnumerated : DefaultMaxFilesEnumerated;
    }

    public override ICollectorMetadata Metadata { get; } = new PiiDiscoveryCollectorMetadata();

    /// <summary>The configured maximum total filesystem entries (files + folders) enumerated across all allow-listed roots combined.</summary>
    public int MaxFilesEnumerated => _maxFilesEnumerated;

    protected override Task<CollectorOutcome> CollectAsync(ScanContext context)
    {
        // The disabled flag is checked first, so a disabled scan with no folders reports the
        // disabled reason, not the missing-folders one.
        if (!_enabled || _allowedFolders.Count == 0)
        {
            var notRunReason = !_enabled
                ? "Filename-only PII discovery is disabled by default and was not explicitly enabled for this scan."
                : "Filename-only PII discovery was enabled but no allow-listed folders were configured, so no folders were searched.";
            // A skipped scan still returns Success with Enabled = false and a NotRunReason, so
            // consumers can tell "not run" apart from "ran and found nothing".
            return Task.FromResult(CollectorOutcome.Success(new PiiDiscoveryInventory
            {
                Enabled = false,
                AllowedFolderCount = _allowedFolders.Count,
                TotalFoldersSearched = 0,
                TotalFilesEnumerated = 0,
                Matches = [],
                NotRunReason = notRunReason,
                TruncatedDueToLimit = false,
                ScanCompletedAt = DateTimeOffset.UtcNow,
            }));
        }

        return CollectEnabledAsync(context);
    }

    private Task<CollectorOutcome> CollectEnabledAsync(ScanContext context)
    {
        // Deliberately synchronous file enumeration under the single async signature
        // CollectorBase requires — file enumeration here (a handful of caller-supplied
        // allow-listed folders, bounded by the file-count cap) is small/local/bounded
        // and never a throughput concern worth the complexity of an async API wrapper.
        var ct = context.CancellationToken;
        var warnings = new List<CollectorWarning>();
        var matches = new List<PiiMatch>();
        var totalFoldersSearched = 0;
        var totalFilesEnumerated = 0;
        var truncated = false;

        // Roots are searched in configured order and the cap is shared, so an early large root can
        // leave later roots unsearched. The loop runs once past the last root, so a cancellation
        // during the last root's walk still adds the cancellation warning.
        for (var rootIndex = 0; rootIndex <= _allowedFolders.Count; rootIndex++)
        {
            if (ct.IsCancellationRequested)
            {
                warnings.Add(new CollectorWarning
                {
                    Code = "pii_scan_cancelled",
                    Message = "Scan was cancelled before all allow-listed folders could be searched; matches found so far are still reported.",
                });
                break;
            }

            // Checked after the cancellation test, so a cancelled scan that is also truncated adds
            // the cancellation warning as well.
            if (truncated || rootIndex == _allowedFolders.Count)
            {
                break;
            }

            // Reports name the root only by position (AllowedRoot1, AllowedRoot2, ...) so the
            // configured path never appears in matches.
            var rootLabel = $"AllowedRoot{rootIndex + 1}";
            string fullRoot;
            try
            {
                // Trailing separators are removed so "C:\Data\" and "C:\Data" give the same root
                // for IsUnderRoot and relative paths; a drive root such as "C:\" keeps its separator.
                fullRoot = Path.TrimEndingDirectorySeparator(Path.GetFullPath(_allowedFolders[rootIndex]));
            }
            catch (Exception ex) when (ex is ArgumentException or PathTooLongException or NotSupportedException)
            {
                warnings.Add(new CollectorWarning
                {
                    Code = "pii_allowed_folder_invalid",
                    Message = $"Allow-listed folder #{rootIndex + 1} path is invalid and was skipped: {ex.GetType().Name}.",
                });
                continue;
            }

            if (!Directory.Exists(fullRoot))
            {
                warnings.Add(new CollectorWarning
                {
                    Code = "pii_allowed_folder_missing",
                    Message = $"Allow-listed folder #{rootIndex + 1} does not exist and was skipped.",
                });
                continue;
            }

            try
            {
                // The counters and the truncated flag are passed by ref, so they carry across
                // roots and recursion levels.
                WalkDirectory(
                    root: fullRoot,
                    currentDirectory: fullRoot,
                    rootLabel,
                    matches,
                    warnings,
                    ref totalFoldersSearched,
                    ref totalFilesEnumerated,
                    _maxFilesEnumerated,
                    ref truncated,
                    ct);
            }
            catch (Exception ex)
            {
                warnings.Add(new CollectorWarning
                {
                    Code = "pii_allowed_folder_scan_failed",
                    Message = $"Scanning allow-listed folder #{rootIndex + 1} failed: {ex.GetType().Name}: {ex.Message}",
                });
            }
        }

        if (truncated)
        {
            warnings.Add(new CollectorWarning
            {
                Code = "pii_scan_truncated",
                Message = $"Filename enumeration stopped after reaching the configured cap of {_maxFilesEnumerated} files; some allow-listed folders/subfolders may not have been fully searched.",
            });
        }

        var inventory = new PiiDiscoveryInventory
        {
            Enabled = true,
            AllowedFolderCount = _allowedFolders.Count,
            TotalFoldersSearched = totalFoldersSearched,
            TotalFilesEnumerated = totalFilesEnumerated,
            Matches = matches,
            NotRunReason = null,
            TruncatedDueToLimit = truncated,
            ScanCompletedAt = DateTimeOffset.UtcNow,
        };

        // Any warning, including skipped reparse points or unreadable folders, turns the outcome
        // into WithWarnings even when the scan covered everything.
        return Task.FromResult(warnings.Count > 0 ? CollectorOutcome.WithWarnings(inventory, warnings) : CollectorOutcome.Success(inventory));
    }

    private static void WalkDirectory(
        string root,
        string currentDirectory,
        string rootLabel,
        List<PiiMatch> matches,
        List<CollectorWarning> warnings,
        ref int foldersSearched,
        ref int filesEnumerated,
        int maxFilesEnumerated,
        ref bool truncated,
        CancellationToken ct)
    {
        if (ct.IsCancellationRequested || truncated)
        {
            return;
        }

        // Counted on entry, before reading, so a folder whose listing fails still counts as
        // searched.
        foldersSearched++;

        string[] files;
        try
        {
            files = Directory.GetFiles(currentDirectory);
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException or System.Security.SecurityException)
        {
            warnings.Add(new CollectorWarning
            {
                Code = "pii_folder_unreadable",
                Message = $"Could not enumerate files in one folder under {rootLabel}: {ex.GetType().Name}.",
            });
            // An unreadable file list does not stop the walk; subfolders are still tried below.
            files = [];
        }

        foreach (var filePath in files)
        {
            if (truncated)
            {
                break;
            }

            // The cap counts only files, not folders. With a cap of 3, the fourth file sets
            // truncated and is not counted, so TotalFilesEnumerated stops at 3.
            if (filesEnumerated >= maxFilesEnumerated)
            {
                truncated = true;
                break;
            }

            // Counted before the root and reparse checks, so skipped entries still use up the cap.
            filesEnumerated++;

            try
            {
                var fullPath = Path.GetFullPath(filePath);
                if (!IsUnderRoot(fullPath, root))
                {
                    continue;
                }

                if (IsReparsePoint(fullPath))
                {
                    warnings.Add(new CollectorWarning
                    {
                        Code = "reparse_point_skipped",
                        Message = $"Skipped a file under {rootLabel} because it is a reparse point (symlink) rather than a plain file — its target is never followed or reported.",
                    });
                    continue;
                }

                var fileName = Path.GetFileName(fullPath);
                // Matches against the file name only. SensitiveTerms order decides the reported
                // term: "SSN_Payroll.xlsx" reports "SSN". Short terms such as "ACH" or "W2" also
                // match inside longer words.
                var matchedTerm = SensitiveTerms.FirstOrDefault(term => fileName.Contains(term, StringComparison.OrdinalIgnoreCase));
                if (matchedTerm is null)
                {
                    continue;
                }

                var info = new FileInfo(fullPath);
                // Separators are normalized to '/' so the relative path reads the same whatever
                // the host separator is.
                var relative = Path.GetRelativePath(root, fullPath).Replace(Path.DirectorySeparatorChar, '/');
                matches.Add(new PiiMatch
                {
                    PathCategory = rootLabel,
                    SanitizedRelativePath = relative,
                    FileName = fileName,
                    Extension = info.Extension,
                    SizeBytes = info.Length,
                    LastModifiedUtc = info.LastWriteTimeUtc,
                    MatchReason = $"Filename contains sensitive term \"{matchedTerm}\"",
                });
            }
            catch (Exception ex)
            {
                warnings.Add(new CollectorWarning
                {
                    Code = "pii_file_metadata_unavailable",
                    Message = $"Could not read metadata for one file under {rootLabel}: {ex.GetType().Name}.",
                });
            }
        }

        // Once the cap is hit, subfolders are not listed at all, which avoids reading directory
        // listings nobody will use.
        if (truncated)
        {
            return;
        }

        string[] subDirectories;
        try
        {
            subDirectories = Directory.GetDirectories(currentDirectory);
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException or System.Security.SecurityException)
        {
            warnings.Add(new CollectorWarning
            {
                Code = "pii_folder_unreadable",
                Message = $"Could not enumerate subfolders in one folder under {rootLabel}: {ex.GetType().Name}.",
            });
            // When subfolders can't be listed this branch ends, but files already read here stay
            // counted and matched.
            return;
        }

        foreach (var subDirectory in subDirectories)
        {
            if (ct.IsCancellationRequested || truncated)
            {
                break;
            }

            try
            {
                var fullSub = Path.GetFullPath(subDirectory);
                if (!IsUnderRoot(fullSub, root))
                {
                    continue;
                }

                // Checked before recursing so junctions and symlinked folders are never descended,
                // which also prevents cycles.
                if (IsReparsePoint(fullSub))
                {
                    warnings.Add(new CollectorWarning
                    {
                        Code = "reparse_point_skipped",
                        Message = $"Skipped a subfolder under {rootLabel} because it is a reparse point (directory junction/symlink) — descent never follows it, so nothing under whatever it actually points at is ever enumerated or reported.",
                    });
                    continue;
                }

                // Recursion depth follows folder nesting depth, with no separate depth limit.
                WalkDirectory(root, fullSub, rootLabel, matches, warnings, ref foldersSearched, ref filesEnumerated, maxFilesEnumerated, ref truncated, ct);
            }
            catch (Exception ex)
            {
                warnings.Add(new CollectorWarning
                {
                    Code = "pii_folder_unreadable",
                    Message = $"Could not descend into one subfolder under {rootLabel}: {ex.GetType().Name}.",
                });
            }
        }
    }

    private static bool IsUnderRoot(string fullPath, string root)
    {
        // Belt and suspenders: every enumerated entry must still resolve to a path that
        // is the allow-listed root itself or nested strictly somewhere beneath it — never
        // a sibling or a parent that merely shares a common name prefix (e.g. root "C:\\Data"
        // must not accept "C:\\DataExtra\\file.txt").
        if (fullPath.Equals(root, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // Adding the separator makes prefix matching respect folder boundaries, as in the
        // Data/DataExtra example above.
        var rootWithSeparator = root.EndsWith(Path.DirectorySeparatorChar) ? root : root + Path.DirectorySeparatorChar;
        return fullPath.StartsWith(rootWithSeparator, StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsReparsePoint(string path)
    {
        // Can throw if the entry disappears; callers run it inside their own try blocks.
        var attributes = File.GetAttributes(path);
        return (attributes & FileAttributes.ReparsePoint) == FileAttributes.ReparsePoint;
    }
}

public sealed class PiiDiscoveryCollectorMetadata : ICollectorMetadata
{
    public string CollectorName => "PiiDiscovery";

    public string CollectorVersion => "1.0.0";

    public bool RequiresAdmin => false;

    public bool BenefitsFromAdmin => false;

    public bool StandardUserSupported => true;

    public string CleanupRequirements => "None — read-only filename/metadata enumeration only; no file is ever opened, no content is read, no hash is computed, nothing is written or modified.";

    public ScanScope Scope => ScanScope.Device;

    public IReadOnlyList<string> SupportedOperatingSystems { get; } =
    [
        "Windows 10",
        "Windows 11",
        "Windows Server 2016",
        "Windows Server 2019",
        "Windows Server 2022",
        "Windows Server 2025",
    ];

    public TimeSpan ExpectedDuration { get; } = TimeSpan.FromSeconds(15);

    public IReadOnlyList<string> RequiredPermissions { get; } =
    [
        "Enumerate file and folder names/metadata (name, size, last-modified date — never content) within an explicit, technician-supplied allow-list of folders. Never a full-disk walk, never any path outside the supplied allow-list. Standard user, read-only, no special permission beyond ordinary filesystem read access to those specific folders.",
    ];

    public IReadOnlyList<string> PotentialEdrSensitiveActions { get; } =
    [
        "Recursive folder enumeration across every file under the allow-listed folders in a short time window — some EDR/DLP file-activity monitors flag rapid directory-enumeration bursts even though this is strictly metadata-only (no file is ever opened or read) and strictly scoped to caller-supplied folders.",
    ];

    public IReadOnlyList<string> Dependencies { get; } = [];

    public IReadOnlyList<string> DataReturned { get; } =
    [
        nameof(PiiDiscoveryInventory.Enabled),
        nameof(PiiDiscoveryInventory.AllowedFolderCount),
        nameof(PiiDiscoveryInventory.TotalFoldersSearched),
        nameof(PiiDiscoveryInventory.TotalFilesEnumerated),
        nameof(PiiDiscoveryInventory.Matches),
        nameof(PiiDiscoveryInventory.NotRunReason),
        nameof(PiiDiscoveryInventory.TruncatedDueToLimit),
        nameof(PiiDiscoveryInventory.ScanCompletedAt),
    ];
}
