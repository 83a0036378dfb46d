using Microsoft.Win32;

namespace PelbeNia.Scanner.Collectors.Software;

/// <summary>
/// Reads installed-software display names from the Windows uninstall registry hierarchy
/// <c>HKLM\Software\Microsoft\Windows\CurrentVersion\Uninstall</c> plus its
/// <c>WOW6432Node</c> variants. The default implementation opens
/// <see cref="Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive, Microsoft.Win32.RegistryView)"/>,
/// opens each candidate child via <see cref="Microsoft.Win32.RegistryKey.OpenSubKey(string)"/>, and reads
/// only the <c>DisplayName</c> string value. There is no shell
/// callout, no <c>reg.exe</c>, and no interpretation of opaque binary payloads.
///
/// The abstraction keeps callers testable: a unit test can substitute a fake source that returns a
/// prepared list of display names without creating a real registry key.
/// </summary>
public interface IUninstallKeySource
{
    /// <summary>
    /// Reads bounded <c>DisplayName</c> values from the Uninstall key at
    /// <paramref name="uninstallPath"/> (typically
    /// <c>@"Software\Microsoft\Windows\CurrentVersion\Uninstall"</c>) inside
    /// <paramref name="hive"/>/<paramref name="view"/>, tagging each match with
    /// <paramref name="sourceTag"/> (for example <c>"native"</c>, <c>"wow6432"</c>, or
    /// <c>"current-user"</c>). Absent or access-denied source keys are skipped rather than fabricated;
    /// other registry errors (for example a hive that could not be loaded) are reported via a
    /// <see cref="UninstallKeySourceResult"/> with a safe diagnostic message and never echo raw key
    /// names or values.
    /// </summary>
    UninstallKeySourceResult ReadUninstallKeys(RegistryHive hive, RegistryView view, string uninstallPath, string sourceTag);
}
