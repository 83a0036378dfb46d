/*
 * Gathers one scan's security results into a single immutable object: three optional scalar
 * values, one optional nested Defender record, and four lists. The lists default to empty rather
 * than null, so readers can iterate them without null checks.
 */
namespace PelbeNia.Scanner.Collectors.Security;

using PelbeNia.Scanner.Contracts.Collectors;

public sealed class SecurityPostureInfo
{
  public bool? TpmEnabled { get; init; }

  public string? TpmSpecVersion { get; init; }

  public bool? SecureBootEnabled { get; init; }

  public IReadOnlyList<BitLockerVolumeStatus> BitLockerVolumes { get; init; } = [];

  public DefenderStatus? Defender { get; init; }

  public IReadOnlyList<FirewallProfileStatus> FirewallProfiles { get; init; } = [];

  public IReadOnlyList<ThirdPartyAntivirusProduct> ThirdPartyAntivirusProducts { get; init; } = [];

  public IReadOnlyList<CollectorWarning> Warnings { get; init; } = [];
}
