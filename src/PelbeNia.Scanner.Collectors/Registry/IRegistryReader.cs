using Microsoft.Win32;

namespace PelbeNia.Scanner.Collectors.Registry;

/// <summary>
/// Thin read-only abstraction over the Windows registry for collectors that enumerate installed software
/// or legacy AV producers. The default Windows implementation uses
/// <see cref="Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive, Microsoft.Win32.RegistryView)"/>
/// with <see cref="Microsoft.Win32.RegistryKey.OpenSubKey(string)"/> to enumerate installed software
/// from <c>HKLM\Software\Microsoft\Windows\CurrentVersion\Uninstall</c> and the
/// <c>WOW6432Node</c> variants and to read explicit AV/RMM marker paths. There is no shell callout, no
/// <c>reg.exe</c>, and no interpretation of opaque binary payloads: this interface stays at the
/// key/value/enumeration level and exposes only those operations.
///
/// The abstraction keeps callers testable: a unit test can substitute a fake reader to exercise a
/// producer's marker/DisplayName detection against synthetic key/value/enumeration data without creating
/// real registry keys.
/// </summary>
public interface IRegistryReader
{
    /// <summary>
    /// Reads the string value at <paramref name="subKeyPath"/>\<paramref name="valueName"/> under
    /// <paramref name="hive"/>/<paramref name="view"/>. An empty
    /// <paramref name="valueName"/> reads the key's default value. Failures are reported as a
    /// <see cref="RegistryReadStatus"/> rather than thrown.
    /// </summary>
    RegistryReadResult ReadValue(RegistryHive hive, RegistryView view, string subKeyPath, string valueName);

    /// <summary>
    /// Reports whether the key at <paramref name="subKeyPath"/> exists under <paramref name="hive"/>/<paramref name="view"/>.
    /// Used for SubKeyName marker matching, which never reads a value from the candidate key.
    /// </summary>
    RegistryKeyExistsResult KeyExists(RegistryHive hive, RegistryView view, string subKeyPath);

    /// <summary>
    /// Enumerates the sub-key names directly under <paramref name="subKeyPath"/> under <paramref name="hive"/>/<paramref name="view"/>.
    /// Does not recurse.
    /// </summary>
    RegistrySubKeyNamesResult GetSubKeyNames(RegistryHive hive, RegistryView view, string subKeyPath);
}

/// <summary>Outcome category for a single registry read.</summary>
public enum RegistryReadStatus
{
    /// <summary>The value was read; <see cref="RegistryReadResult.Value"/> carries the string data.</summary>
    Success = 0,

    /// <summary>The key or value was absent in this hive/view; callers skip this source cleanly.</summary>
    NotFound,

    /// <summary>Access to the key or value was denied; callers record a non-throwing warning and continue.</summary>
    AccessDenied,

    /// <summary>Another registry error occurred (for example the hive was not loaded); reason is reported safely.</summary>
    Error,
}
