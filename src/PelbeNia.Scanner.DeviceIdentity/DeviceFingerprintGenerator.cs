using System.Security.Cryptography;
using System.Text;

namespace PelbeNia.Scanner.DeviceIdentity;

/// <summary>
/// The stable device fingerprint generator for the scanner inventory. It reads no system
/// information itself; it only turns hardware ids that were already collected and can be
/// normalized into a controlled hash. Missing values or generic manufacturer placeholders do not
/// yield a false strong identity but an explicit fallback cascade.
/// </summary>
public sealed class DeviceFingerprintGenerator
{
    /// <summary>
    /// Part of the hashed preimage, so changing it changes every fingerprint, even for identical
    /// inputs.
    /// </summary>
    public const string FingerprintVersion = "1";

    /// <summary>
    /// Matched case-insensitively after control characters are removed and the value is trimmed. A
    /// match counts as missing, so a serial of "0" falls back to the BIOS UUID.
    /// </summary>
    private static readonly HashSet<string> GenericValues = new(StringComparer.OrdinalIgnoreCase)
    {
        "To Be Filled By O.E.M.",
        "System Serial Number",
        "System Manufacturer",
        "System Product Name",
        "None",
        "Default string",
        "0",
        "Not Specified",
        "Not Applicable",
        "N/A",
        "Unknown",
        "00000000-0000-0000-0000-000000000000",
        "FFFFFFFF-FFFF-FFFF-FFFF-FFFFFFFFFFFF"
    };

    public DeviceFingerprintResult Generate(DeviceFingerprintInputs inputs)
    {
        ArgumentNullException.ThrowIfNull(inputs);

        var serial = Normalize(inputs.SerialNumber);
        var biosUuid = Normalize(inputs.BiosUuid);
        var manufacturer = Normalize(inputs.Manufacturer);
        var model = Normalize(inputs.Model);
        var mac = Normalize(inputs.PrimaryMacAddress);

        // The first usable value wins, in this fixed order. Manufacturer and model never choose a
        // tier but still feed the hash.
        var tier = serial is not null ? FingerprintTier.SerialNumber
            : biosUuid is not null ? FingerprintTier.BiosUuid
            : mac is not null ? FingerprintTier.MacAddress
            : FingerprintTier.None;

        // The fixed preimage gives each normalized value its own label and separator
        // ("fp-v1|serial=...|bios_uuid=...|...|mac=").
        var preimage = $"fp-v{FingerprintVersion}|serial={serial ?? string.Empty}|bios_uuid={biosUuid ?? string.Empty}|manufacturer={manufacturer ?? string.Empty}|model={model ?? string.Empty}|mac={mac ?? string.Empty}";
        var hash = HashHex(preimage);

        return new DeviceFingerprintResult
        {
            FingerprintHash = hash,
            FingerprintVersion = FingerprintVersion,
            TierUsed = tier
        };
    }

    private static string? Normalize(string? raw)
    {
        if (string.IsNullOrEmpty(raw))
        {
            return null;
        }

        // Control characters are dropped, not replaced, so " ab\tc " becomes "ABC" after trimming
        // and upper-casing.
        var cleaned = new StringBuilder(raw.Length);
        foreach (var ch in raw)
        {
            if (!char.IsControl(ch))
            {
                cleaned.Append(ch);
            }
        }

        var trimmed = cleaned.ToString().Trim();
        if (trimmed.Length == 0)
        {
            return null;
        }

        if (GenericValues.Contains(trimmed))
        {
            return null;
        }

        return trimmed.ToUpperInvariant();
    }

    private static string HashHex(string preimage)
    {
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(preimage));
        // Produces 64 lowercase hex characters from the 32-byte digest.
        return Convert.ToHexString(bytes).ToLowerInvariant();
    }
}
