// Stand-in for the scanner backend. It serves the five functions the scanner calls over HTTP on
// 127.0.0.1 by handing each request to one in-memory MockScannerApiClient and writing its answer
// back; a refusal or an invalid request becomes HTTP 400 with {"error": code, "message": text}.
using System.Net;
using System.Text.Json;
using PelbeNia.Scanner.Api.Mock;
using PelbeNia.Scanner.Contracts.Api;
using PelbeNia.Scanner.Contracts.Api.Json;

namespace PelbeNia.Scanner.Stubs;

/// <summary>The scanner backend stand-in: HTTP on loopback in front of <see cref="MockScannerApiClient"/>.</summary>
public sealed class ScannerApiServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly MockScannerApiClient _api = new();
    private readonly MockScenario? _scenario;

    /// <param name="scenario">Queued for each new device session; null keeps the mock's default.</param>
    public ScannerApiServer(int port, MockScenario? scenario = null)
    {
        _scenario = scenario;
        BaseUrl = $"http://127.0.0.1:{port}/functions";
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
    }

    public string BaseUrl { get; }

    public void Start()
    {
        _listener.Start();
        _ = Task.Run(AcceptLoopAsync);
    }

    public void Dispose() => _listener.Close();

    private async Task AcceptLoopAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync();
            }
            catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException)
            {
                return;
            }

            // The response is closed whatever happens, so every request gets an answer.
            _ = Task.Run(async () =>
            {
                try { await HandleAsync(context); }
                finally { context.Response.Close(); }
            });
        }
    }

    private async Task HandleAsync(HttpListenerContext context)
    {
        var function = context.Request.Url!.Segments[^1];
        var ct = CancellationToken.None;
        int status = 200;
        object? answer;
        try
        {
            answer = function switch
            {
                "createDeviceSession" => await CreateAsync(await ReadAsync<CreateDeviceSessionRequest>(context), ct),
                "pollDeviceSession" => await _api.PollDeviceSessionAsync(await ReadAsync<PollDeviceSessionRequest>(context), ct),
                "scannerCheckIn" => await _api.CheckInAsync(await ReadAsync<CheckInRequest>(context), ct),
                "completeAssessmentUpload" => await _api.CompleteUploadAsync(await ReadAsync<CompleteUploadRequest>(context), ct),
                "getScannerUploadStatus" => await _api.GetUploadStatusAsync(await ReadAsync<GetUploadStatusRequest>(context), ct),
                _ => null,
            };
            if (answer is null)
            {
                (status, answer) = (404, new ErrorBody("not_found", $"No function '{function}'."));
            }
        }
        catch (ScannerApiException ex)
        {
            (status, answer) = (400, new ErrorBody(ex.ErrorCode, ex.Message));
        }
        catch (Exception ex) when (ex is JsonException or ArgumentException)
        {
            // Malformed JSON, or an explicit null where a required field belongs.
            (status, answer) = (400, new ErrorBody("invalid_request", ex.Message));
        }

        context.Response.StatusCode = status;
        context.Response.ContentType = "application/json";
        await JsonSerializer.SerializeAsync(context.Response.OutputStream, answer, answer.GetType(), ScannerJsonOptions.Default);
    }

    private Task<CreateDeviceSessionResponse> CreateAsync(CreateDeviceSessionRequest request, CancellationToken ct)
    {
        if (_scenario is { } scenario)
        {
            _api.EnqueueScenario(scenario);
        }

        return _api.CreateDeviceSessionAsync(request, ct);
    }

    private static async Task<T> ReadAsync<T>(HttpListenerContext context) =>
        await JsonSerializer.DeserializeAsync<T>(context.Request.InputStream, ScannerJsonOptions.Default)
        ?? throw new JsonException("The request body is empty.");

    private sealed record ErrorBody(string Error, string Message);
}
