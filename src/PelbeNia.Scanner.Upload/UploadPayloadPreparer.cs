using System.Security.Cryptography;
using System.Text.Json;
using PelbeNia.Scanner.Contracts.Api.Json;
using PelbeNia.Scanner.Contracts.Payload;

namespace PelbeNia.Scanner.Upload;

/// <summary>
/// Serialization + idempotency-key + content-hash derivation for one upload attempt. Split from
/// <see cref="UploadService"/> so both a fresh (<see cref="UploadService"/>) and a restart-
/// recovered (<see cref="UploadRecoveryCoordinator"/>) attempt produce byte-identical inputs for
/// the same <paramref name="assessmentData"/> + existing idempotency key.
/// </summary>
public static class UploadPayloadPreparer
{
    public static PreparedUpload Prepare(AssessmentData assessmentData, string? existingIdempotencyKey)
    {
        ArgumentNullException.ThrowIfNull(assessmentData);

        // A null, empty or whitespace key mints a new GUID; any other key is reused unchanged so
        // the server sees the same idempotency key on a retry.
        var idempotencyKey = string.IsNullOrWhiteSpace(existingIdempotencyKey)
            ? Guid.NewGuid().ToString()
            : existingIdempotencyKey;

        // The hash is taken over these exact bytes, so any change to ScannerJsonOptions changes
        // the hash for an unchanged payload. The hex is lowercased, for example "AB12" becomes
        // "ab12".
        var serializedBytes = JsonSerializer.SerializeToUtf8Bytes(assessmentData, ScannerJsonOptions.Default);
        var contentHash = Convert.ToHexString(SHA256.HashData(serializedBytes)).ToLowerInvariant();

        return new PreparedUpload(idempotencyKey, contentHash, serializedBytes);
    }
}
