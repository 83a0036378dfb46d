namespace PelbeNia.Scanner.Collectors.Network;

/// <summary>
/// Deliberately small, clearly low-confidence OUI (Organizationally Unique Identifier — the first
/// three bytes of a MAC address) vendor hint table.
///
/// This bundles only a handful of well-known OUI prefixes by design. It is NOT a complete IEEE OUI
/// database, it goes out of date, and a matching prefix does not prove any device identity — MAC
/// addresses can be randomized or virtualized/overridden. It exists only to give operators a quick,
/// obviously-low-confidence manufacturer hint for a discovered host.
/// </summary>
public static class OuiVendorLookup
{
    /// <summary>
    /// Keys must use the upper-case "XX:XX:XX" form that NormalizePrefix produces. The ignore-case
    /// comparer also tolerates a lower-case key added later.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> Prefixes =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            // Virtualization — extremely common on MSP-managed LANs, worth surfacing specifically.
            ["00:0C:29"] = "VMware (virtual NIC)",
            ["00:50:56"] = "VMware (virtual NIC)",
            ["08:00:27"] = "Oracle VirtualBox (virtual NIC)",
            ["00:15:5D"] = "Microsoft Hyper-V (virtual NIC)",

            // Embedded / IoT
            ["B8:27:EB"] = "Raspberry Pi Foundation",
            ["DC:A6:32"] = "Raspberry Pi Foundation",

            // Common enterprise PC/network OEMs
            ["F0:18:98"] = "Apple",
            ["D4:BE:D9"] = "Dell",
            ["3C:D9:2B"] = "Hewlett Packard (HP)",
            ["00:1B:D4"] = "Cisco",
            ["24:A4:3C"] = "Ubiquiti Networks",
            ["A0:63:91"] = "Netgear",
            ["50:C7:BF"] = "TP-Link",
            ["00:11:32"] = "Synology",
            ["00:08:9B"] = "QNAP",
        };

    // Deliberately a tiny, clearly-low-confidence lookup — never a complete IEEE OUI database. A
    // prefix match implies nothing about actual device identity; MAC addresses can be randomized or
    // virtualized/overridden.
    public static string? Guess(string? macAddress)
    {
        // Null, blank, or fewer than six hex digits gives no prefix, and the result is then null
        // rather than a guess.
        var prefix = NormalizePrefix(macAddress);
        if (prefix is null)
        {
            return null;
        }
        return Prefixes.TryGetValue(prefix, out var vendor) ? vendor : null;
    }

    private static string? NormalizePrefix(string? macAddress)
    {
        if (string.IsNullOrWhiteSpace(macAddress))
        {
            return null;
        }
        // Keeps only hex digits, so any separator style works. For example, "00-0c-29-aa-bb-cc"
        // and "000c.29aa.bbcc" both become "000c29aabbcc".
        var hex = new string(macAddress.Where(Uri.IsHexDigit).ToArray());
        // Six hex digits are the three OUI bytes; anything shorter cannot be matched.
        if (hex.Length < 6)
        {
            return null;
        }
        // Only the first three bytes are used. "000c29aabbcc" yields "00:0C:29", and the remaining
        // digits are ignored.
        var first = hex[..2];
        var second = hex[2..4];
        var third = hex[4..6];
        return $"{first}:{second}:{third}".ToUpperInvariant();
    }
}
