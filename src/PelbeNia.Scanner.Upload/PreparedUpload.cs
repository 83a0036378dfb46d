namespace PelbeNia.Scanner.Upload;

/// <summary>
/// Pre-serialized upload payload ready for POST.
/// </summary>
/// <param name="IdempotencyKey">Key identifying this upload payload.</param>
/// <param name="ContentHash">Hash of the assessment data contents.</param>
/// <param name="SerializedAssessmentDataUtf8">The exact byte sequence the HTTP POST will send.</param>
public sealed record PreparedUpload(
    string IdempotencyKey,
    string ContentHash,
    byte[] SerializedAssessmentDataUtf8);
