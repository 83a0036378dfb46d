using System.Management;

namespace PelbeNia.Scanner.Collectors.Cim;

/// <summary>
/// Default <see cref="ICimQuery"/> implementation that executes WQL against
/// <c>System.Management</c> (WMI/CIM). A provider/access failure (for example the
/// <c>Win32_PhysicalMemory</c> class being unsupported on a Server Core image, or the WMI repository
/// being unavailable) is surfaced as a non-throwing failed <see cref="CimQueryResult"/> carrying the
/// exception message rather than an exception, so collectors can record a warning and move on.
/// </summary>
public sealed class CimQuery : ICimQuery
{
    /// <inheritdoc />
    public CimQueryResult Query(string wql, string ns = @"root\cimv2")
    {
        // Blank arguments throw before the try, so only WMI execution failures are turned into a
        // Failure result.
        ArgumentException.ThrowIfNullOrWhiteSpace(wql);
        ArgumentException.ThrowIfNullOrWhiteSpace(ns);

        try
        {
            var scope = new ManagementScope(ns);
            var query = new ObjectQuery(wql);
            using var searcher = new ManagementObjectSearcher(scope, query);
            using var collection = searcher.Get();

            var rows = new List<IReadOnlyDictionary<string, object>>();
            foreach (ManagementBaseObject managementObject in collection)
            {
                // Each management object is disposed once its properties are copied, so the
                // returned rows keep no reference to WMI objects.
                using (managementObject)
                {
                    // StringComparer.OrdinalIgnoreCase keeps the row shape stable across WMI properties
                    // that may be surfaced with differing casing; null property values are skipped so downstream
                    // parsers treat them as absent rather than carrying a typed-null sentinel.
                    var row = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                    foreach (PropertyData property in managementObject.Properties)
                    {
                        if (property.Value is not null)
                        {
                            // Assigning by index means a property name that differs only in casing
                            // overwrites the earlier value instead of throwing a duplicate-key
                            // error.
                            row[property.Name] = property.Value;
                        }
                    }

                    // A row is added even when every property was null, so the row count always
                    // matches the number of objects WMI returned.
                    rows.Add(row);
                }
            }

            return CimQueryResult.Success(rows);
        }
        catch (ManagementException ex)
        {
            // Only ManagementException and UnauthorizedAccessException are turned into results;
            // any other exception still propagates to the caller.
            return CimQueryResult.Failure(ex.Message);
        }
        catch (UnauthorizedAccessException ex)
        {
            // A WMI access-denied (unelevated host, COM security restriction, etc.) is reported as a
            // non-throwing result rather than a propagated exception so collectors record a warning
            // instead of crashing the run.
            return CimQueryResult.Failure(ex.Message);
        }
    }
}
