/*
 * Drives the scanner app's screen flow by replacing the object in CurrentView. The screens run in
 * order: device authorization, consent, a progress screen while the collectors run, then a
 * completion or error screen. Authorization saves the upload token in a per-session directory.
 * Consent either starts the scan or deletes that directory and returns to authorization. During a
 * scan, the check-in loop and the orchestrator share one CancellationTokenSource, and progress
 * callbacks are marshalled to the UI thread. The results become assessment data, with a device
 * identity for device-scope sessions, and the upload recovery coordinator's outcome picks the
 * final screen.
 */
using PelbeNia.Scanner.App.Mvvm;
using System.Windows;
using System.Windows.Threading;
using PelbeNia.Scanner.Authentication;
using PelbeNia.Scanner.Collectors.ExternalIp;
using PelbeNia.Scanner.Collectors.MachineFacts;
using PelbeNia.Scanner.Collectors.Network;
using PelbeNia.Scanner.Collectors.Pii;
using PelbeNia.Scanner.Collectors.Server;
using PelbeNia.Scanner.Collectors.Wifi;
using PelbeNia.Scanner.Collectors.Workstation;
using PelbeNia.Scanner.Contracts.Api;
using PelbeNia.Scanner.Contracts.Payload;
using PelbeNia.Scanner.Contracts.Session;
using PelbeNia.Scanner.Core;
using PelbeNia.Scanner.DeviceIdentity;
using PelbeNia.Scanner.Logging;
using PelbeNia.Scanner.Storage;
using PelbeNia.Scanner.Upload;

namespace PelbeNia.Scanner.App.ViewModels;

public sealed class MainViewModel : ViewModelBase
{
    private readonly IScannerApiClient _apiClient;
    private readonly IDeviceSessionAuthorizationService _authService;
    private readonly ISanitizedLogger _logger;
    private readonly LogSanitizer _sanitizer;
    private readonly IUploadRecoveryCoordinator _uploadRecoveryCoordinator;
    private readonly bool _runningElevated;
    private object? _currentView;
    /// <summary>
    /// Replaced with a new source at the start of each scan. It is cancelled by the user's cancel
    /// action and again after the orchestrator returns, so the check-in loop stops either way. It
    /// is null until the first scan starts, which is why CancelScan uses ?..
    /// </summary>
    private CancellationTokenSource? _scanCts;

    public MainViewModel(IScannerApiClient apiClient,
        IDeviceSessionAuthorizationService authService,
        ISanitizedLogger logger,
        LogSanitizer sanitizer,
        IUploadRecoveryCoordinator uploadRecoveryCoordinator,
        bool runningElevated)
    {
        _apiClient = apiClient;
        _authService = authService;
        _logger = logger;
        _sanitizer = sanitizer;
        _uploadRecoveryCoordinator = uploadRecoveryCoordinator;
        _runningElevated = runningElevated;

        // The returned task is discarded, so construction and the first authorization screen do
        // not wait for earlier uploads to be recovered.
        _ = _uploadRecoveryCoordinator.RecoverPendingUploadsAsync();
        ShowDeviceAuthorization();
    }

    /// <summary>
    /// The active screen's view model. Each step of the flow replaces it, and SetProperty raises
    /// change notification so the bound view switches.
    /// </summary>
    public object? CurrentView
    {
        get => _currentView;
        private set => SetProperty(ref _currentView, value);
    }

    /// <summary>
    /// Builds a new authorization view model on every call, passing the scanner build facts and
    /// OnAuthorizedAsync as its continuation. Start is called only after the view model has become
    /// the current view.
    /// </summary>
    private void ShowDeviceAuthorization()
    {
        var auth = new DeviceAuthorizationViewModel(_authService,
            ScannerBuildInfo.ScannerVersion,
            ScannerBuildInfo.DescribeOperatingSystem(),
            ScannerBuildInfo.DescribeArchitecture(),
            ScannerBuildInfo.SupportedSchemaVersions,
            OnAuthorizedAsync);
        CurrentView = auth;
        auth.Start();
    }

    /// <summary>
    /// Runs synchronously and returns a completed task. If Save throws, the exception reaches the
    /// caller and ShowConsent is never called.
    /// </summary>
    private Task OnAuthorizedAsync(AuthorizedSession authorized)
    {
        // Persist upload token to its session directory before showing consent.
        var sessionDir = SessionPaths.GetSessionDirectory(authorized.Grant.ScanSessionId, _runningElevated);
        new ProtectedTokenStore().Save(sessionDir, authorized.Grant.UploadToken, authorized.Grant.UploadTokenExpiresAt);

        ShowConsent(authorized);
        return Task.CompletedTask;
    }

