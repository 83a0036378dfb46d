namespace PelbeNia.Scanner.Core;

/// <summary>
/// Windows support levels — client (Windows 10/11) and server (Server 2016/2019/2022/2025) SKUs, with
/// Windows versions older than these classified as <see cref="Unsupported"/>.
/// </summary>
public enum SupportedOperatingSystem
{
    Windows10,
    Windows11,
    WindowsServer2016,
    WindowsServer2019,
    WindowsServer2022,
    WindowsServer2025,
    /// <summary>
    /// Unsupported comes last; the classifier returns it for builds below each floor.
    /// </summary>
    Unsupported
}
