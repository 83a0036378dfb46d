/*
 * Holds the view models for the completion and consent screens. CompletionViewModel only carries
 * scan results plus a done command. ConsentViewModel copies the session grant into read-only
 * properties and wires the accept and cancel callbacks. Its constructor then starts loading two
 * logos in the background. Each logo is fetched, routed to the WebP decoder or to WPF's built-in
 * decoder, and frozen. Any failure along the way leaves that image null, and the matching Has flag
 * stays false.
 */
using System.Net.Http;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using PelbeNia.Scanner.App.Mvvm;
using PelbeNia.Scanner.Authentication;
using PelbeNia.Scanner.Branding;
using PelbeNia.Scanner.Contracts.Session;

namespace PelbeNia.Scanner.App.ViewModels;

public sealed class CompletionViewModel : ViewModelBase
{
    public CompletionViewModel(
        string receiptId,
        IReadOnlyList<string> scanTypesCompleted,
        IReadOnlyList<string> scanTypesFailed,
        int warningCount,
        int errorCount,
        Action onDone)
    {
        ReceiptId = receiptId;
        ScanTypesCompleted = scanTypesCompleted;
        ScanTypesFailed = scanTypesFailed;
        WarningCount = warningCount;
        ErrorCount = errorCount;
        // The view model does not act on the Done command itself; it runs the supplied callback.
        DoneCommand = new RelayCommand(onDone);
    }

    public string ReceiptId { get; }
    public IReadOnlyList<string> ScanTypesCompleted { get; }
    public IReadOnlyList<string> ScanTypesFailed { get; }
    public int WarningCount { get; }
    public int ErrorCount { get; }

    public ICommand DoneCommand { get; }
}

public sealed class ConsentViewModel : ViewModelBase
{
    /// <summary>
    /// Static, so every instance built through the public constructor shares one client for logo
    /// downloads.
    /// </summary>
    private static readonly HttpClient SharedLogoHttpClient = new();

    public ConsentViewModel(
        AuthorizedScanSessionGrant grant,
        IReadOnlyList<ScanProfile> authorizedScanProfiles,
        Func<Task> onAccept,
        Action onCancel)
        : this(grant, authorizedScanProfiles, onAccept, onCancel, new LogoFetcher(SharedLogoHttpClient))
    {
    }

    /// <summary>
    /// Accepts any LogoFetcher, so a caller can supply one other than the default.
    /// </summary>
    internal ConsentViewModel(
        AuthorizedScanSessionGrant grant,
        IReadOnlyList<ScanProfile> authorizedScanProfiles,
        Func<Task> onAccept,
        Action onCancel,
        LogoFetcher logoFetcher)
    {
        TenantDisplayName = grant.TenantDisplayName;
        CustomerDisplayName = grant.CustomerDisplayName;
        LocationDisplayName = grant.LocationDisplayName;
        MachineLabel = grant.MachineLabel;
        // Every scope other than Device gets the location wording.
        ScanScopeDescription = grant.ScanScope == ScanScope.Device
            ? "This computer (device inventory)"
            : "This location (network / Wi-Fi assessment only — no device record will be created)";
        // Each profile is turned into a display string with ToString, keeping the grant's order.
        RequestedScanTypes = authorizedScanProfiles.Select(p => p.ToString()).ToArray();
        ConsentText = grant.ConsentText;
        ConsentVersion = grant.ConsentVersion;
        TenantLogoUrl = grant.TenantLogoUrl;
        CustomerLogoUrl = grant.CustomerLogoUrl;
        // This is set before LoadLogosAsync starts below, because that method uses it straight
        // away.
        _logoFetcher = logoFetcher;
        AcceptCommand = new RelayCommand(onAccept);
        CancelCommand = new RelayCommand(onCancel);
        // The task is not awaited, so the constructor returns before any logo arrives. Fetch and
        // decode errors are caught inside FetchAndDecodeAsync.
        _ = LoadLogosAsync();
    }

    public string TenantDisplayName { get; }
    public string CustomerDisplayName { get; }
    public string LocationDisplayName { get; }
    public string MachineLabel { get; }
    public string ScanScopeDescription { get; }
    public IReadOnlyList<string> RequestedScanTypes { get; }
    public string ConsentText { get; }
    public string ConsentVersion { get; }
    public string TenantLogoUrl { get; }
    public string CustomerLogoUrl { get; }

