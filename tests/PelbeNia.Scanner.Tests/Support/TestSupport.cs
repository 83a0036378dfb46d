using System.Net;
using PelbeNia.Scanner.Contracts.Collectors;
using PelbeNia.Scanner.Contracts.Session;
using PelbeNia.Scanner.Logging;

namespace PelbeNia.Scanner.Tests.Support;

/// <summary>A scan context the way the orchestrator builds one, for collectors run alone.</summary>
public static class TestContexts
{
    public static ScanContext Device(CancellationToken cancellationToken = default) => new()
    {
        ScanSessionId = "test-session",
        AssessmentId = "test-assessment",
        AssessmentLocationId = string.Empty,
        ScanScope = ScanScope.Device,
        CollectionSource = CollectionSource.CustomerDevice,
        RunningElevated = false,
        CancellationToken = cancellationToken,
        WorkingDirectory = Path.GetTempPath(),
    };
}

/// <summary>Answers every request in process from a function; nothing leaves the test.</summary>
public sealed class FuncHandler(Func<HttpRequestMessage, HttpResponseMessage> answer) : HttpMessageHandler
{
    public List<Uri> Requests { get; } = new();

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        lock (Requests) Requests.Add(request.RequestUri!);
        return Task.FromResult(answer(request));
    }

    public static HttpResponseMessage Text(string body, HttpStatusCode status = HttpStatusCode.OK) =>
        new(status) { Content = new StringContent(body) };
}

/// <summary>Keeps the lines a component logs, sanitized as the file logger would.</summary>
public sealed class ListLogger(LogSanitizer? sanitizer = null) : ISanitizedLogger
{
    public List<string> Lines { get; } = new();

    public void Log(LogSeverity severity, string component, string eventCode, string message, string? correlationId = null, Exception? exception = null)
    {
        lock (Lines) Lines.Add($"{severity} {component} {eventCode} {sanitizer?.Sanitize(message) ?? message}");
    }
}
