namespace PelbeNia.Scanner.Collectors.Cim;

/// <summary>
/// Thin abstraction over WMI/CIM (<c>System.Management</c> on Windows) for executing WQL queries and
/// surfacing the results as ordered key/value objects that collectors parse into typed models. Injecting
/// this interface lets collector logic be unit-tested without touching the real WMI namespace, and keeps
/// WMI failure handling in one place: a query failure (unsupported CIM class, provider unavailable, access
/// denied) returns a non-throwing failed <see cref="CimQueryResult"/> rather than throwing.
/// </summary>
public interface ICimQuery
{
    /// <summary>
    /// Executes <paramref name="wql"/> against the <paramref name="ns">WMI namespace</paramref> (defaults
    /// to <c>root\cimv2</c>) and returns the surfaced objects. Provider/access failures are reported via a
    /// non-throwing result, never an exception.
    /// </summary>
    CimQueryResult Query(string wql, string ns = @"root\cimv2");
}
