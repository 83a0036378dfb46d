/*
 * Immutable record of three optional values, each left null unless its initializer sets it.
 */
namespace PelbeNia.Scanner.Collectors.Security;

public sealed class DefenderStatus
{
  public bool? AmServiceEnabled { get; init; }

  public bool? RealTimeProtectionEnabled { get; init; }

  public DateTime? AntivirusSignatureLastUpdated { get; init; }
}
