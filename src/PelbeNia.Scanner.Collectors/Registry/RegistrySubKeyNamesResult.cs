namespace PelbeNia.Scanner.Collectors.Registry;

/// <summary>
/// Result of enumerating the immediate subkey names under a registry key,
/// through <see cref="IRegistryReader"/>.
///
/// The parent key itself not existing is reported as
/// <see cref="RegistryReadStatus.NotFound"/> with an empty list of names,
/// rather than as an error, per the same "absence is not failure" model as
/// single-value reads.
/// </summary>
public sealed class RegistrySubKeyNamesResult
{
    public required RegistryReadStatus Status { get; init; }

    /// <summary>
    /// Defaults to an empty array, so callers can enumerate it safely whatever the status.
    /// </summary>
    public IReadOnlyList<string> SubKeyNames { get; init; } = Array.Empty<string>();

    public string? ErrorMessage { get; init; }

    public static RegistrySubKeyNamesResult Success(IReadOnlyList<string> names) =>
        new()
        {
            Status = RegistryReadStatus.Success,
            SubKeyNames = names
        };

    public static RegistrySubKeyNamesResult AccessDenied(string message) =>
        new()
        {
            Status = RegistryReadStatus.AccessDenied,
            ErrorMessage = message
        };

    public static RegistrySubKeyNamesResult Error(string message) =>
        new()
        {
            Status = RegistryReadStatus.Error,
            ErrorMessage = message
        };

    /// <summary>
    /// Shared instance with the default empty name list.
    /// </summary>
    public static RegistrySubKeyNamesResult NotFound { get; } = new()
    {
        Status = RegistryReadStatus.NotFound
    };
}
