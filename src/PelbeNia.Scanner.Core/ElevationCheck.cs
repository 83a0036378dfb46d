using System.Runtime.Versioning;
using System.Security.Principal;

namespace PelbeNia.Scanner.Core;

/// <summary>
/// Checks whether the current process is running with elevated (Administrator) privileges.
///
/// <b>Advisory only</b> — the result is meant to be recorded in ScanRunRequest.RunningElevated, which the
/// orchestrator passes on to ScanContext.RunningElevated so individual collectors can report what they
/// could not collect rather than failing outright.
/// </summary>
[SupportedOSPlatform("windows")]
public static class ElevationCheck
{
    public static bool IsRunningElevated()
    {
        // The identity is disposed here; the principal is used only before the method returns.
        using var identity = WindowsIdentity.GetCurrent();
        var principal = new WindowsPrincipal(identity);
        // This reports Administrator role membership of the process token, so a non-elevated admin
        // session returns false.
        return principal.IsInRole(WindowsBuiltInRole.Administrator);
    }
}
