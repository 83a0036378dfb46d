namespace PelbeNia.Scanner.DeviceIdentity;

/// <summary>
/// The fixed fallback cascade for device fingerprint generation. The order is chosen on purpose
/// and must not be re-sorted: the serial number is the strongest stable hardware anchor, the BIOS
/// UUID the next, the network adapter address only the last step (used here only in the hash).
/// </summary>
public enum FingerprintTier
{
    // Primary: the serial number is clearly available and not a placeholder.
    SerialNumber = 0,

    // Fallback: the serial number is missing or generic, the BIOS UUID is clearly available and not a placeholder.
    BiosUuid = 1,

    // Last step: the primary MAC address is available and not generic.
    MacAddress = 2,

    // No reliable value is available.
    None = 3
}
