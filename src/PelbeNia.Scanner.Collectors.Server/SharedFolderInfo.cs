namespace PelbeNia.Scanner.Collectors.Server;

/// <summary>
/// A single shared folder reported by <c>Win32_Share</c> — names/path/description only.
/// </summary>
public sealed class SharedFolderInfo
{
    /// <summary>Share name.</summary>
    public string? Name { get; init; }

    /// <summary>Shared folder path.</summary>
    public string? Path { get; init; }

    /// <summary>Share description/comment, when present.</summary>
    public string? Description { get; init; }
}
