namespace PelbeNia.Scanner.Contracts.Api.Validation;

/// <summary>
/// The rules the backend applies to a <see cref="CompleteUploadRequest"/> before reading it.
/// </summary>
public static class CompleteUploadRequestValidator
{
    public static ValidationResult Validate(CompleteUploadRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        var errors = new List<string>();
        if (string.IsNullOrWhiteSpace(request.UploadToken)) errors.Add("upload_token is required.");
        if (string.IsNullOrWhiteSpace(request.IdempotencyKey)) errors.Add("idempotency_key is required.");
        if (string.IsNullOrWhiteSpace(request.ContentHash)) errors.Add("content_hash is required.");
        if (request.AssessmentData is null) errors.Add("assessment_data is required.");
        return errors.Count == 0 ? ValidationResult.Valid : ValidationResult.Invalid(errors.ToArray());
    }
}

/// <summary>
/// The rules the backend applies to a <see cref="GetUploadStatusRequest"/>: a scan session id and
/// exactly one credential.
/// </summary>
public static class GetUploadStatusRequestValidator
{
    public static ValidationResult Validate(GetUploadStatusRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        var errors = new List<string>();
        if (string.IsNullOrWhiteSpace(request.ScanSessionId)) errors.Add("scan_session_id is required.");
        if (string.IsNullOrWhiteSpace(request.UploadToken) == string.IsNullOrWhiteSpace(request.ReceiptId))
        {
            errors.Add("exactly one of upload_token and receipt_id is required.");
        }
        return errors.Count == 0 ? ValidationResult.Valid : ValidationResult.Invalid(errors.ToArray());
    }
}
