/*
 * In-memory implementations of the WMI query and registry reader interfaces, for collector tests.
 * FakeCim takes the class name from the query's FROM clause and records each query as
 * namespace:class. It then returns that class's rows, empty rows or a failure. FakeRegistry looks
 * up values, existing keys and subkey names by path only, ignoring hive and view. All lookups
 * ignore case.
 */
using System.Text.RegularExpressions;
using Microsoft.Win32;
using PelbeNia.Scanner.Collectors.Cim;
using PelbeNia.Scanner.Collectors.Registry;

namespace PelbeNia.Scanner.Tests.Support;

/// <summary>WMI as a table of rows per CIM class (the class after FROM); a listed class fails.</summary>
public sealed class FakeCim : ICimQuery
{
    public Dictionary<string, Dictionary<string, object>[]> Rows { get; } = new(StringComparer.OrdinalIgnoreCase);
    public HashSet<string> Failing { get; } = new(StringComparer.OrdinalIgnoreCase);
    public List<string> Queries { get; } = new();

    public CimQueryResult Query(string wql, string ns = @"root\cimv2")
    {
        // Only the word right after FROM is taken, so "SELECT Name FROM Win32_Service WHERE
        // State='Running'" gives Win32_Service.
        var cimClass = Regex.Match(wql, @"FROM\s+(\w+)", RegexOptions.IgnoreCase).Groups[1].Value;
        // The query is recorded before the failure check, so tests can see that a failing class
        // was still queried.
        Queries.Add($@"{ns}:{cimClass}");
        if (Failing.Contains(cimClass)) return CimQueryResult.Failure($"Invalid class {cimClass}");
        return CimQueryResult.Success(Rows.TryGetValue(cimClass, out var rows) ? rows : Array.Empty<Dictionary<string, object>>());
    }
}

/// <summary>HKLM as values by <c>key\value</c> path, existing keys and subkey names.</summary>
public sealed class FakeRegistry : IRegistryReader
{
    public Dictionary<string, object> Values { get; } = new(StringComparer.OrdinalIgnoreCase);
    public HashSet<string> Keys { get; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, string[]> SubKeys { get; } = new(StringComparer.OrdinalIgnoreCase);

    public RegistryReadResult ReadValue(RegistryHive hive, RegistryView view, string subKeyPath, string valueName) =>
        Values.TryGetValue($@"{subKeyPath}\{valueName}", out var value) ? RegistryReadResult.Success(value) : RegistryReadResult.NotFound;

    public RegistryKeyExistsResult KeyExists(RegistryHive hive, RegistryView view, string subKeyPath) =>
        RegistryKeyExistsResult.Found(Keys.Contains(subKeyPath));

    public RegistrySubKeyNamesResult GetSubKeyNames(RegistryHive hive, RegistryView view, string subKeyPath) =>
        SubKeys.TryGetValue(subKeyPath, out var names) ? RegistrySubKeyNamesResult.Success(names) : RegistrySubKeyNamesResult.NotFound;
}
