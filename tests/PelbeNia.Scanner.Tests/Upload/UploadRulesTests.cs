/*
 * Checks three things: payload validation rules, how server upload status maps to a recovery
 * action, and storage behaviour for the session-folder sweep and token expiry. Validation errors
 * are matched by their exact text. The storage tests join the session-root collection, so their
 * folders are created under a temporary data folder.
 */
using PelbeNia.Scanner.Api.Mock;
using PelbeNia.Scanner.Contracts.Payload;
using PelbeNia.Scanner.Contracts.Session;
using PelbeNia.Scanner.Storage;
using PelbeNia.Scanner.Tests.Support;
using PelbeNia.Scanner.Upload;

namespace PelbeNia.Scanner.Tests.Upload;

using DeviceIdentity = PelbeNia.Scanner.Contracts.Payload.DeviceIdentity;

public sealed class PayloadValidatorTests
{
    /// <summary>
    /// Only NetworkInfo takes the optional section, so one helper serves both the identity rules
    /// and the section-shape rule.
    /// </summary>
    private static AssessmentData Payload(ScanScope scope, CollectionSource source, bool createDevice, DeviceIdentity? identity, object? section = null) => new()
    {
        SchemaVersion = "1.0",
        ScannerVersion = "2.0.4",
        ScanSessionId = "s",
        ScanScope = scope,
        CollectionSource = source,
        CreateCustomerDevice = createDevice,
        DeviceIdentity = identity,
        NetworkInfo = section,
    };

    private static readonly DeviceIdentity Identity = new() { FingerprintHash = "f", FingerprintVersion = "1" };

    [Fact]
    public void Scope_identity_and_source_rules()
    {
        Assert.True(PayloadValidator.Validate(Payload(ScanScope.Device, CollectionSource.CustomerDevice, true, Identity)).IsValid);
        Assert.Contains("device_identity is required when scan_scope is 'device'.", PayloadValidator.Validate(Payload(ScanScope.Device, CollectionSource.CustomerDevice, true, null)).Errors);
        Assert.Contains("device_identity must not be present when scan_scope is 'location'.", PayloadValidator.Validate(Payload(ScanScope.Location, CollectionSource.TechnicianDevice, false, Identity)).Errors);
        // create_customer_device true is rejected for a technician device even in location scope
        // with no identity.
        Assert.Contains("create_customer_device must be false when collection_source is 'technician_device'.", PayloadValidator.Validate(Payload(ScanScope.Location, CollectionSource.TechnicianDevice, true, null)).Errors);
    }

    [Fact]
    public void A_v1_section_must_be_an_object()
    {
        // A string is refused here, and an array on the next line. An anonymous object with any
        // member passes, so the rule checks the JSON shape, not the content.
        Assert.Contains("'network_info' must be a JSON object when present.", PayloadValidator.Validate(Payload(ScanScope.Location, CollectionSource.TechnicianDevice, false, null, "text")).Errors);
        Assert.Contains("'network_info' must be a JSON object when present.", PayloadValidator.Validate(Payload(ScanScope.Location, CollectionSource.TechnicianDevice, false, null, new[] { 1 })).Errors);
        Assert.True(PayloadValidator.Validate(Payload(ScanScope.Location, CollectionSource.TechnicianDevice, false, null, new { subnets = 1 })).IsValid);
    }
}

public sealed class UploadStatusRecoveryTests
{
    [Fact]
    public async Task Server_status_maps_to_the_recovery_action()
    {
        var api = new MockScannerApiClient();
        // A session the mock does not know maps to ReclaimSession.
        var unknown = await UploadStatusRecovery.RecoverAsync(api, "no-such-session", "token", null, CancellationToken.None);
        Assert.Equal(UploadRecoveryAction.ReclaimSession, unknown.Action);

        var grant = await MockSessions.AuthorizeAsync(api);
        // A session that is authorized but has no upload yet maps to RetryUpload.
        var open = await UploadStatusRecovery.RecoverAsync(api, grant.ScanSessionId!, grant.UploadToken!, null, CancellationToken.None);
        Assert.Equal(UploadRecoveryAction.RetryUpload, open.Action);

        // An empty session id fails argument checking before any status lookup.
        await Assert.ThrowsAsync<ArgumentException>(() => UploadStatusRecovery.RecoverAsync(api, "", "token", null, CancellationToken.None));
    }
}

[Collection(SessionRootCollection.Name)]
public sealed class StorageTests
{
    [Fact]
    public void Sweep_deletes_only_folders_older_than_the_maximum_age()
    {
        var old = SessionPaths.GetSessionDirectory("sweep-old", elevated: false);
        var fresh = SessionPaths.GetSessionDirectory("sweep-fresh", elevated: false);
        // Setting one folder's write time eight days back puts it past the seven-day limit, while
        // the new folder stays under it.
        Directory.SetLastWriteTimeUtc(old, DateTime.UtcNow.AddDays(-8));

        SessionPaths.SweepExpiredSessions(TimeSpan.FromDays(7), elevated: false);

        Assert.False(Directory.Exists(old));
        Assert.True(Directory.Exists(fresh));
        // Deletes the kept folder, which also checks that DeleteSessionDirectory removes it.
        SessionPaths.DeleteSessionDirectory("sweep-fresh", false);
        Assert.False(Directory.Exists(fresh));
    }

    [Fact]
    public void Token_is_valid_only_before_its_expiry()
    {
        var directory = SessionPaths.GetSessionDirectory("token-expiry", elevated: false);
        var expiresAt = DateTimeOffset.UtcNow.AddMinutes(5);
        var store = new ProtectedTokenStore();
        store.Save(directory, "tok-123", expiresAt);

        // Validity ends at the expiry instant itself. One second earlier returns the token, and
        // exactly at expiresAt returns null.
        Assert.Equal("tok-123", store.LoadIfValid(directory, expiresAt.AddSeconds(-1)));
        Assert.Null(store.LoadIfValid(directory, expiresAt));
        SessionPaths.DeleteSessionDirectory("token-expiry", false);
    }
}
