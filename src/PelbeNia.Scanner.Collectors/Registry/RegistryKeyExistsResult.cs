namespace PelbeNia.Scanner.Collectors.Registry;

/// <summary>
/// Result of checking whether a registry subkey exists, through
/// <see cref="IRegistryReader"/>.
///
/// A missing key is reported as <see cref="RegistryReadStatus.Success"/>
/// with <see cref="Exists"/> == false: "key does not exist" is itself a
/// valid, non-fatal answer to this query, not an error condition.
/// </summary>
public sealed class RegistryKeyExistsResult
{
    /// <summary>
    /// Status reflects whether the check could run; whether the key exists is carried in Exists.
    /// </summary>
    public required RegistryReadStatus Status { get; init; }

    public bool Exists { get; init; }

    /// <summary>
    /// Set only for AccessDenied and Error.
    /// </summary>
    public string? ErrorMessage { get; init; }

    public static RegistryKeyExistsResult Found(bool exists) =>
        new()
        {
            Status = RegistryReadStatus.Success,
            Exists = exists
        };

    public static RegistryKeyExistsResult AccessDenied(string message) =>
        new()
        {
            Status = RegistryReadStatus.AccessDenied,
            ErrorMessage = message
        };

    public static RegistryKeyExistsResult Error(string message) =>
        new()
        {
            Status = RegistryReadStatus.Error,
            ErrorMessage = message
        };
}
