/*
 * Immutable per-drive record: the drive letter must be set at creation, while the numeric status
 * and its text may stay null.
 */
namespace PelbeNia.Scanner.Collectors.Security;

public sealed class BitLockerVolumeStatus
{
  public required string DriveLetter { get; init; }

  public int? ProtectionStatus { get; init; }

  public string? ProtectionStatusDescription { get; init; }
}
