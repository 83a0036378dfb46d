namespace PelbeNia.Scanner.Collectors.Cim;

/// <summary>
/// Outcome of a single WQL query. A successful query carries the surfaced objects as ordered key/value
/// rows. A failed query carries a human-readable message so a caller can record a
/// warning without throwing (for example an unsupported CIM class, or the WMI provider being
/// unavailable in the current host).
/// </summary>
public sealed class CimQueryResult
{
    /// <summary>True when the query executed and rows were enumerated; false on any provider/access failure.</summary>
    public required bool Succeeded { get; init; }

    /// <summary>
    /// Surfaced objects as ordered key/value dictionaries. A null property value is omitted rather than
    /// surfaced as a typed-null sentinel, so callers can simply test key presence to know a field was not
    /// reported. Empty for a failed query and for a successful query with no matching rows.
    /// </summary>
    public required IReadOnlyList<IReadOnlyDictionary<string, object>> Rows { get; init; }

    /// <summary>
    /// Description of the failure (the exception message) when <see cref="Succeeded"/> is false; null otherwise.
    /// </summary>
    public string? ErrorMessage { get; init; }

    /// <summary>Builds a successful result with the supplied rows (may be empty).</summary>
    public static CimQueryResult Success(IReadOnlyList<IReadOnlyDictionary<string, object>> rows)
        => new()
        {
            Succeeded = true,
            Rows = rows,
        };

    /// <summary>Builds a failed result carrying the given reason. <see cref="Rows"/> is empty.</summary>
    public static CimQueryResult Failure(string errorMessage)
        => new()
        {
            Succeeded = false,
            Rows = Array.Empty<IReadOnlyDictionary<string, object>>(),
            ErrorMessage = errorMessage,
        };
}
