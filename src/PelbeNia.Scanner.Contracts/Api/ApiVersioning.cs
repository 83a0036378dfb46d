/*
 * Defines scanner compatibility results, release channels and the snake_case error-code strings
 * the API uses for session, version, device-code, authorization, grant and rate-limit failures.
 */
namespace PelbeNia.Scanner.Contracts.Api;

public enum ScannerCompatibilityStatus
{
    Supported,
    Unsupported
}

public enum ReleaseChannel
{
    Development,
    Testing,
    Production
}

/// <summary>
/// Compare these as exact strings; they are not enums, so the JSON enum converter does not apply to
/// them.
/// </summary>
public static class ScannerErrorCodes
{
    public const string SessionNotFound = "session_not_found";
    public const string ScannerVersionUnsupported = "scanner_version_unsupported";
    public const string SchemaVersionUnsupported = "schema_version_unsupported";
    public const string DeviceCodeInvalid = "device_code_invalid";
    public const string AuthorizationDenied = "authorization_denied";
    public const string SessionExpired = "session_expired";
    public const string GrantNotReady = "grant_not_ready";
    public const string GrantNotFound = "grant_not_found";
    public const string RateLimited = "rate_limited";
}
