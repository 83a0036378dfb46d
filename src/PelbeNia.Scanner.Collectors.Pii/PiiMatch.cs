/*
 * One file whose name contained a sensitive term, described by metadata only.
 */
namespace PelbeNia.Scanner.Collectors.Pii;

public sealed class PiiMatch
{
    /// <summary>
    /// A label such as AllowedRoot1, never the root's real path.
    /// </summary>
    public required string PathCategory { get; init; }

    public required string SanitizedRelativePath { get; init; }

    public required string FileName { get; init; }

    public required string Extension { get; init; }

    public required long SizeBytes { get; init; }

    public required DateTimeOffset LastModifiedUtc { get; init; }

    public required string MatchReason { get; init; }
}
