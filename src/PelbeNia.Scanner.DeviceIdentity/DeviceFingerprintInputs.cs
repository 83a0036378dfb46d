namespace PelbeNia.Scanner.DeviceIdentity;

/// <summary>
/// Diese Datei enthaelt die rohen Eingabewerte fuer die Fingerprint-Erzeugung.
/// Generic-Values-Filterung und Normalisierung liegen bewusst nicht beim Aufrufer,
/// sondern im Generator selbst, damit die Fallback-Kaskade auf genau derselben
/// bereinigten Datenbasis arbeitet wie die Hash-Erzeugung danach.
/// </summary>
public sealed class DeviceFingerprintInputs
{
    // Primaer-Identifikation fuer Hardware mit aussagekraeftiger Seriennummer.
    public string? SerialNumber { get; init; }

    // Fallback-Identifikation, falls die Seriennummer leer oder ein Hersteller-Platzhalterwert ist.
    public string? BiosUuid { get; init; }

    /// <summary>
    /// Manufacturer and Model only enter the hash. When serial, BIOS UUID and MAC are all missing,
    /// the tier is None whatever these hold.
    /// </summary>
    public string? Manufacturer { get; init; }

    public string? Model { get; init; }

    // Letzte starke Identifikation ausserhalb von Seriennummer/BIOS-UUID. Fliesst nur in den Hash ein.
    public string? PrimaryMacAddress { get; init; }
}
