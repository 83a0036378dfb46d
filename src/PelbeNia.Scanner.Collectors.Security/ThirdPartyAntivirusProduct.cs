/*
 * Immutable pair of optional strings; the product state is kept as text, not parsed.
 */
namespace PelbeNia.Scanner.Collectors.Security;

public sealed class ThirdPartyAntivirusProduct
{
  public string? DisplayName { get; init; }

  public string? ProductStateRaw { get; init; }
}
