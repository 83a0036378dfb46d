/*
 * Builds the dependency-injection container that the app resolves its main view model from at
 * startup. One API client is made from a base URL and registered as a singleton. Every later
 * registration resolves that same client, along with the shared sanitizer and logger, so each
 * service talks to one backend and writes to one log file. The logger, authorization,
 * upload-recovery and view-model factories run lazily, on first resolution.
 */
using System.Net.Http;
using Microsoft.Extensions.DependencyInjection;
using PelbeNia.Scanner.Authentication;
using PelbeNia.Scanner.Api.Http;
using PelbeNia.Scanner.App.ViewModels;
using PelbeNia.Scanner.Contracts.Api;
using PelbeNia.Scanner.Core;
using PelbeNia.Scanner.Logging;
using PelbeNia.Scanner.Upload;

namespace PelbeNia.Scanner.App;

/// <summary>
/// Creates scanner→backend API clients.
/// </summary>
public interface IScannerApiClientFactory
{
    IScannerApiClient Create(string apiBaseUrl);
}

/// <summary>
/// Hands one injected HttpClient to every API client it creates, so connections are pooled rather
/// than opened per client.
/// </summary>
public sealed class HttpScannerApiClientFactory : IScannerApiClientFactory
{
    private readonly HttpClient _httpClient;

    public HttpScannerApiClientFactory(HttpClient httpClient)
    {
        _httpClient = httpClient;
    }

    public IScannerApiClient Create(string apiBaseUrl) =>
        new HttpScannerApiClient(apiBaseUrl, _httpClient);
}

/// <summary>
/// Ignores the base URL and returns the same client on every call.
/// </summary>
public sealed class MockScannerApiClientFactory : IScannerApiClientFactory
{
    private readonly IScannerApiClient _sharedMock;

    public MockScannerApiClientFactory(IScannerApiClient sharedMock) => _sharedMock = sharedMock;

    public IScannerApiClient Create(string apiBaseUrl) => _sharedMock;
}

public static class CompositionRoot
{
    public static IServiceProvider Build()
    {
        var services = new ServiceCollection();
        // Only the HTTP factory is used here, and it is used exactly once.
        IScannerApiClientFactory apiClientFactory = new HttpScannerApiClientFactory(new HttpClient());
        // PELBENIA_SCANNER_API_BASE_URL points the program at another backend, such as the
        // stand-in under stubs/ScannerApiServer.
        var apiBaseUrl = Environment.GetEnvironmentVariable("PELBENIA_SCANNER_API_BASE_URL");
        // An unset, empty or whitespace-only variable falls back to the built-in default address.
        var apiClient = apiClientFactory.Create(string.IsNullOrWhiteSpace(apiBaseUrl) ? "https://scanner-backend.example/functions" : apiBaseUrl);
        // The generic type is inferred from the variable's declared type, so this registers under
        // IScannerApiClient, which the later GetRequiredService calls resolve.
        services.AddSingleton(apiClient);
        services.AddSingleton<LogSanitizer>();
        services.AddSingleton<ISanitizedLogger>(sp =>
        {
            var logDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "PelbeNiaScanner", "logs");
            // Runs when the logger is first resolved; it does nothing if the folder already
            // exists.
            Directory.CreateDirectory(logDir);
            var logPath = Path.Combine(logDir, "scanner.log");
            return new FileSanitizedLogger(logPath, sp.GetRequiredService<LogSanitizer>());
        });
        services.AddSingleton<IDeviceSessionAuthorizationService>(sp =>
            new DeviceSessionAuthorizationService(
                sp.GetRequiredService<IScannerApiClient>(),
                sp.GetRequiredService<ISanitizedLogger>(),
                sp.GetRequiredService<LogSanitizer>()));
        // The upload service and session-directory provider are built here rather than registered,
        // so only this coordinator holds them.
        services.AddSingleton<IUploadRecoveryCoordinator>(sp =>
        {
            var logger = sp.GetRequiredService<ISanitizedLogger>();
            var api = sp.GetRequiredService<IScannerApiClient>();
            return new UploadRecoveryCoordinator(
                api,
                new UploadService(api, logger),
                new ProductionSessionDirectoryProvider(ElevationCheck.IsRunningElevated()),
                logger,
                sp.GetRequiredService<LogSanitizer>());
        });
        // Elevation is checked again at resolution time rather than reusing one earlier result.
        services.AddSingleton<MainViewModel>(sp =>
            new MainViewModel(
                sp.GetRequiredService<IScannerApiClient>(),
                sp.GetRequiredService<IDeviceSessionAuthorizationService>(),
                sp.GetRequiredService<ISanitizedLogger>(),
                sp.GetRequiredService<LogSanitizer>(),
                sp.GetRequiredService<IUploadRecoveryCoordinator>(),
                ElevationCheck.IsRunningElevated()));
        return services.BuildServiceProvider();
    }
}
