using PelbeNia.Scanner.Api.Mock;
using PelbeNia.Scanner.Contracts.Api;

namespace PelbeNia.Scanner.Tests.Support;

/// <summary>
/// Points the user's local data folder (where <c>SessionPaths</c> keeps session folders) at a
/// temporary folder for the tests of this collection, and removes it afterwards.
/// </summary>
public sealed class SessionRootFixture : IDisposable
{
    private readonly string? _previous = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
    private readonly string _root = Directory.CreateTempSubdirectory("scanner-data-").FullName;

    public SessionRootFixture() => Environment.SetEnvironmentVariable("XDG_DATA_HOME", _root);

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _previous);
        Directory.Delete(_root, recursive: true);
    }
}

[CollectionDefinition(Name)]
public sealed class SessionRootCollection : ICollectionFixture<SessionRootFixture>
{
    public const string Name = "session folders";
}

/// <summary>A clock the test moves by hand.</summary>
public sealed class ManualClock : TimeProvider
{
    public DateTimeOffset Now { get; set; } = DateTimeOffset.UtcNow;

    public override DateTimeOffset GetUtcNow() => Now;
}

public static class MockSessions
{
    /// <summary>A session authorized through the mock's own create and poll calls: a real upload token.</summary>
    public static async Task<PollDeviceSessionResponse> AuthorizeAsync(MockScannerApiClient api)
    {
        var created = await api.CreateDeviceSessionAsync(new CreateDeviceSessionRequest { ScannerVersion = "2.0.4" }, CancellationToken.None);
        return await api.PollDeviceSessionAsync(new PollDeviceSessionRequest { DeviceSessionId = created.DeviceSessionId, DeviceCode = created.DeviceCode }, CancellationToken.None);
    }
}

/// <summary>Real time, except that every delay is over at once, so polling tests need not wait.</summary>
public sealed class InstantDelays : TimeProvider
{
    public override ITimer CreateTimer(TimerCallback callback, object? state, TimeSpan dueTime, TimeSpan period) =>
        base.CreateTimer(callback, state, TimeSpan.Zero, period);
}
