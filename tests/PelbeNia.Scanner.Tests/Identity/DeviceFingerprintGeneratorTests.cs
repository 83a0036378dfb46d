/*
 * Checks that DeviceFingerprintGenerator picks the strongest usable identifier: serial number
 * first, then BIOS UUID, then MAC address. A result with none of them is marked unreliable.
 * Placeholder values are skipped and values are normalized, so trimmed or case-changed inputs hash
 * the same.
 */
using PelbeNia.Scanner.DeviceIdentity;

namespace PelbeNia.Scanner.Tests.Identity;

public sealed class DeviceFingerprintGeneratorTests
{
    private static readonly DeviceFingerprintGenerator Generator = new();

    [Fact]
    public void Tiers_fall_back_from_serial_to_bios_uuid_to_mac_to_none()
    {
        Assert.Equal(FingerprintTier.SerialNumber, Generator.Generate(new() { SerialNumber = "PF3ABC", BiosUuid = "4C4C4544-0042", PrimaryMacAddress = "00:11:22:33:44:55" }).TierUsed);
        Assert.Equal(FingerprintTier.BiosUuid, Generator.Generate(new() { BiosUuid = "4C4C4544-0042", PrimaryMacAddress = "00:11:22:33:44:55" }).TierUsed);
        Assert.Equal(FingerprintTier.MacAddress, Generator.Generate(new() { PrimaryMacAddress = "00:11:22:33:44:55" }).TierUsed);
        var none = Generator.Generate(new() { Manufacturer = "Dell Inc." });
        Assert.Equal(FingerprintTier.None, none.TierUsed);
        Assert.False(none.IsReliable);
    }

    [Fact]
    public void Placeholder_values_are_ignored_and_values_are_normalized_before_hashing()
    {
        // Serial and UUID here are placeholders, so only the MAC is used. Equal hashes with
        // "AA:BB" show that case is normalized, and the hash is 64 lowercase hex characters.
        var placeholder = Generator.Generate(new() { SerialNumber = " To Be Filled By O.E.M. ", BiosUuid = "00000000-0000-0000-0000-000000000000", PrimaryMacAddress = "aa:bb" });
        Assert.Equal(FingerprintTier.MacAddress, placeholder.TierUsed);
        Assert.Equal(Generator.Generate(new() { PrimaryMacAddress = "AA:BB" }).FingerprintHash, placeholder.FingerprintHash);
        Assert.Matches("^[0-9a-f]{64}$", placeholder.FingerprintHash);
    }
}
