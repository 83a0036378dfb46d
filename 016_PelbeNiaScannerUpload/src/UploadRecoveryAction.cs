namespace PelbeNia.Scanner.Upload;

/// <summary>
/// Identifies the startup recovery decision for a durable upload session directory.
/// </summary>
public enum UploadRecoveryAction
{
    /// <summary>
    /// The session directory is already in a terminal <c>Completed</c> state and should be left
    /// untouched by startup recovery.
    /// </summary>
    AlreadyComplete = 0,

    /// <summary>
    /// The session has not reached a terminal state yet and should continue with the normal upload
    /// request/upload flow using freshly requested deployment data.
    /// </summary>
    RetryUpload = 1,

    /// <summary>
    /// The session was left in an in-flight or uncertain upload state and should be reclaimed
    /// locally before requesting a new upload token.
    /// </summary>
    ReclaimSession = 2,
}
