/*
 * Immutable per-profile record: the profile name is required, and its enabled flag may stay null.
 */
namespace PelbeNia.Scanner.Collectors.Security;

public sealed class FirewallProfileStatus
{
  public required string ProfileName { get; init; }

  public bool? Enabled { get; init; }
}
