/*
 * Holds an operating system's kind, product name, build number and server flag.
 */
namespace PelbeNia.Scanner.Core;

public sealed record OperatingSystemInfo(
    SupportedOperatingSystem Kind,
    string ProductName,
    int BuildNumber,
    bool IsServer)
{
    /// <summary>
    /// True for every kind except Unsupported.
    /// </summary>
    public bool IsSupported => Kind is not SupportedOperatingSystem.Unsupported;
}
