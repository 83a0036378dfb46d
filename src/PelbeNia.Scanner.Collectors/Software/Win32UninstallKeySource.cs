using Microsoft.Win32;
using PelbeNia.Scanner.Contracts.Collectors;

namespace PelbeNia.Scanner.Collectors.Software;

/// <summary>
/// Registry-backed <see cref="IUninstallKeySource"/>: the only place the
/// Software Inventory collector actually touches the registry (installed-software
/// registry reads belong to the collector, not to
/// <c>RegistryReader</c> or the domain layer).
///
/// Following the collectors' granular-failure model, an unreadable hive or an
/// unreadable/corrupt subkey is reported as a <see cref="CollectorWarning"/>
/// rather than thrown, so the rest of the branch's rows (and the other two
/// branches) are still returned. A hive that simply does not exist, or an
/// empty uninstall key, yields no rows and no warning -- these are normal,
/// common conditions, not problems.
/// </summary>
public sealed class Win32UninstallKeySource : IUninstallKeySource
{
    public UninstallKeySourceResult ReadUninstallKeys(
        RegistryHive hive,
        RegistryView view,
        string uninstallPath,
        string sourceTag)
    {
        var warnings = new List<CollectorWarning>();
        var rows = new List<UninstallKeyRow>();

        // Open the hive branch, recording failures as warnings rather than
        // throwing.
        try
        {
            using var baseKey = RegistryKey.OpenBaseKey(hive, view);
            // Opened read-only; a null result means the branch is absent, which is not reported as
            // a warning.
            using var uninstallKey = baseKey.OpenSubKey(uninstallPath);

            if (uninstallKey is null)
            {
                // Missing hive/branch: not an error, just nothing under this root.
                return new UninstallKeySourceResult { Rows = rows, Warnings = warnings };
            }

            // The name list is taken once up front, so subkeys added or removed during the loop
            // are not seen.
            var subKeyNames = uninstallKey.GetSubKeyNames();
            foreach (var subKeyName in subKeyNames)
            {
                // Each subkey has its own try so one unreadable entry costs only that row, not the
                // rest of the branch.
                try
                {
                    var row = ReadEntry(uninstallKey, subKeyName);
                    if (row is not null)
                    {
                        rows.Add(row);
                    }
                }
                catch (System.Security.SecurityException ex)
                {
                    warnings.Add(new CollectorWarning
                    {
                        Code = "software_inventory_subkey_access_denied",
                        Message = $"Access denied reading uninstall subkey under {sourceTag}: {ex.Message}"
                    });
                }
                catch (UnauthorizedAccessException ex)
                {
                    warnings.Add(new CollectorWarning
                    {
                        Code = "software_inventory_subkey_access_denied",
                        Message = $"Access denied reading uninstall subkey under {sourceTag}: {ex.Message}"
                    });
                }
                catch (Exception ex)
                {
                    // Other per-subkey failures get a distinct code so they can be told apart from
                    // access denials.
                    warnings.Add(new CollectorWarning
                    {
                        Code = "software_inventory_subkey_error",
                        Message = $"{ex.GetType().Name} reading uninstall subkey under {sourceTag}: {ex.Message}"
                    });
                }
            }
        }
        catch (System.Security.SecurityException ex)
        {
            warnings.Add(new CollectorWarning
            {
                Code = "software_inventory_hive_access_denied",
                Message = $"Access denied reading {sourceTag} uninstall key: {ex.Message}"
            });
        }
        catch (UnauthorizedAccessException ex)
        {
            warnings.Add(new CollectorWarning
            {
                Code = "software_inventory_hive_access_denied",
                Message = $"Access denied reading {sourceTag} uninstall key: {ex.Message}"
            });
        }
        catch (Exception ex)
        {
            warnings.Add(new CollectorWarning
            {
                Code = "software_inventory_hive_error",
                Message = $"{ex.GetType().Name} reading {sourceTag} uninstall key: {ex.Message}"
            });
        }

        // Reached on every path except the missing-branch return above; rows may be partial when
        // warnings exist.
        return new UninstallKeySourceResult { Rows = rows, Warnings = warnings };
    }

    private static UninstallKeyRow? ReadEntry(RegistryKey uninstallKey, string subKeyName)
    {
        using var subKey = uninstallKey.OpenSubKey(subKeyName);
        if (subKey is null)
        {
            // A subkey that vanished between listing and opening is skipped without any warning.
            return null;
        }

        return new UninstallKeyRow
        {
            SubKeyName = subKeyName,
            DisplayName = subKey.GetValue("DisplayName") as string,
            Publisher = subKey.GetValue("Publisher") as string,
            DisplayVersion = subKey.GetValue("DisplayVersion") as string,
            InstallLocation = subKey.GetValue("InstallLocation") as string,
            InstallDate = subKey.GetValue("InstallDate") as string,
            UninstallString = subKey.GetValue("UninstallString") as string,
            QuietUninstallString = subKey.GetValue("QuietUninstallString") as string,
            ParentKeyName = subKey.GetValue("ParentKeyName") as string,
            SystemComponent = subKey.GetValue("SystemComponent") is int sc && sc == 1
        };
    }
}