    private void ShowConsent(AuthorizedSession authorized)
    {
        // Both callbacks capture the same AuthorizedSession, so accepting scans exactly the grant
        // that was consented to, and cancelling cleans up that same session.
        CurrentView = new ConsentViewModel(
            authorized.Grant,
            authorized.AuthorizedScanProfiles,
            onAccept: () => RunScanAsync(authorized),
            onCancel: () => CancelAuthorizedSession(authorized));
    }

    /// <summary>
    /// Deletes the stored token and then the whole session directory. Any failure is swallowed, and
    /// the finally block returns the user to a fresh authorization either way.
    /// </summary>
    private void CancelAuthorizedSession(AuthorizedSession authorized)
    {
        try
        {
            var sessionDir = SessionPaths.GetSessionDirectory(authorized.Grant.ScanSessionId, _runningElevated);
            new ProtectedTokenStore().Delete(sessionDir);
            SessionPaths.DeleteSessionDirectory(authorized.Grant.ScanSessionId, _runningElevated);
        }
        catch
        {
        }
        finally
        {
            ShowDeviceAuthorization();
        }
    }

    /// <summary>
    /// Runs one scan end to end: logs consent, shows progress, runs the collectors alongside
    /// check-ins, then builds and uploads the payload. Cancellation removes the session data and
    /// shows an error. A failed upload can be retried from the error screen when the coordinator
    /// requires it.
    /// </summary>
    private async Task RunScanAsync(AuthorizedSession authorized)
    {
        var session = authorized.Grant;
        var authorizedScanProfiles = authorized.AuthorizedScanProfiles;

        _logger.Info("MainViewModel", "CONSENT_ACCEPTED", $"consent_version={session.ConsentVersion} at {DateTimeOffset.UtcNow:O}.", correlationId: session.ScanSessionId);

        // Affects only the log entry and the progress screen's label; the orchestrator still
        // receives every authorized profile.
        var isWifiOnlySession = IsTechnicianWifiOnlySession(authorizedScanProfiles);
        if (isWifiOnlySession)
        {
            _logger.Info("MainViewModel", "WIFI_ONLY_SESSION_DETECTED", "This location-scope session's authorized_scan_profiles are exclusively Wi-Fi profiles (no network_discovery/external_ip_detection) — running the focused Wi-Fi-only path.", correlationId: session.ScanSessionId);
        }

        var sessionDirectory = SessionPaths.GetSessionDirectory(session.ScanSessionId, _runningElevated);
        // The cancel callback captures sessionDirectory, so CancelScan can delete the token
        // without the grant object.
        var progressViewModel = new ProgressViewModel(session.CustomerDisplayName, session.LocationDisplayName, session.MachineLabel, onCancel: () => CancelScan(sessionDirectory), focusedModeLabel: isWifiOnlySession ? "Wi-Fi assessment" : null);

        CurrentView = progressViewModel;
        _scanCts = new CancellationTokenSource();

        // Build collectors and orchestrator.
        var workstationCollector = new WorkstationCollector();
        // Both collectors are kept in variables because BuildPayload later asks them directly for
        // device identity inputs.
        var serverCollector = new ServerCollector();
        var orchestrator = new ScanOrchestrator(CollectorRegistry.BuildCollectorsByProfile(
            workstationCollector,
            serverCollector,
            new NetworkCollector(),
            new WifiCollector(),
            new ExternalIpCollector(),
            new PiiDiscoveryCollector()), _logger);

        // Start live check-ins so the portal can surface scan progress while it runs.
        var checkInScheduler = new CheckInScheduler(_apiClient, _logger);
        // Not awaited, so check-ins run alongside the orchestrator. buildRequest reads the
        // progress view model on each call, so every check-in reports the latest phase, collector
        // and percent. Warning and error counts stay zero during the scan, because SetCounts is
        // called only after the run. Responses are ignored.
        var checkInTask = checkInScheduler.RunAsync(
            session.ScanSessionId,
            session.CheckInIntervalSeconds,
            buildRequest: () => new CheckInRequest
            {
                UploadToken = session.UploadToken,
                ScanSessionId = session.ScanSessionId,
                CurrentPhase = progressViewModel.CurrentPhase,
                CurrentCollector = progressViewModel.CurrentCollector,
                ProgressPercentage = progressViewModel.PercentComplete,
                WarningCount = progressViewModel.WarningCount,
                ErrorCount = progressViewModel.ErrorCount,
                Timestamp = DateTimeOffset.UtcNow
            },
            onResponse: _ => { },
            cancellationToken: _scanCts.Token);

        ScanRunResult runResult;
        try
        {
            // ProfilesToRun is the authorized list itself. RunningElevated and WorkingDirectory
            // come from the same values used to locate the session directory.
            var request = new ScanRunRequest
            {
                Session = session,
                AuthorizedScanProfiles = authorizedScanProfiles,
                ProfilesToRun = authorizedScanProfiles,
                RunningElevated = _runningElevated,
                WorkingDirectory = sessionDirectory
            };

            runResult = await orchestrator.RunAsync(request, (phase, collector, percent) =>
            {
                // Dispatcher.Invoke blocks the calling thread until the UI thread applies the
                // update to the bound progress properties.
                Application.Current.Dispatcher.Invoke(() => progressViewModel.Update(phase, collector, percent));
            }, _scanCts.Token);
        }
        catch (OperationCanceledException)
        {
            // On cancellation the token and session directory are removed and nothing is uploaded;
            // the error screen's one button leads back to a new authorization.
            new ProtectedTokenStore().Delete(sessionDirectory);
            SessionPaths.DeleteSessionDirectory(session.ScanSessionId, _runningElevated);
            ShowError("scan_cancelled", "The scan was cancelled.", retryAvailable: true, onRetry: ShowDeviceAuthorization);
            return;
        }
        finally
        {
            // Cancelling here stops the check-in loop on success as well as on cancellation. The
            // await then waits for the loop to end, treating its cancellation as expected; any
            // other exception from the loop propagates.
            _scanCts.Cancel();
            try { await checkInTask; } catch (OperationCanceledException) { }
        }

        // Copies the final counts from the finished run into the screen.
        progressViewModel.SetCounts(runResult.Warnings.Count, runResult.Errors.Count);

        // Build assessment data.
        progressViewModel.Update("Preparing secure upload", string.Empty, 95);
        // Built once, so a retried upload sends the same payload.
        var payload = BuildPayload(session, runResult, workstationCollector, serverCollector);

        // Upload with crash recovery semantics.
        async Task UploadPayloadAsync()
        {
            // CancellationToken.None is used because the scan's token has already been cancelled
            // by the finally block, so the upload is not tied to the scan's cancellation.
            var uploadResult = await _uploadRecoveryCoordinator.UploadAsync(
                sessionDirectory,
                session.ScanSessionId,
                session.UploadToken,
                payload,
                CancellationToken.None);

            if (uploadResult.Success)
            {
                CurrentView = new CompletionViewModel(
                    uploadResult.ReceiptId,
                    runResult.ScanTypesCompleted,
                    runResult.ScanTypesFailed,
                    runResult.Warnings.Count, runResult.Errors.Count,
                    onDone: ShowDeviceAuthorization);
            }
            else
            {
                // When the coordinator reports RetryRequired, the retry action re-enters this
                // local function with the same payload and discards its task; otherwise no retry
                // action is passed.
                ShowError("upload_incomplete", uploadResult.FailureReason ?? "Upload did not complete.", uploadResult.RetryRequired, onRetry: uploadResult.RetryRequired ? () => _ = UploadPayloadAsync() : null);
            }
        }

        await UploadPayloadAsync();
    }

