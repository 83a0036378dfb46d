/*
 * Runs device authorization as one flow: it creates a device session from the build details given
 * to the constructor, turns the verification link into a QR image, and polls until the session
 * reaches an outcome. An Authorized outcome is handed to the constructor callback. Start and the
 * retry command both enter RunFlowAsync, which first resets every observable property and creates
 * a new cancellation source for that run. Failures end in one of two screen states: a retryable
 * error shows the retry button, while a terminal error, used only for unsupported build or schema
 * versions, hides it.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using PelbeNia.Scanner.App.Mvvm;
using PelbeNia.Scanner.Authentication;
using PelbeNia.Scanner.Contracts.Api;
using PelbeNia.Scanner.Pairing;

namespace PelbeNia.Scanner.App.ViewModels;

/// <summary>
/// Drives the device authorization wizard step: creates a device session, renders a QR code for
/// the technician to scan with their authenticated phone, polls until approval, and then hands the
/// resulting <see cref="AuthorizedSession"/> to the existing consent gate.
/// </summary>
public sealed class DeviceAuthorizationViewModel : ViewModelBase
{
    private readonly IDeviceSessionAuthorizationService _authService;
    private readonly string _scannerVersion;
    private readonly string _operatingSystem;
    private readonly string _architecture;
    private readonly IReadOnlyList<string> _schemaVersionsSupported;
    private readonly Func<AuthorizedSession, Task> _onAuthorized;

    /// <summary>
    /// Holds the cancellation source for the current run; RunFlowAsync replaces it on each run, and
    /// RetryAsync cancels the previous one.
    /// </summary>
    private CancellationTokenSource? _flowCts;

    public DeviceAuthorizationViewModel(
        IDeviceSessionAuthorizationService authService,
        string scannerVersion,
        string operatingSystem,
        string architecture,
        IReadOnlyList<string> schemaVersionsSupported,
        Func<AuthorizedSession, Task> onAuthorized)
    {
        _authService = authService;
        _scannerVersion = scannerVersion;
        _operatingSystem = operatingSystem;
        _architecture = architecture;
        _schemaVersionsSupported = schemaVersionsSupported;
        _onAuthorized = onAuthorized;

        RetryCommand = new RelayCommand(RetryAsync);
        OpenInBrowserCommand = new RelayCommand(OpenInBrowser);
    }

    #region Observable state

    private string _statusMessage = "Starting device authorization...";
    public string StatusMessage
    {
        get => _statusMessage;
        private set => SetProperty(ref _statusMessage, value);
    }

    private string? _errorMessage;
    public string? ErrorMessage
    {
        get => _errorMessage;
        private set => SetProperty(ref _errorMessage, value);
    }

    private bool _showError;
    public bool ShowError
    {
        get => _showError;
        private set => SetProperty(ref _showError, value);
    }

    private bool _showRetryButton;
    public bool ShowRetryButton
    {
        get => _showRetryButton;
        private set => SetProperty(ref _showRetryButton, value);
    }

    private bool _showQrCode;
    public bool ShowQrCode
    {
        get => _showQrCode;
        private set => SetProperty(ref _showQrCode, value);
    }

    private BitmapImage? _qrCodeImage;
    public BitmapImage? QrCodeImage
    {
        get => _qrCodeImage;
        private set => SetProperty(ref _qrCodeImage, value);
    }

    private string? _userCode;
    public string? UserCode
    {
        get => _userCode;
        private set => SetProperty(ref _userCode, value);
    }

    private string? _verificationUriComplete;
    public string? VerificationUriComplete
    {
        get => _verificationUriComplete;
        private set => SetProperty(ref _verificationUriComplete, value);
    }

    public ICommand RetryCommand { get; }

    public ICommand OpenInBrowserCommand { get; }

    #endregion

    /// <summary>Kick off the device authorization flow as a fire-and-forget task.</summary>
    public void Start() => _ = RunFlowAsync();

    private Task RetryAsync()
    {
        // Cancelling before disposing makes a create or poll call still pending in the old run end
        // with OperationCanceledException, which that run swallows without touching the screen.
        _flowCts?.Cancel();
        _flowCts?.Dispose();
        return RunFlowAsync();
    }

    private void OpenInBrowser()
    {
        // Empty until step 2 of a run succeeds, because ResetState clears it at the start of every
        // run.
        if (string.IsNullOrWhiteSpace(VerificationUriComplete))
        {
            return;
        }

        try
        {
            // UseShellExecute = true hands the URI to the shell's default handler; without it
            // Process.Start would try to run the string as an executable file.
            Process.Start(
                new ProcessStartInfo(VerificationUriComplete) { UseShellExecute = true });
        }
        catch
        {
            // Best effort - the link is still shown so the user can open it manually.
        }
    }

    private async Task RunFlowAsync()
    {
        // Resetting first clears any error, QR image or link left on screen by a previous run.
        ResetState();

        _flowCts = new CancellationTokenSource();
        var token = _flowCts.Token;

        // Step 1: create a device session.
        CreateDeviceSessionResponse response;
        try
        {
            response = await _authService.CreateAsync(new CreateDeviceSessionRequest
            {
                ScannerVersion = _scannerVersion,
                OperatingSystem = _operatingSystem,
                Architecture = _architecture,
                SchemaVersionsSupported = _schemaVersionsSupported
            }, token);
        }
        catch (ScannerApiException ex) when (ex.ErrorCode == "scanner_version_unsupported")
        {
            // The exception filters send these two error codes here ahead of the general catch;
            // retry stays hidden because the same build would be rejected again.
            SetTerminalError("This scanner build is no longer supported and must be updated before it can run.");
            return;
        }
        catch (ScannerApiException ex) when (ex.ErrorCode == "schema_version_unsupported")
        {
            SetTerminalError("This scanner build's data format is no longer supported and must be updated before it can run.");
            return;
        }
        catch (OperationCanceledException)
        {
            // Cancellation comes from RetryAsync starting a newer run, so this run leaves the
            // screen to that run.
            return;
        }
        catch (Exception)
        {
            // Any other failure, including ScannerApiException with other codes, can be retried.
            SetRetryableError("Could not start device authorization. Check your network connection and try again.");
            return;
        }

        // Step 2: render the QR code for the verification URI.
        BitmapImage? bitmap;
        try
        {
            // The QR encodes the same complete verification URI that OpenInBrowser opens, so
            // scanning it and clicking the link lead to the same page.
            var pngBytes = QrCodeRenderer.RenderPng(response.VerificationUriComplete, 10);
            bitmap = DecodeBitmap(pngBytes);
        }
        catch (Exception)
        {
            SetRetryableError("Could not render the QR code. Please try again.");
            return;
        }

        // These are only set after both the session and the image exist, so an earlier failure
        // leaves the QR hidden as ResetState left it.
        QrCodeImage = bitmap;
        UserCode = response.UserCode;
        VerificationUriComplete = response.VerificationUriComplete;
        ShowQrCode = true;
        StatusMessage = "Scan this QR code with your phone, or open the link below, to authorize this scan.";

        // Step 3: poll until the technician approves, the session reaches a terminal state, or we cancel.
        DeviceSessionOutcome outcome;
        try
        {
            // The progress callback receives the remaining seconds; Dispatcher.Invoke runs the
            // status update on the application's UI thread.
            outcome = await _authService.WaitForAuthorizationAsync(
                response.DeviceSessionId,
                response.DeviceCode,
                response.PollIntervalSeconds,
                seconds => Application.Current.Dispatcher.Invoke(() => StatusMessage =
                    $"Waiting for approval... ({seconds}s remaining)"),
                token);
        }
        catch (OperationCanceledException)
        {
            return;
        }
        catch (Exception)
        {
            SetRetryableError("Something went wrong while waiting for approval. Please try again.");
            return;
        }

        // Only Authorized goes on to the callback; each other listed kind ends in a retryable
        // error, and an unlisted kind leaves the QR and status as they are.
        switch (outcome.Kind)
        {
            case DeviceSessionOutcomeKind.Authorized:
                ShowQrCode = false;
                StatusMessage = "Authorized. Preparing consent...";
                try
                {
                    // The Authorized outcome's Session is dereferenced with the null-forgiving
                    // operator; any exception the callback throws turns into a retryable error
                    // showing its message.
                    await _onAuthorized(outcome.Session!);
                }
                catch (Exception ex)
                {
                    SetRetryableError(ex.Message);
                }
                break;
            case DeviceSessionOutcomeKind.Denied:
                SetRetryableError("The technician denied this scan request.");
                break;
            case DeviceSessionOutcomeKind.Expired:
                SetRetryableError("This QR code expired before it was scanned. Start over to get a new one.");
                break;
            case DeviceSessionOutcomeKind.RateLimited:
                SetRetryableError("Too many authorization attempts. Please restart the scanner.");
                break;
            case DeviceSessionOutcomeKind.Error:
                SetRetryableError($"Something went wrong ({outcome.ErrorCode}). Please restart the scanner.");
                break;
            default:
                break;
        }
    }

    #region State helpers

    /// <summary>
    /// Matches the initial field values, so every run starts from the same screen state.
    /// </summary>
    private void ResetState()
    {
        ErrorMessage = null;
        ShowError = false;
        ShowRetryButton = false;
        ShowQrCode = false;
        QrCodeImage = null;
        UserCode = null;
        VerificationUriComplete = null;
        StatusMessage = "Starting device authorization...";
    }

    /// <summary>
    /// Differs from SetTerminalError only in showing the retry button.
    /// </summary>
    private void SetRetryableError(string message)
    {
        ShowQrCode = false;
        StatusMessage = string.Empty;
        ErrorMessage = message;
        ShowError = true;
        ShowRetryButton = true;
    }

    private void SetTerminalError(string message)
    {
        ShowQrCode = false;
        StatusMessage = string.Empty;
        ErrorMessage = message;
        ShowError = true;
        ShowRetryButton = false;
    }

    /// <summary>
    /// CacheOption.OnLoad reads all pixel data during EndInit, so the bitmap stays valid after the
    /// using block disposes the stream. Freeze makes it immutable so it can be used across threads.
    /// Any decode failure returns null rather than throwing.
    /// </summary>
    private static BitmapImage? DecodeBitmap(byte[] imageBytes)
    {
        try
        {
            using var stream = new MemoryStream(imageBytes);
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.StreamSource = stream;
            bitmap.EndInit();
            bitmap.Freeze();
            return bitmap;
        }
        catch
        {
            return null;
        }
    }

    #endregion
}
