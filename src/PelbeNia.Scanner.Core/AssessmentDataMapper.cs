/*
 * Turns an authorized session grant and a finished scan run into the upload payload. Session,
 * assessment and consent fields are copied from the grant, while timing, outcome lists, warnings
 * and errors come from the run. The optional sections are picked out of the run's results by
 * scan-type key, the strings that ScanProfileType.ScanTypeOf gives. When both workstation and
 * server results exist, the workstation data wins for security posture and disk volumes.
 */
using PelbeNia.Scanner.Authentication;
using PelbeNia.Scanner.Collectors.Pii;
using PelbeNia.Scanner.Collectors.Server;
using PelbeNia.Scanner.Collectors.Workstation;
using PelbeNia.Scanner.Contracts.Payload;

namespace PelbeNia.Scanner.Core;

using DeviceIdentity = PelbeNia.Scanner.Contracts.Payload.DeviceIdentity;

/// <summary>
/// Builds the v1 assessment payload from the grant, the run's result and the device identity. The
/// optional sections come from the results keyed by scan type; a section with no data stays null.
/// </summary>
public static class AssessmentDataMapper
{
    public const string SchemaVersion = "1.0";

    /// <summary>
    /// Neither the device identity nor the scanner version is checked, so a null identity simply
    /// leaves DeviceIdentity null.
    /// </summary>
    public static AssessmentData Build(AuthorizedScanSessionGrant session, ScanRunResult runResult, DeviceIdentity? deviceIdentity, string scannerVersion)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(runResult);

        var results = runResult.Results;
        // The "as" casts turn an entry of an unexpected type into null, so that section is
        // dropped.
        var workstation = results.GetValueOrDefault("workstation") as WorkstationInventory;
        var server = results.GetValueOrDefault("server") as ServerInventory;
        // Workstation volumes win; the server's are used only when the workstation list is null or
        // there is no workstation result.
        var volumes = workstation?.MachineFacts.LogicalVolumes ?? server?.MachineFacts?.LogicalVolumes;

        // The object cast gives both sides of the security posture ?? a common type, and an empty
        // volume list leaves DiskSpace null rather than wrapping an empty list.
        return new AssessmentData
        {
            SchemaVersion = SchemaVersion,
            ScannerVersion = scannerVersion,
            ScanSessionId = session.ScanSessionId,
            AssessmentId = session.AssessmentId,
            AssessmentLocationId = session.AssessmentLocationId,
            ScanScope = session.ScanScope,
            CollectionSource = session.CollectionSource,
            CreateCustomerDevice = session.CreateCustomerDevice,
            ConsentVersion = session.ConsentVersion,
            ScanStartedAt = runResult.StartedAt,
            ScanCompletedAt = runResult.CompletedAt,
            ScanTypesCompleted = runResult.ScanTypesCompleted,
            ScanTypesFailed = runResult.ScanTypesFailed,
            AuthorizedProfilesCompleted = runResult.AuthorizedProfilesCompleted,
            AuthorizedProfilesFailed = runResult.AuthorizedProfilesFailed,
            Warnings = runResult.Warnings,
            Errors = runResult.Errors,
            DeviceIdentity = deviceIdentity,
            SecurityPosture = (object?)workstation?.SecurityPosture ?? server?.SecurityPosture,
            DiskSpace = volumes is { Count: > 0 } ? new Dictionary<string, object> { ["logical_volumes"] = volumes } : null,
            NetworkInfo = Section(results, "network", "wifi", "external_ip"),
            PiiScan = results.GetValueOrDefault("pii") as PiiDiscoveryInventory,
            CustomData = Section(results, "workstation", "server"),
        };
    }

    /// <summary>The results of the named scan types that are present, or null when none is.</summary>
    private static Dictionary<string, object>? Section(IReadOnlyDictionary<string, object> results, params string[] scanTypes)
    {
        // For example, results holding "network" and "external_ip" but no "wifi" give a two-entry
        // section with only those keys.
        var section = scanTypes.Where(results.ContainsKey).ToDictionary(t => t, t => results[t]);
        return section.Count > 0 ? section : null;
    }
}
