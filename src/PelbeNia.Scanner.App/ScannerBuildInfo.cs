/*
 * Collects the scanner's build constants and offers two helpers that describe the host machine.
 * The helpers catch failures or map unknown values instead of throwing.
 */
using System.Runtime.InteropServices;
using PelbeNia.Scanner.Contracts.Api;
using PelbeNia.Scanner.Core;

namespace PelbeNia.Scanner.App;

/// <summary>
/// Single source of truth for the scanner build.
/// </summary>
public static class ScannerBuildInfo
{
    // Product
    public const string CompanyName = "PelbeNia, LLC";
    public const string ProductName = "PelbeNia Assessment Scanner";
    public const string ExecutableName = "PelbeNia.Scanner.exe";

    // Version
    public const string ScannerVersion = "2.0.4";

    // Channel — production builds must use ReleaseChannel.Production
    public const ReleaseChannel Channel = ReleaseChannel.Production;
    public const bool IsProductionBuild = true;

    /// <summary>
    /// Holds exactly one entry, the schema version defined by the data mapper.
    /// </summary>
    public static readonly IReadOnlyList<string> SupportedSchemaVersions =
        new[] { AssessmentDataMapper.SchemaVersion };

    // Build
    public const string ScannerBuild = "production";

    public static string DescribeOperatingSystem()
    {
        try
        {
            return OperatingSystemSupport.Detect().ProductName;
        }
        catch
        {
            // If detection throws, the runtime's raw OS version string is returned instead.
            return Environment.OSVersion.VersionString;
        }
    }

    public static string DescribeArchitecture()
    {
        var architecture = RuntimeInformation.OSArchitecture;
        // Known architectures map to short lowercase names, for example X64 to "x64". Any other
        // value falls back to its enum name in lowercase.
        return architecture switch
        {
            Architecture.X64 => "x64",
            Architecture.Arm64 => "arm64",
            Architecture.X86 => "x86",
            Architecture.Arm => "arm",
            _ => architecture.ToString().ToLowerInvariant(),
        };
    }
}
