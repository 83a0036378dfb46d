namespace PelbeNia.Scanner.DeviceIdentity;

/// <summary>
/// Diese Datei enthaelt die fixe Fallback-Kaskade fuer die Geraete-Fingerprint-Erzeugung.
/// Die Reihenfolge ist fachlich bewusst so gewaehlt und nicht nachtraeglich zu sortieren:
/// Seriennummer ist der staerkste stabile Hardwareanker, BIOS-UUID der naechste, die
/// Netzwerkkarten-Adresse nur als letzte Eskalationsstufe (hier nur als Hash verwendet).
/// </summary>
public enum FingerprintTier
{
    // Primaer: Seriennummer klar verfuegbar und nicht Platzhalter.
    SerialNumber = 0,

    // Fallback: Seriennummer fehlt/generisch, BIOS-UUID klar verfuegbar und nicht Platzhalter.
    BiosUuid = 1,

    // Letzte Eskalation: primaere MAC-Adresse verfuegbar und nicht generisch.
    MacAddress = 2,

    // Kein verlaesslicher Wert verfuegbar.
    None = 3
}
