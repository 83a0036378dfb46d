namespace PelbeNia.Scanner.DeviceIdentity;

/// <summary>
/// The raw input values for fingerprint generation. Filtering generic values and normalizing
/// deliberately happen in the generator, not at the caller, so the fallback cascade works on
/// exactly the same cleaned data as the hash that follows.
/// </summary>
public sealed class DeviceFingerprintInputs
{
    // Primary identification for hardware with a meaningful serial number.
    public string? SerialNumber { get; init; }

    // Fallback identification when the serial number is empty or a manufacturer placeholder.
    public string? BiosUuid { get; init; }

    /// <summary>
    /// Manufacturer and Model only enter the hash. When serial, BIOS UUID and MAC are all missing,
    /// the tier is None whatever these hold.
    /// </summary>
    public string? Manufacturer { get; init; }

    public string? Model { get; init; }

    // Last strong identification besides serial number and BIOS UUID. Only enters the hash.
    public string? PrimaryMacAddress { get; init; }
}
