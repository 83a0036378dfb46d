using System.Security.Cryptography;
using System.Text.Json;
using PelbeNia.Scanner.Contracts.Api.Json;

namespace PelbeNia.Scanner.Storage;

/// <summary>
/// Keeps a session's upload token and its expiry in one file of the session folder, protected with
/// DPAPI for the current user, so a later start can confirm or resend an interrupted upload. Off
/// Windows a stand-in keeps it unencrypted in an owner-only file instead.
/// </summary>
public sealed class ProtectedTokenStore
{
    private const string TokenFileName = "upload_token.bin";

    public void Save(string sessionDirectory, string token, DateTimeOffset expiresAt)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(token);
        var path = Path.Combine(sessionDirectory, TokenFileName);
        var plain = JsonSerializer.SerializeToUtf8Bytes(new StoredToken(token, expiresAt), ScannerJsonOptions.Default);
        if (OperatingSystem.IsWindows())
        {
            File.WriteAllBytes(path, ProtectedData.Protect(plain, optionalEntropy: null, DataProtectionScope.CurrentUser));
            return;
        }

        // Stand-in for DPAPI, which exists only on Windows: the token is stored unencrypted in a
        // file that only its owner may read or write. This is not protection on DPAPI's level.
        using var stream = new FileStream(path, new FileStreamOptions
        {
            Mode = FileMode.Create,
            Access = FileAccess.Write,
            UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite,
        });
        stream.Write(plain);
    }

    /// <summary>The token while <paramref name="now"/> is before its expiry; null when absent, expired or unreadable.</summary>
    public string? LoadIfValid(string sessionDirectory, DateTimeOffset now)
    {
        try
        {
            var bytes = File.ReadAllBytes(Path.Combine(sessionDirectory, TokenFileName));
            var plain = OperatingSystem.IsWindows()
                ? ProtectedData.Unprotect(bytes, optionalEntropy: null, DataProtectionScope.CurrentUser)
                : bytes;
            var stored = JsonSerializer.Deserialize<StoredToken>(plain, ScannerJsonOptions.Default);
            return stored is not null && now < stored.ExpiresAt ? stored.Token : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicException or JsonException)
        {
            return null;
        }
    }

    public void Delete(string sessionDirectory)
    {
        var path = Path.Combine(sessionDirectory, TokenFileName);
        if (File.Exists(path))
        {
            File.Delete(path);
        }
    }

    private sealed record StoredToken(string Token, DateTimeOffset ExpiresAt);
}