    /// <summary>
    /// Example: [WifiSnapshot, WifiWalkthrough] is true; [WifiSnapshot, any other profile]
    /// is false.
    /// </summary>
    private static bool IsTechnicianWifiOnlySession(
        IReadOnlyList<ScanProfile> authorizedProfiles)
        => authorizedProfiles.Count > 0
           && authorizedProfiles.All(p => p is
               ScanProfile.WifiSnapshot
               or ScanProfile.WifiWalkthrough);

    /// <summary>
    /// Maps join states to lowercase payload strings. A null or unlisted state yields null, which
    /// leaves JoinType empty.
    /// </summary>
    private static string? MapJoinType(DomainJoinState? joinState)
        => joinState switch
        {
            DomainJoinState.Workgroup => "workgroup",
            DomainJoinState.DomainJoined => "domain_joined",
            DomainJoinState.EntraJoined => "entra_joined",
            DomainJoinState.HybridJoined => "hybrid_joined",
            DomainJoinState.Unknown => "unknown",
            _ => null
        };

    /// <summary>
    /// Adds a device identity only for device-scope sessions. Inputs come from the workstation
    /// collector if its scan completed, otherwise from the server collector. Example: completed
    /// types ["server"] use the server inputs. If neither completed, fp stays null and the identity
    /// is omitted with a warning.
    /// </summary>
    private AssessmentData BuildPayload(
        AuthorizedScanSessionGrant session,
        ScanRunResult runResult,
        WorkstationCollector workstationCollector,
        ServerCollector serverCollector)
    {
        PelbeNia.Scanner.Contracts.Payload.DeviceIdentity? deviceIdentity = null;
        if (session.ScanScope == ScanScope.Device)
        {
            string? computerName = null;
            DeviceFingerprintResult? fp = null;
            string? manufacturer = null;
            string? model = null;
            MachineFacts? machineFacts = null;

            // The workstation scan takes precedence when both the workstation and server scans
            // completed.
            if (runResult.ScanTypesCompleted.Contains("workstation"))
            {
                var inputs = workstationCollector.GatherDeviceIdentityInputs();
                fp = new DeviceFingerprintGenerator().Generate(inputs);
                manufacturer = IdentityFieldNormalizer.SanitizeOemValue(inputs.Manufacturer);
                model = IdentityFieldNormalizer.SanitizeOemValue(inputs.Model);
                // Machine facts are used only when the stored result has the expected inventory
                // type. Otherwise ComputerName falls back to Environment.MachineName and the
                // fact-based fields stay null.
                if (runResult.Results.TryGetValue("workstation", out var ws) && ws is WorkstationInventory wi)
                {
                    computerName = wi.MachineFacts?.ComputerName;
                    machineFacts = wi.MachineFacts;
                }
            }
            else if (runResult.ScanTypesCompleted.Contains("server"))
            {
                var inputs = serverCollector.GatherDeviceIdentityInputs();
                fp = new DeviceFingerprintGenerator().Generate(inputs);
                manufacturer = IdentityFieldNormalizer.SanitizeOemValue(inputs.Manufacturer);
                model = IdentityFieldNormalizer.SanitizeOemValue(inputs.Model);
                if (runResult.Results.TryGetValue("server", out var sv) && sv is ServerInventory si)
                {
                    computerName = si.MachineFacts?.ComputerName;
                    machineFacts = si.MachineFacts;
                }
            }

            if (fp is not null)
            {
                deviceIdentity = new()
                {
                    FingerprintHash = fp.FingerprintHash,
                    FingerprintVersion = fp.FingerprintVersion,
                    ComputerName = computerName ?? Environment.MachineName,
                    Manufacturer = manufacturer,
                    Model = model,
                    Hostname = machineFacts?.Hostname,
                    MachineName = machineFacts?.MachineName,
                    LoggedInUser = machineFacts?.LoggedInUser,
                    ScannerProcessUser = machineFacts?.ScannerProcessUser,
                    SerialNumber = machineFacts?.SerialNumber,
                    SystemUuid = machineFacts?.SystemUuid,
                    Domain = machineFacts?.Domain,
                    JoinType = MapJoinType(machineFacts?.JoinState),
                };
                // Records where the host and user fields came from, writing "none" when machine
                // facts are missing.
                _logger.Info("MainViewModel", "DEVICE_IDENTITY_FIELD_SOURCES",
                    $"hostname_source={machineFacts?.HostnameSource ?? "none"}; " +
                    $"logged_in_user_source={machineFacts?.LoggedInUserSource ?? "none"}; " +
                    $"scanner_process_user_source={machineFacts?.ScannerProcessUserSource ?? "none"}.",
                    correlationId: session.ScanSessionId);
            }
            else
            {
                _logger.Warn("MainViewModel", "DEVICE_IDENTITY_UNAVAILABLE", "scan_scope=device but no device-scope collector completed; omitting device_identity.", correlationId: session.ScanSessionId);
            }
        }


        // deviceIdentity is null for non-device scopes and when no device collector completed.
        return AssessmentDataMapper.Build(session, runResult, deviceIdentity, ScannerBuildInfo.ScannerVersion);
    }

    /// <summary>
    /// Cancelling the token surfaces as OperationCanceledException in RunScanAsync, which removes
    /// the session directory. The token file is also deleted here, and any failure doing so is
    /// ignored.
    /// </summary>
    private void CancelScan(string sessionDirectory)
    {
        _scanCts?.Cancel();
        try
        {
            new ProtectedTokenStore().Delete(sessionDirectory);
        }
        catch
        {
        }
    }

    /// <summary>
    /// retryAvailable and onRetry are passed separately, so the error screen can receive a null
    /// retry action.
    /// </summary>
    private void ShowError(string code, string message, bool retryAvailable, Action? onRetry = null)
    {
        CurrentView = new ErrorViewModel(code, message, retryAvailable, onRetry);
    }
    /// <summary>
    /// Known error codes get user-facing text; any other code returns fallbackMessage unchanged.
    /// </summary>
    private static string DescribeError(string code, string fallbackMessage) => code switch
    {
        "session_not_found" => "This scan session could not be found. Ask your technician to start a new one.",
        "scanner_version_unsupported" => "This scanner build is no longer supported and must be updated before it can run.",
        "schema_version_unsupported" => "This scanner build's data format is no longer supported and must be updated before it can run.",
        _ => fallbackMessage
    };
}
