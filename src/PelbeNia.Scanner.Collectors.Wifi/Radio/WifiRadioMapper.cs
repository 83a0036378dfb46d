namespace PelbeNia.Scanner.Collectors.Wifi.Radio;

/// <summary>
/// Human-readable labels for the raw numeric codes the native Wi-Fi API reports for radio
/// technology and authentication — a tech should never see "Dot11PhyTypeHT" or "auth=0x7" on
/// screen (plain language, friendly labels over raw vendor strings).
/// </summary>
public static class WifiRadioMapper
{
    /// <summary>Maps an <c>ulPhyType</c> code to an 802.11 generation label (e.g. 7 → "802.11n").</summary>
    /// <remarks>Codes defined in <c>wlantypes.h</c> / MS-RDPEWLAN.</remarks>
    public static string DescribeRadioType(uint phyTypeCode) => phyTypeCode switch
    {
        0 => "Unknown/Any",
        1 => "FHSS",                 // Dot11PhyTypeFHSS
        2 => "DSSS",                 // Dot11PhyTypeDSSS
        3 => "IR Baseband",          // Dot11PhyTypeIrBaseband
        4 => "802.11a",              // Dot11PhyTypeOFDM
        5 => "802.11b",              // Dot11PhyTypeHRDSSS
        6 => "802.11g",              // Dot11PhyTypeERP
        7 => "802.11n",              // Dot11PhyTypeHT
        8 => "802.11ac",             // Dot11PhyTypeVHT
        9 => "802.11ad",             // Dot11PhyTypeDMG
        10 => "802.11ax",            // Dot11PhyTypeHE
        11 => "802.11be",            // Dot11PhyTypeEHT
        >= 0x80000000 => $"Vendor-specific radio type (code {phyTypeCode})",   // DOT11_PHY_TYPE_IHV_START
        _ => $"Unknown radio type (code {phyTypeCode})",
    };

    /// <summary>Maps a DOT11_AUTH_ALGORITHM / IEEE authentication code to a label (e.g. 7 → "WPA2-Personal").</summary>
    public static string DescribeAuthAlgorithm(uint authCode) => authCode switch
    {
        1 => "Open",                 // DOT11_AUTH_ALGO_80211_OPEN
        2 => "Shared Key",           // DOT11_AUTH_ALGO_80211_SHARED_KEY
        3 => "WPA-Enterprise",       // DOT11_AUTH_ALGO_WPA
        4 => "WPA-Personal",         // DOT11_AUTH_ALGO_WPA_PSK
        5 => "WPA-None",             // DOT11_AUTH_ALGO_WPA_NONE
        6 => "WPA2-Enterprise",      // DOT11_AUTH_ALGO_RSNA
        7 => "WPA2-Personal",        // DOT11_AUTH_ALGO_RSNA_PSK
        >= 8 and < 0x80000000 => $"WPA3 family (auth code {authCode})",   // WPA3 and later codes
        >= 0x80000000 => $"Vendor-specific (IHV) authentication (code {authCode})",
        _ => $"Unknown authentication algorithm (code {authCode})",
    };

    /// <summary>Maps a DOT11_CIPHER_ALGORITHM code to a label (e.g. 4 → "AES-CCMP").</summary>
    public static string DescribeCipherAlgorithm(uint cipherCode) => cipherCode switch
    {
        0x00 => "None",              // DOT11_CIPHER_ALGO_NONE
        0x01 => "WEP-40",            // DOT11_CIPHER_ALGO_WEP40
        0x02 => "TKIP",              // DOT11_CIPHER_ALGO_TKIP
        0x04 => "AES-CCMP",          // DOT11_CIPHER_ALGO_CCMP
        0x05 => "WEP-104",           // DOT11_CIPHER_ALGO_WEP104
        0x100 => "WPA/RSN group cipher", // DOT11_CIPHER_ALGO_WPA_USE_GROUP / RSN_USE_GROUP
        0x101 => "WEP",              // DOT11_CIPHER_ALGO_WEP
        _ => $"Cipher algorithm (code 0x{cipherCode:X})",
    };

    /// <summary>Maps a WLAN_INTERFACE_STATE code to a label (e.g. 1 → "Connected").</summary>
    public static string DescribeInterfaceState(uint stateCode) => stateCode switch
    {
        0 => "Not Ready",
        1 => "Connected",
        2 => "Ad Hoc Network Formed",
        3 => "Disconnecting",
        4 => "Disconnected",
        5 => "Associating",
        6 => "Discovering",
        7 => "Authenticating",
        _ => $"Unknown interface state (code {stateCode})",
    };

    /// <summary>
    /// Best-effort human-readable channel label + number from a Wi-Fi channel center frequency in
    /// kHz (e.g. 2412000 → ("2.4 GHz", channel 1), 5745000 → ("5 GHz", channel 149)).
    /// Returns <c>null</c> for any of the parts that can't be determined.
    /// </summary>
    public static (string? BandLabel, int? Channel) DescribeChannel(uint centerFrequencyKHz)
    {
        // Zero means the frequency was not reported, so no band or channel is guessed.
        if (centerFrequencyKHz == 0)
        {
            return (null, null);
        }

        // Dividing by 1000.0 keeps fractional MHz, so a value like 2484.5 MHz still rounds
        // sensibly below.
        var frequencyMHz = centerFrequencyKHz / 1000.0;

        // Outside 1 to 13 the computed channel is dropped, but the 2.4 GHz band label is still
        // returned.
        if (frequencyMHz is >= 2400 and < 2500)
        {
            // 2484 MHz is the special-case Japan-only channel 14.
            if (Math.Abs(frequencyMHz - 2484) < 1)
            {
                return ("2.4 GHz", 14);
            }

            // Channel 1 sits at 2412 MHz with 5 MHz spacing, e.g. 2437 MHz gives (2437-2412)/5+1 =
            // 6.
            var channel = (int)Math.Round((frequencyMHz - 2412) / 5) + 1;
            return ("2.4 GHz", channel is >= 1 and <= 13 ? channel : null);
        }

        // The 6 GHz check comes before the 5 GHz range; the two do not overlap, so the order only
        // matters if either bound moves.
        if (frequencyMHz is >= 5925 and < 7125)
        {
            // 5935 MHz is the special-case channel 2.
            if (Math.Abs(frequencyMHz - 5935) < 1)
            {
                return ("6 GHz", 2);
            }

            // 6 GHz numbering starts from 5950 MHz, e.g. 5955 MHz gives round(1.0) = 1; below
            // channel 1 the computed channel is dropped, as in the 2.4 GHz band.
            var channel = (int)Math.Round((frequencyMHz - 5950) / 5);
            return ("6 GHz", channel >= 1 ? channel : null);
        }

        if (frequencyMHz is >= 5150 and < 5895)
        {
            // 5 GHz channels count from 5000 MHz, e.g. 5745 MHz gives 745/5 = 149, 5180 MHz gives
            // 36.
            var channel = (int)Math.Round((frequencyMHz - 5000) / 5);
            return ("5 GHz", channel);
        }

        // Frequencies in gaps such as 5895 to 5925 MHz yield no band at all.
        return (null, null);
    }
}
