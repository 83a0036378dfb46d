namespace PelbeNia.Scanner.Storage;

/// <summary>
/// Where session folders live: one root per privilege level, <c>PelbeNiaScanner/sessions</c> under
/// the machine-wide data folder for an elevated process and under the user's local data folder
/// otherwise, so an elevated and a standard run never share state.
/// </summary>
public static class SessionPaths
{
    private static string SessionsRoot(bool elevated)
    {
        // Create: off Windows GetFolderPath answers an empty string for a folder that does not
        // exist yet, as on a fresh machine.
        var dataFolder = Environment.GetFolderPath(
            elevated ? Environment.SpecialFolder.CommonApplicationData : Environment.SpecialFolder.LocalApplicationData,
            Environment.SpecialFolderOption.Create);
        return Path.Combine(dataFolder, "PelbeNiaScanner", "sessions");
    }

    /// <summary>Creates (when needed) and returns <c>&lt;root&gt;/&lt;scanSessionId&gt;</c>.</summary>
    public static string GetSessionDirectory(string scanSessionId, bool elevated)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(scanSessionId);
        return Directory.CreateDirectory(Path.Combine(SessionsRoot(elevated), scanSessionId)).FullName;
    }

    /// <summary>Removes the session folder with its contents; nothing happens when it is absent.</summary>
    public static void DeleteSessionDirectory(string scanSessionId, bool elevated)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(scanSessionId);
        var directory = Path.Combine(SessionsRoot(elevated), scanSessionId);
        if (Directory.Exists(directory))
        {
            Directory.Delete(directory, recursive: true);
        }
    }

    public static IReadOnlyList<string> EnumerateSessionDirectories(bool elevated)
    {
        var root = SessionsRoot(elevated);
        return Directory.Exists(root) ? Directory.GetDirectories(root) : Array.Empty<string>();
    }

    /// <summary>
    /// Deletes the session folders last written more than <paramref name="maximumAge"/> ago. A folder
    /// that cannot be deleted is left for the next start and does not stop the others.
    /// </summary>
    public static void SweepExpiredSessions(TimeSpan maximumAge, bool elevated)
    {
        var cutoff = DateTime.UtcNow - maximumAge;
        foreach (var directory in EnumerateSessionDirectories(elevated))
        {
            try
            {
                if (Directory.GetLastWriteTimeUtc(directory) < cutoff)
                {
                    Directory.Delete(directory, recursive: true);
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
            }
        }
    }
}
