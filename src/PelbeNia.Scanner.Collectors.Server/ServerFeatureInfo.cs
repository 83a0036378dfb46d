namespace PelbeNia.Scanner.Collectors.Server;

/// <summary>
/// A single server feature/role reported by <c>Win32_ServerFeature</c>.
/// </summary>
public sealed class ServerFeatureInfo
{
    /// <summary>Feature/role name (<c>Win32_ServerFeature.Name</c>).</summary>
    public string? Name { get; init; }

    /// <summary>Feature/role identifier (<c>Win32_ServerFeature.ID</c>), when reported.</summary>
    public int? Id { get; init; }
}
