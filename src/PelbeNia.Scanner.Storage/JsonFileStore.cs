using System.Text.Json;
using PelbeNia.Scanner.Contracts.Api.Json;

namespace PelbeNia.Scanner.Storage;

/// <summary>
/// Reads and writes one JSON state file with <see cref="ScannerJsonOptions.Default"/>. A save goes
/// through a temporary file in the same folder that then replaces the target, so a crash leaves
/// either the old file or the new one, never half of one.
/// </summary>
public static class JsonFileStore
{
    /// <summary>The stored value, or null when the file does not exist.</summary>
    public static T? Load<T>(string path)
        where T : class
    {
        if (!File.Exists(path))
        {
            return null;
        }

        using var stream = File.OpenRead(path);
        return JsonSerializer.Deserialize<T>(stream, ScannerJsonOptions.Default);
    }

    public static void Save<T>(string path, T value)
    {
        var directory = Path.GetDirectoryName(Path.GetFullPath(path))!;
        Directory.CreateDirectory(directory);
        var temporaryPath = Path.Combine(directory, $".{Path.GetFileName(path)}.{Guid.NewGuid():N}.tmp");
        try
        {
            using (var stream = new FileStream(temporaryPath, FileMode.CreateNew, FileAccess.Write))
            {
                JsonSerializer.Serialize(stream, value, ScannerJsonOptions.Default);
                // Flushed to disk before the rename, so the replaced file is never an empty shell.
                stream.Flush(flushToDisk: true);
            }

            File.Move(temporaryPath, path, overwrite: true);
        }
        finally
        {
            // Only left behind when the write or the move failed.
            File.Delete(temporaryPath);
        }
    }
}
