/*
 * Drives HttpScannerApiClient against a ScannerApiServer listening on a free loopback port, and
 * against a canned handler that returns a gateway error. The constructor picks the port, starts
 * the server and points the client at its BaseUrl. Dispose releases the HttpClient first and then
 * the server. The first test chains every call of a scan session, building each request from the
 * previous response. The second checks how refusals turn into ScannerApiException.
 */
using System.Net;
using System.Net.Sockets;
using PelbeNia.Scanner.Api.Http;
using PelbeNia.Scanner.Contracts.Api;
using PelbeNia.Scanner.Stubs;
using PelbeNia.Scanner.Tests.Support;
using PelbeNia.Scanner.Tests.Upload;

namespace PelbeNia.Scanner.Tests.Api;

public sealed class HttpScannerApiClientTests : IDisposable
{
    private readonly ScannerApiServer _server;
    private readonly HttpClient _http = new();
    private readonly HttpScannerApiClient _client;

    public HttpScannerApiClientTests()
    {
        // Binding port 0 lets the OS choose a free port; the listener is stopped at once so that
        // ScannerApiServer can bind the same number.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        _server = new ScannerApiServer(port);
        _server.Start();
        _client = new HttpScannerApiClient(_server.BaseUrl, _http);
    }

    public void Dispose()
    {
        _http.Dispose();
        _server.Dispose();
    }

    [Fact]
    public async Task One_whole_session_runs_over_http_against_the_stand_in()
    {
        var ct = CancellationToken.None;
        var created = await _client.CreateDeviceSessionAsync(new CreateDeviceSessionRequest { ScannerVersion = "2.0.4", SchemaVersionsSupported = new[] { "1.0" } }, ct);
        // The poll reuses the id and device code from the create response, and the grant it
        // returns supplies the upload token and scan session id that every later call needs.
        var grant = await _client.PollDeviceSessionAsync(new PollDeviceSessionRequest { DeviceSessionId = created.DeviceSessionId, DeviceCode = created.DeviceCode }, ct);
        Assert.Equal(DeviceSessionStatus.Authorized, grant.Status);
        Assert.Equal(new[] { "workstation_standard", "server_standard" }, grant.AuthorizedScanProfiles);

        var checkIn = await _client.CheckInAsync(new CheckInRequest { UploadToken = grant.UploadToken, ScanSessionId = grant.ScanSessionId, ProgressPercentage = 50 }, ct);
        Assert.Equal(SessionStatus.Paired, checkIn.SessionStatus);

        var upload = await _client.CompleteUploadAsync(new CompleteUploadRequest
        {
            UploadToken = grant.UploadToken,
            IdempotencyKey = Guid.NewGuid().ToString(),
            ContentHash = "abc",
            AssessmentData = UploadRecoveryCoordinatorTests.Payload(grant.ScanSessionId!),
        }, ct);
        Assert.False(string.IsNullOrEmpty(upload.ReceiptId));

        var status = await _client.GetUploadStatusAsync(new GetUploadStatusRequest { ScanSessionId = grant.ScanSessionId, ReceiptId = upload.ReceiptId }, ct);
        Assert.Equal(SessionStatus.AssessmentUploaded, status.SessionStatus);
        Assert.True(status.UploadReceived);
    }

    [Fact]
    public async Task A_refusal_arrives_with_the_backend_code_and_message()
    {
        var created = await _client.CreateDeviceSessionAsync(new CreateDeviceSessionRequest(), CancellationToken.None);

        var refusal = await Assert.ThrowsAsync<ScannerApiException>(() =>
            _client.PollDeviceSessionAsync(new PollDeviceSessionRequest { DeviceSessionId = created.DeviceSessionId, DeviceCode = "wrong" }, CancellationToken.None));

        Assert.Equal(ScannerErrorCodes.DeviceCodeInvalid, refusal.ErrorCode);
        Assert.Equal("The supplied device_code does not match this device_session_id.", refusal.Message);

        // The handler answers every request with an HTML 502, so the host is never contacted. With
        // no backend error body to read, the client reports an http_<status> code and uses the
        // reason phrase as the message.
        var gateway = new HttpScannerApiClient("https://backend.invalid/functions",
            new HttpClient(new FuncHandler(_ => FuncHandler.Text("<html>bad gateway</html>", HttpStatusCode.BadGateway))));
        var bare = await Assert.ThrowsAsync<ScannerApiException>(() => gateway.CheckInAsync(new CheckInRequest(), CancellationToken.None));
        Assert.Equal("http_502", bare.ErrorCode);
        Assert.Equal("Bad Gateway", bare.Message);
    }
}
