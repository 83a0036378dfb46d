using System;
using System.Runtime.Versioning;
using Microsoft.Win32;

namespace PelbeNia.Scanner.Core;

/// <summary>
/// Detects and classifies the operating system the scanner is running on —
/// Windows 10, Windows 11, Server 2016, Server 2019, Server 2022, and Server 2025 are the supported floor.
///
/// Implemented by reading the Registry directly (HKLM\SOFTWARE\Microsoft\Windows NT\CurrentVersion):
/// InstallationType tells Server from client Windows, and CurrentBuildNumber picks the release.
/// </summary>
[SupportedOSPlatform("windows")]
public static class OperatingSystemSupport
{
    private const string CurrentVersionKeyPath = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion";

    /// <summary>Reads the machine's OS identity from CurrentVersion, e.g.
    /// ProductName="Windows Server 2022", CurrentBuildNumber="20348", InstallationType="Server".</summary>
    public static OperatingSystemInfo Detect()
    {
        using RegistryKey? key = Registry.LocalMachine.OpenSubKey(CurrentVersionKeyPath);
        // A missing key or value falls back to defaults instead of throwing, giving an Unsupported
        // classification with build 0.
        string productName = key?.GetValue("ProductName") as string ?? "Unknown Windows version";
        string installationType = key?.GetValue("InstallationType") as string ?? "Client";
        // A non-numeric build value parses as 0, which is below every threshold and classifies as
        // Unsupported.
        int buildNumber = int.TryParse(key?.GetValue("CurrentBuildNumber") as string ?? "0", out int parsed) ? parsed : 0;

        bool isServer = installationType.Contains("Server", StringComparison.OrdinalIgnoreCase);

        // Thresholds are checked highest first, so each build lands in the newest release it
        // reaches; a server at build 20348 is Server 2022, and a client at 22000 is Windows 11.
        SupportedOperatingSystem classification = isServer
            ? buildNumber >= 26040 ? SupportedOperatingSystem.WindowsServer2025
              : buildNumber >= 20348 ? SupportedOperatingSystem.WindowsServer2022
              : buildNumber >= 17763 ? SupportedOperatingSystem.WindowsServer2019
              : buildNumber >= 14393 ? SupportedOperatingSystem.WindowsServer2016
              : SupportedOperatingSystem.Unsupported
            : buildNumber >= 22000 ? SupportedOperatingSystem.Windows11
              : buildNumber >= 10240 ? SupportedOperatingSystem.Windows10
              : SupportedOperatingSystem.Unsupported;

        return new OperatingSystemInfo(classification, productName, buildNumber, isServer);
    }
}
