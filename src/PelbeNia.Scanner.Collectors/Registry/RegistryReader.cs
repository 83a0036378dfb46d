using Microsoft.Win32;

namespace PelbeNia.Scanner.Collectors.Registry;

/// <summary>
/// Concrete reader backed by <c>Microsoft.Win32.RegistryKey</c>
/// (<c>OpenBaseKey</c> + <c>OpenSubKey</c>), so any <see cref="RegistryHive"/>
/// and <see cref="RegistryView"/> (32- or 64-bit) can be targeted.
///
/// Every operation catches the failure modes that are routine on managed
/// endpoints:
///
/// - SecurityException / UnauthorizedAccessException → <c>AccessDenied</c>
/// - Any other registry I/O or corrupt-hive failure  → <c>Error</c>
///
/// None of these exceptions propagate out of this type; callers only see
/// the returned status.
/// </summary>
public sealed class RegistryReader : IRegistryReader
{
    public RegistryReadResult ReadValue(
        RegistryHive hive,
        RegistryView view,
        string subKeyPath,
        string valueName)
    {
        // A blank key path or a null value name throws before the try, so caller errors are never
        // turned into a status; an empty value name reads the key's default value.
        ArgumentException.ThrowIfNullOrWhiteSpace(subKeyPath);
        ArgumentNullException.ThrowIfNull(valueName);

        try
        {
            using var baseKey = RegistryKey.OpenBaseKey(hive, view);
            using var subKey = baseKey.OpenSubKey(subKeyPath);

            if (subKey is null)
            {
                return RegistryReadResult.NotFound;
            }

            var value = subKey.GetValue(valueName);
            // A missing value and a missing key both map to the same NotFound result.
            return value is null
                ? RegistryReadResult.NotFound
                : RegistryReadResult.Success(value);
        }
        catch (System.Security.SecurityException ex)
        {
            return RegistryReadResult.AccessDenied(ex.Message);
        }
        catch (UnauthorizedAccessException ex)
        {
            return RegistryReadResult.AccessDenied(ex.Message);
        }
        catch (Exception ex)
        {
            return RegistryReadResult.Error(ex.Message);
        }
    }

    public RegistryKeyExistsResult KeyExists(
        RegistryHive hive,
        RegistryView view,
        string subKeyPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(subKeyPath);

        try
        {
            using var baseKey = RegistryKey.OpenBaseKey(hive, view);
            using var subKey = baseKey.OpenSubKey(subKeyPath);
            // A missing key is Success with Exists false, unlike ReadValue and GetSubKeyNames,
            // which return NotFound.
            return RegistryKeyExistsResult.Found(subKey is not null);
        }
        catch (System.Security.SecurityException ex)
        {
            return RegistryKeyExistsResult.AccessDenied(ex.Message);
        }
        catch (UnauthorizedAccessException ex)
        {
            return RegistryKeyExistsResult.AccessDenied(ex.Message);
        }
        catch (Exception ex)
        {
            return RegistryKeyExistsResult.Error(ex.Message);
        }
    }

    public RegistrySubKeyNamesResult GetSubKeyNames(
        RegistryHive hive,
        RegistryView view,
        string subKeyPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(subKeyPath);

        try
        {
            using var baseKey = RegistryKey.OpenBaseKey(hive, view);
            using var subKey = baseKey.OpenSubKey(subKeyPath);

            if (subKey is null)
            {
                return RegistrySubKeyNamesResult.NotFound;
            }

            // Only immediate children are listed, not the whole subtree.
            return RegistrySubKeyNamesResult.Success(subKey.GetSubKeyNames());
        }
        catch (System.Security.SecurityException ex)
        {
            return RegistrySubKeyNamesResult.AccessDenied(ex.Message);
        }
        catch (UnauthorizedAccessException ex)
        {
            return RegistrySubKeyNamesResult.AccessDenied(ex.Message);
        }
        catch (Exception ex)
        {
            return RegistrySubKeyNamesResult.Error(ex.Message);
        }
    }
}
