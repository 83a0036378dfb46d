/*
 * Checks an AssessmentData payload against local rules and collects every failure as a message
 * rather than stopping at the first one. Validate runs the version, identity and scope checks,
 * then passes each optional section through CheckIsObjectIfPresent, which uses LooksLikeJsonObject
 * to reject scalars and lists.
 */
using System.Collections;
using System.Text.Json;
using PelbeNia.Scanner.Contracts.Api.Validation;
using PelbeNia.Scanner.Contracts.Payload;
using PelbeNia.Scanner.Contracts.Session;

namespace PelbeNia.Scanner.Upload;

public static class PayloadValidator
{
    public static ValidationResult Validate(AssessmentData payload)
    {
        ArgumentNullException.ThrowIfNull(payload);

        var errors = new List<string>();

        // Ordinal exact match, so "1" or "1.0 " fails, and a null version fails with empty quotes
        // in the message.
        if (payload.SchemaVersion != "1.0")
        {
            errors.Add($"schema_version must be '1.0', was '{payload.SchemaVersion}'.");
        }

        if (string.IsNullOrWhiteSpace(payload.ScannerVersion))
        {
            errors.Add("scanner_version must not be empty.");
        }

        if (string.IsNullOrWhiteSpace(payload.ScanSessionId))
        {
            errors.Add("scan_session_id must not be empty.");
        }

        // Any scope other than Device takes the else branch, so device_identity must then be null.
        if (payload.ScanScope == ScanScope.Device)
        {
            if (payload.DeviceIdentity is null)
            {
                errors.Add("device_identity is required when scan_scope is 'device'.");
            }
        }
        else
        {
            // ScanScope.Location — device_identity is not allowed on location scans.
            if (payload.DeviceIdentity is not null)
            {
                errors.Add("device_identity must not be present when scan_scope is 'location'.");
            }
        }

        if (payload.CollectionSource == CollectionSource.TechnicianDevice && payload.CreateCustomerDevice)
        {
            errors.Add("create_customer_device must be false when collection_source is 'technician_device'.");
        }

        CheckIsObjectIfPresent(payload.DiskSpace, "disk_space", errors);
        CheckIsObjectIfPresent(payload.SecurityPosture, "security_posture", errors);
        CheckIsObjectIfPresent(payload.NetworkInfo, "network_info", errors);
        CheckIsObjectIfPresent(payload.CustomData, "custom_data", errors);
        CheckIsObjectIfPresent(payload.PiiScan, "pii_scan", errors);

        // With no errors the shared Valid instance is returned; otherwise the messages appear in
        // the order the checks ran.
        return errors.Count == 0
            ? ValidationResult.Valid
            : new ValidationResult { Errors = errors };
    }

    private static void CheckIsObjectIfPresent(object? value, string fieldName, List<string> errors)
    {
        if (value is null)
        {
            return;
        }

        if (!LooksLikeJsonObject(value))
        {
            errors.Add($"'{fieldName}' must be a JSON object when present.");
        }
    }

    /// <summary>
    /// A JsonElement is judged by its ValueKind, so an element holding an array or string fails
    /// here.
    /// </summary>
    private static bool LooksLikeJsonObject(object value)
    {
        // A non-null, non-primitive, non-list instance is treated as valid.
        if (value is JsonElement element)
        {
            return element.ValueKind == JsonValueKind.Object;
        }

        if (value is string || value is bool || value.GetType().IsPrimitive)
        {
            return false;
        }

        // Dictionaries implement IEnumerable but still count as objects, so only sequences such as
        // a List<string> are rejected.
        if (value is IEnumerable && value is not IDictionary)
        {
            return false;
        }

        return true;
    }
}