    private readonly LogoFetcher _logoFetcher;

    // BitmapSource is freezable, so once it has been Freeze()'d in the decode
    // path below XAML can bind to it from any thread.
    private BitmapSource? _tenantLogoImage;
    public BitmapSource? TenantLogoImage
    {
        get => _tenantLogoImage;
        private set
        {
            // HasTenantLogo is computed from this property, so it gets its own change notification
            // whenever the image changes.
            if (SetProperty(ref _tenantLogoImage, value))
            {
                OnPropertyChanged(nameof(HasTenantLogo));
            }
        }
    }

    private BitmapSource? _customerLogoImage;
    public BitmapSource? CustomerLogoImage
    {
        get => _customerLogoImage;
        private set
        {
            if (SetProperty(ref _customerLogoImage, value))
            {
                OnPropertyChanged(nameof(HasCustomerLogo));
            }
        }
    }

    public bool HasTenantLogo => TenantLogoImage is not null;
    public bool HasCustomerLogo => CustomerLogoImage is not null;

    public string PasswordStatement => "Passwords are not collected.";
    public string FileContentStatement => "File contents are not collected by default.";
    public string BrowserDataStatement => "Personal browser data (history, saved passwords, cookies) is not collected.";

    public ICommand AcceptCommand { get; }
    public ICommand CancelCommand { get; }

    /// <summary>
    /// Fetches and decodes the managed-service-provider ("tenant") and
    /// end-customer logos. A failure here (missing URL, HTTPS failure,
    /// non-image response, decode error) simply leaves that image null.
    /// </summary>
    private async Task LoadLogosAsync()
    {
        // The tenant logo is fetched first and the customer logo only after it finishes. Resuming
        // on the captured context means each setter runs on the thread that built the view model.
        TenantLogoImage = await FetchAndDecodeAsync(TenantLogoUrl).ConfigureAwait(true);
        CustomerLogoImage = await FetchAndDecodeAsync(CustomerLogoUrl).ConfigureAwait(true);
    }

    private async Task<BitmapSource?> FetchAndDecodeAsync(string? url)
    {
        try
        {
            var result = await _logoFetcher.FetchAsync(url, CancellationToken.None).ConfigureAwait(true);
            // A failed result, missing or empty bytes, or an unknown format all produce null
            // without trying to decode.
            if (!result.Success || result.ImageBytes is null || result.ImageBytes.Length == 0 || result.ImageFormat is null)
            {
                return null;
            }

            // Every format other than WebP goes to WPF's own decoder.
            return result.ImageFormat == LogoImageFormat.WebP
                ? DecodeWebPBitmap(result.ImageBytes)
                : DecodeNativeBitmap(result.ImageBytes);
        }
        catch
        {
            // Any unexpected failure leaves the logo unset rather than
            // crashing the scanner.
            return null;
        }
    }

    private static BitmapSource? DecodeNativeBitmap(byte[] imageBytes)
    {
        try
        {
            using var stream = new MemoryStream(imageBytes);
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            // OnLoad reads the whole stream during EndInit, so the MemoryStream can be disposed
            // when the using scope ends.
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.StreamSource = stream;
            bitmap.EndInit();
            // A frozen bitmap is read-only and can be used from other threads.
            bitmap.Freeze();
            return bitmap;
        }
        catch
        {
            return null;
        }
    }

    private static BitmapSource? DecodeWebPBitmap(byte[] imageBytes)
    {
        try
        {
            var decoded = WebPDecoder.TryDecode(imageBytes);
            if (decoded is null)
            {
                return null;
            }

            // Bgra32 uses 4 bytes per pixel, so a 100-pixel-wide image needs a stride of at least
            // 400 bytes. The stride comes from the decoder.
            var bitmap = BitmapSource.Create(
                decoded.Width,
                decoded.Height,
                dpiX: 96,
                dpiY: 96,
                PixelFormats.Bgra32,
                palette: null,
                decoded.Bgra32Pixels,
                decoded.StrideBytes);
            bitmap.Freeze();
            return bitmap;
        }
        catch
        {
            return null;
        }
    }
}
