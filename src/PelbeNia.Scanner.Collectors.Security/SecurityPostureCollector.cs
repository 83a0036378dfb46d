/*
 * Builds one SecurityPostureInfo snapshot from several CIM queries and one registry read, all
 * sharing a single warnings list. Each source goes through a Try call that returns null on failure
 * and appends a warning. A failing source therefore leaves its field null or empty, and the other
 * sources are still read. Sources with several rows go through Rows, which maps each row and falls
 * back to an empty array.
 */
namespace PelbeNia.Scanner.Collectors.Security;

using PelbeNia.Scanner.Collectors.Cim;
using PelbeNia.Scanner.Collectors.Registry;
using PelbeNia.Scanner.Contracts.Collectors;

/// <summary>
/// Reads the security posture: TPM, Secure Boot, BitLocker volumes, Defender, firewall profiles and
/// third-party antivirus. Each source that cannot be read leaves its fields null or empty and adds
/// an entry to <see cref="SecurityPostureInfo.Warnings"/>.
/// </summary>
public sealed class SecurityPostureCollector
{
  /// <summary>
  /// Every CIM query in this class passes this one warning code, so CIM failures from different
  /// sources share it.
  /// </summary>
  private const string CimWarning = "security_posture_cim_unavailable";

  private readonly ICimQuery _cim;
  private readonly IRegistryReader _registry;

  public SecurityPostureCollector(ICimQuery cim, IRegistryReader registry)
  {
    _cim = cim ?? throw new ArgumentNullException(nameof(cim));
    _registry = registry ?? throw new ArgumentNullException(nameof(registry));
  }

  /// <summary>
  /// Warnings come out in reading order: TPM, Secure Boot and Defender first, then BitLocker,
  /// firewall and antivirus as the object initializer runs.
  /// </summary>
  public SecurityPostureInfo Collect()
  {
    var warnings = new List<CollectorWarning>();

    var tpm = _cim.TryQuery("SELECT IsEnabled_InitialValue, SpecVersion FROM Win32_Tpm", @"root\cimv2\Security\MicrosoftTpm", CimWarning, warnings);
    // A query that succeeds with no instance means the machine has no TPM.
    var tpmRow = tpm?.FirstOrDefault();
    var secureBoot = _registry.TryReadMachineValue(@"SYSTEM\CurrentControlSet\Control\SecureBoot\State", "UEFISecureBootEnabled", warnings, "security_posture_registry_unavailable");
    var defender = _cim.TryQuery("SELECT AMServiceEnabled, RealTimeProtectionEnabled, AntivirusSignatureLastUpdated FROM MSFT_MpComputerStatus", @"root\Microsoft\Windows\Defender", CimWarning, warnings)?.FirstOrDefault();

    // TpmEnabled has three states: null when the TPM query failed, false when the query ran but
    // gave no row or no IsEnabled_InitialValue, and otherwise the row's value. TpmSpecVersion
    // keeps the text before the first comma, so "2.0, 0, 1.38" gives "2.0". SecureBootEnabled is
    // true only for an int 1, false for any other int, and null when the value is missing or not
    // an int. A firewall profile's Enabled takes a boolean when the provider returns one;
    // otherwise it maps an integer 1 or 0 and leaves 2 or anything else null.
    return new SecurityPostureInfo
    {
      TpmEnabled = tpm is null ? null : tpmRow?.Bool("IsEnabled_InitialValue") ?? false,
      TpmSpecVersion = tpmRow?.String("SpecVersion")?.Split(',')[0].Trim(),
      SecureBootEnabled = secureBoot is int flag ? flag == 1 : null,
      BitLockerVolumes = Rows("SELECT DriveLetter, ProtectionStatus FROM Win32_EncryptableVolume", @"root\cimv2\Security\MicrosoftVolumeEncryption", warnings, row =>
      {
        // ProtectionStatus is narrowed to int?. The switch describes 0, 1 and 2 only, and leaves
        // any other value, or a missing one, without a description.
        var status = (int?)row.Int64("ProtectionStatus");
        return new BitLockerVolumeStatus
        {
          DriveLetter = row.String("DriveLetter") ?? string.Empty,
          ProtectionStatus = status,
          ProtectionStatusDescription = status switch
          {
            0 => "Protection Off",
            1 => "Protection On",
            2 => "Protection Unknown",
            _ => null,
          },
        };
      }),
      Defender = defender is null ? null : new DefenderStatus
      {
        AmServiceEnabled = defender.Bool("AMServiceEnabled"),
        RealTimeProtectionEnabled = defender.Bool("RealTimeProtectionEnabled"),
        AntivirusSignatureLastUpdated = defender.Date("AntivirusSignatureLastUpdated"),
      },
      // MSFT_NetFirewallProfile.Enabled is a GpoBoolean: 1 true, 0 false, 2 not configured.
      FirewallProfiles = Rows("SELECT Name, Enabled FROM MSFT_NetFirewallProfile", @"root\StandardCimv2", warnings, row => new FirewallProfileStatus
      {
        ProfileName = row.String("Name") ?? string.Empty,
        Enabled = row.Bool("Enabled") ?? row.Int64("Enabled") switch { 1 => true, 0 => false, _ => null },
      }),
      ThirdPartyAntivirusProducts = Rows("SELECT displayName, productState FROM AntiVirusProduct", @"root\SecurityCenter2", warnings, row => new ThirdPartyAntivirusProduct
      {
        DisplayName = row.String("displayName"),
        ProductStateRaw = row.String("productState"),
      }),
      Warnings = warnings,
    };
  }

  /// <summary>
  /// Maps every row of one CIM query with map. A failed query becomes an empty array, so a failure
  /// looks like zero rows except for the warning added to warnings.
  /// </summary>
  private IReadOnlyList<T> Rows<T>(string wql, string ns, List<CollectorWarning> warnings, Func<IReadOnlyDictionary<string, object>, T> map) =>
    _cim.TryQuery(wql, ns, CimWarning, warnings)?.Select(map).ToArray() ?? Array.Empty<T>();
}
