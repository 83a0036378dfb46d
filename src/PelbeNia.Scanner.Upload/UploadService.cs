using System.Net.Http;
using PelbeNia.Scanner.Contracts.Api;
using PelbeNia.Scanner.Contracts.Api.Validation;
using PelbeNia.Scanner.Logging;

namespace PelbeNia.Scanner.Upload;

/// <summary>
/// Client-side <c>completeAssessmentUpload</c> orchestration: serializes the
/// <c>AssessmentData</c> exactly once via <see cref="UploadPayloadPreparer"/>, computes the
/// lowercase-hex SHA-256 hash over those exact bytes, generates a UUID v4 idempotency key unless
/// one is already being reused, validates the request locally
/// (<see cref="PayloadValidator"/>, <see cref="CompleteUploadRequestValidator"/>) before any
/// network call, and calls <c>CompleteUpload</c>.
///
/// <para>
/// A transport failure leaves the outcome unknown — the commit may already have happened
/// server-side — so it is reported as retryable with the same idempotency key and serialized
/// payload, for <see cref="UploadRecoveryCoordinator"/> to confirm or resend later. This service
/// never clears the upload token.
/// </para>
/// </summary>
public sealed class UploadService : IUploadService
{
    private const string ValidationFailedEventCode = "payload_invalid";
    private const string UploadFailedEventCode = "upload_failed";
    private const string UploadCompleteEventCode = "upload_complete";

    private readonly IScannerApiClient _apiClient;
    private readonly ISanitizedLogger _logger;

    public UploadService(IScannerApiClient apiClient, ISanitizedLogger logger)
    {
        _apiClient = apiClient ?? throw new ArgumentNullException(nameof(apiClient));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// Never throws for server rejections or transport failures; every outcome carries the key,
    /// hash and bytes used, so callers can persist them.
    /// </summary>
    public async Task<UploadOutcome> UploadAsync(UploadRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);

        // Prepared before validation so that even a validation failure reports the key and bytes.
        var prepared = UploadPayloadPreparer.Prepare(
            request.AssessmentData,
            request.ExistingIdempotencyKey);
        var idempotencyKey = prepared.IdempotencyKey;
        var serializedBytes = prepared.SerializedAssessmentDataUtf8;
        var contentHash = prepared.ContentHash;

        var localValidation = PayloadValidator.Validate(request.AssessmentData);
        if (!localValidation.IsValid)
        {
            var reason = string.Join(" ", localValidation.Errors);
            _logger.Error(nameof(UploadService), ValidationFailedEventCode, reason, request.ScanSessionId);
            return BuildOutcome(success: false, retryRequired: false, alreadyProcessed: false, receiptId: null, reason, idempotencyKey, contentHash, serializedBytes);
        }

        var completeRequest = new CompleteUploadRequest
        {
            DeviceSessionId = request.DeviceSessionId,
            UploadToken = request.UploadToken,
            IdempotencyKey = idempotencyKey,
            ContentHash = contentHash,
            AssessmentData = request.AssessmentData,
        };

        var contractValidation = CompleteUploadRequestValidator.Validate(completeRequest);
        if (!contractValidation.IsValid)
        {
            var reason = string.Join(" ", contractValidation.Errors);
            _logger.Error(nameof(UploadService), ValidationFailedEventCode, reason, request.ScanSessionId);
            return BuildOutcome(success: false, retryRequired: false, alreadyProcessed: false, receiptId: null, reason, idempotencyKey, contentHash, serializedBytes);
        }

        try
        {
            // AlreadyProcessed still counts as success: the server recognized the idempotency key
            // from an earlier commit.
            var response = await _apiClient.CompleteUploadAsync(completeRequest, cancellationToken).ConfigureAwait(false);

            _logger.Info(
                nameof(UploadService),
                UploadCompleteEventCode,
                response.AlreadyProcessed
                    ? $"Idempotent retry confirmed, receipt {response.ReceiptId}."
                    : $"Upload confirmed, receipt {response.ReceiptId}.",
                request.ScanSessionId);

            return BuildOutcome(
                success: true,
                retryRequired: false,
                alreadyProcessed: response.AlreadyProcessed,
                receiptId: response.ReceiptId,
                failureReason: null,
                idempotencyKey,
                contentHash,
                serializedBytes);
        }
        catch (ScannerApiException ex)
        {
            // Any API rejection not matched by a known message substring defaults to retryable.
            var transient = LooksRetryable(ex);
            _logger.Error(nameof(UploadService), UploadFailedEventCode, $"completeAssessmentUpload rejected: {ex.Message}", request.ScanSessionId, ex);

            return BuildOutcome(
                success: false,
                retryRequired: transient,
                alreadyProcessed: false,
                receiptId: null,
                failureReason: ex.Message,
                idempotencyKey,
                contentHash,
                serializedBytes);
        }
        catch (Exception ex) when (IsTransportFailure(ex, cancellationToken))
        {
            // Outcome is unknown here — reported as retryable so the same key and bytes can be
            // confirmed or resent later.
            _logger.Warn(nameof(UploadService), UploadFailedEventCode, $"completeAssessmentUpload transport failure, outcome unknown: {ex.Message}", request.ScanSessionId);

            return BuildOutcome(
                success: false,
                retryRequired: true,
                alreadyProcessed: false,
                receiptId: null,
                failureReason: ex.Message,
                idempotencyKey,
                contentHash,
                serializedBytes);
        }
    }

    // Substrings of ScannerApiException.Message that mark a rejection retrying the same payload
    // cannot fix.
    private static readonly string[] NonRetryableErrorSubstrings =
    [
        // Missing upload token.
        "Missing upload token",
        // Payload was not a JSON object.
        "must be a valid JSON object",
        // Schema validation failed — retrying the same payload cannot succeed.
        "failed v1 schema validation",
        // Upload token expired — a new session must be claimed instead.
        "Upload token expired",
        // Token will not become valid again without a fresh claim.
        "Invalid upload token or session not active",
    ];

    private static bool LooksRetryable(ScannerApiException ex)
    {
        foreach (var needle in NonRetryableErrorSubstrings)
        {
            // Matching is case-insensitive, on the message text only, so a server wording change
            // makes that rejection retryable.
            if (ex.Message.Contains(needle, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
        }
        return true;
    }

    private static bool IsTransportFailure(Exception ex, CancellationToken callerToken)
    {
        var isHttpException = ex is HttpRequestException;
        var isTimeoutException = ex is TaskCanceledException // also how HttpClient.Timeout surfaces
            || ex is OperationCanceledException;

        // A timeout raises OperationCanceledException without the caller's token being cancelled;
        // that case alone is treated as a transport failure.
        return isHttpException || (isTimeoutException && !callerToken.IsCancellationRequested);
    }

    private static UploadOutcome BuildOutcome(
        bool success,
        bool retryRequired,
        bool alreadyProcessed,
        string? receiptId,
        string? failureReason,
        string idempotencyKey,
        string contentHash,
        byte[] serializedBytes)
    {
        return new UploadOutcome
        {
            Success = success,
            RetryRequired = retryRequired,
            AlreadyProcessed = alreadyProcessed,
            ReceiptId = receiptId,
            FailureReason = failureReason,
            IdempotencyKey = idempotencyKey,
            ContentHash = contentHash,
            SerializedAssessmentDataUtf8 = serializedBytes,
        };
    }
}
