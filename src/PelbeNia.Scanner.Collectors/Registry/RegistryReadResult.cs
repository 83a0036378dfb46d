namespace PelbeNia.Scanner.Collectors.Registry;

/// <summary>
/// Result of reading a single registry value through <see cref="IRegistryReader"/>.
///
/// A Collector treats each outcome below as a distinct, non-fatal branch
/// (it continues with partial results):
///
/// - <see cref="RegistryReadStatus.NotFound"/>   : key or value does not exist for this endpoint
/// - <see cref="RegistryReadStatus.AccessDenied"/>: permission/elevation issue, not a collector fault
/// - <see cref="RegistryReadStatus.Error"/>      : unexpected registry I/O or corrupt-hive failure
/// - <see cref="RegistryReadStatus.Success"/>    : <see cref="Value"/> is populated
/// </summary>
public sealed class RegistryReadResult
{
    /// <summary>
    /// Value is meaningful only when Status is Success; ErrorMessage only for AccessDenied and
    /// Error.
    /// </summary>
    public required RegistryReadStatus Status { get; init; }

    /// <summary>
    /// Populated only when <see cref="Status"/> is <see cref="RegistryReadStatus.Success"/>.
    /// Intentionally untyped: callers cast to the expected registry value type
    /// (string, int, byte[]) based on the key's schema.
    /// </summary>
    public object? Value { get; init; }

    public string? ErrorMessage { get; init; }

    public static RegistryReadResult Success(object value) =>
        new()
        {
            Status = RegistryReadStatus.Success,
            Value = value
        };

    public static RegistryReadResult AccessDenied(string message) =>
        new()
        {
            Status = RegistryReadStatus.AccessDenied,
            ErrorMessage = message
        };

    public static RegistryReadResult Error(string message) =>
        new()
        {
            Status = RegistryReadStatus.Error,
            ErrorMessage = message
        };

    /// <summary>
    /// One shared instance, so NotFound results hold no error message.
    /// </summary>
    public static readonly RegistryReadResult NotFound = new()
    {
        Status = RegistryReadStatus.NotFound
    };
}
