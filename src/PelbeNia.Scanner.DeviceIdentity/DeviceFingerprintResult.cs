namespace PelbeNia.Scanner.DeviceIdentity;

/// <summary>
/// Diese Datei enthaelt das Ergebnis der stabilen Geraete-Fingerprint-Erzeugung.
/// Es enthaelt nur den SHA-256-Hex-Hash, nicht die Rohwerte.
/// </summary>
public sealed class DeviceFingerprintResult
{
    // Lowercase-Hex-SHA-256 ueber den Vorbereitungsstring aller normalisierten Werte.
    public required string FingerprintHash { get; init; }

    // Versions-Tag des verwendeten Fingerprint-Schemas (z.B. "1").
    public required string FingerprintVersion { get; init; }

    public required FingerprintTier TierUsed { get; init; }

    /// <summary>
    /// False only for tier None. A hash is still produced then, from manufacturer and model or from
    /// empty fields alone.
    /// </summary>
    public bool IsReliable => TierUsed != FingerprintTier.None;
}
