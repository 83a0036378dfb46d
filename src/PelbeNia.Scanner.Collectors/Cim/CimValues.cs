using System.Globalization;
using PelbeNia.Scanner.Contracts.Collectors;

namespace PelbeNia.Scanner.Collectors.Cim;

/// <summary>
/// Reads typed values out of <see cref="CimQueryResult"/> rows (numbers arrive boxed as their CIM
/// types, dates as DMTF strings) and runs a query so that a failed result becomes a warning instead
/// of ending the collector.
/// </summary>
public static class CimValues
{
    /// <summary>The rows of <paramref name="wql"/>, or null with a warning when the query failed.</summary>
    public static IReadOnlyList<IReadOnlyDictionary<string, object>>? TryQuery(
        this ICimQuery cim, string wql, string ns, string warningCode, List<CollectorWarning> warnings)
    {
        var result = cim.Query(wql, ns);
        if (result.Succeeded)
        {
            return result.Rows;
        }

        warnings.Add(new CollectorWarning { Code = warningCode, Message = $"{wql} ({ns}) failed: {result.ErrorMessage ?? "query failed"}" });
        return null;
    }

    public static string? String(this IReadOnlyDictionary<string, object> row, string name) =>
        row.TryGetValue(name, out var value) ? value?.ToString() : null;

    public static ulong? UInt64(this IReadOnlyDictionary<string, object> row, string name) =>
        Number(row, name, v => Convert.ToUInt64(v, CultureInfo.InvariantCulture));

    public static long? Int64(this IReadOnlyDictionary<string, object> row, string name) =>
        Number(row, name, v => Convert.ToInt64(v, CultureInfo.InvariantCulture));

    public static bool? Bool(this IReadOnlyDictionary<string, object> row, string name) =>
        row.TryGetValue(name, out var value) && value is bool flag ? flag : null;

    public static IReadOnlyList<string> Strings(this IReadOnlyDictionary<string, object> row, string name) =>
        row.TryGetValue(name, out var value) && value is string[] values ? values : Array.Empty<string>();

    public static DateTime? Date(this IReadOnlyDictionary<string, object> row, string name) =>
        ParseDmtf(row.String(name));

    /// <summary>
    /// Parses a CIM DMTF datetime (<c>yyyyMMddHHmmss.ffffff+UUU</c>, the offset in minutes) to UTC;
    /// null when absent or malformed. System.Management's converter does not exist off Windows.
    /// </summary>
    public static DateTime? ParseDmtf(string? dmtf)
    {
        if (dmtf is null || dmtf.Length != 25 || dmtf[14] != '.' || (dmtf[21] != '+' && dmtf[21] != '-'))
        {
            return null;
        }

        if (!DateTime.TryParseExact(dmtf[..21], "yyyyMMddHHmmss.ffffff", CultureInfo.InvariantCulture, DateTimeStyles.None, out var local)
            || !int.TryParse(dmtf[22..], NumberStyles.None, CultureInfo.InvariantCulture, out var offsetMinutes))
        {
            return null;
        }

        var offset = TimeSpan.FromMinutes(dmtf[21] == '-' ? -offsetMinutes : offsetMinutes);
        return new DateTimeOffset(local, offset).UtcDateTime;
    }

    private static T? Number<T>(IReadOnlyDictionary<string, object> row, string name, Func<object, T> convert)
        where T : struct
    {
        if (!row.TryGetValue(name, out var value) || value is null)
        {
            return null;
        }

        try
        {
            return convert(value);
        }
        catch (Exception ex) when (ex is FormatException or InvalidCastException or OverflowException)
        {
            return null;
        }
    }
}
