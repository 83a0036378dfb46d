/*
 * Status enums for device-authorization sessions, pairing sessions and upload processing, plus the
 * production host and API base URL constants.
 */
namespace PelbeNia.Scanner.Contracts.Api;

public enum DeviceSessionStatus
{
    AuthorizationPending,
    Authorized
}

public enum SessionStatus
{
    Pending,
    Paired,
    AssessmentUploaded,
    Expired
}

public enum ProcessingStatus
{
    Processed,
    AwaitingUpload
}

public static class ScannerApiHost
{
    public const string ProductionHost = "app.scanner-portal.example";

    /// <summary>
    /// Embeds ProductionHost, so change both together.
    /// </summary>
    public const string ProductionApiBaseUrl = "https://app.scanner-portal.example/functions";
}
