using PelbeNia.Scanner.Storage;

namespace PelbeNia.Scanner.Upload;

/// <summary>
/// Real-filesystem <see cref="ISessionDirectoryProvider"/> backed by
/// <see cref="SessionPaths"/>, tied to a specific process privilege level.
/// </summary>
public sealed class ProductionSessionDirectoryProvider : ISessionDirectoryProvider
{
    private readonly bool _runningElevated;

    /// <summary>
    /// The privilege flag is fixed per instance, so elevated and non-elevated processes each see
    /// only the session directories SessionPaths gives for their own level.
    /// </summary>
    public ProductionSessionDirectoryProvider(bool runningElevated)
    {
        _runningElevated = runningElevated;
    }

    public IReadOnlyList<string> EnumerateSessionDirectories()
    {
        return SessionPaths.EnumerateSessionDirectories(_runningElevated);
    }

    public void DeleteSessionDirectory(string scanSessionId)
    {
        SessionPaths.DeleteSessionDirectory(scanSessionId, _runningElevated);
    }
}
