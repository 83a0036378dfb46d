namespace PelbeNia.Scanner.DeviceIdentity;

/// <summary>
/// The result of the stable device fingerprint generation. It holds only the SHA-256 hex hash,
/// not the raw values.
/// </summary>
public sealed class DeviceFingerprintResult
{
    // Lowercase hex SHA-256 over the preimage of all normalized values.
    public required string FingerprintHash { get; init; }

    // Version tag of the fingerprint scheme used (e.g. "1").
    public required string FingerprintVersion { get; init; }

    public required FingerprintTier TierUsed { get; init; }

    /// <summary>
    /// False only for tier None. A hash is still produced then, from manufacturer and model or from
    /// empty fields alone.
    /// </summary>
    public bool IsReliable => TierUsed != FingerprintTier.None;
}
