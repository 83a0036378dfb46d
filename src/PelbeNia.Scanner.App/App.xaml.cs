using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using PelbeNia.Scanner.App.ViewModels;
using PelbeNia.Scanner.Core;
using PelbeNia.Scanner.Storage;

namespace PelbeNia.Scanner.App;

public partial class App : Application
{
    /// <summary>
    /// Order matters here: the OS gate runs first, then the session sweep, and only then are the
    /// services built and the window shown.
    /// </summary>
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // Operating-system gate: unsupported systems are refused before the window
        // shows, the session folder is swept, or the services are built.
        var operatingSystem = OperatingSystemSupport.Detect();
        if (!operatingSystem.IsSupported)
        {
            MessageBox.Show(
                $"{ScannerBuildInfo.ProductName} does not support this operating system " +
                $"({operatingSystem.ProductName}, build {operatingSystem.BuildNumber}).\n\n" +
                "No data has been collected. Please run this tool on Windows 10, Windows 11, or Windows Server 2016/2019/2022/2025.",
                ScannerBuildInfo.ProductName,
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            // Exit code 1 marks a refused start. Shutdown does not end this method, so the return
            // is what stops the sweep and service build.
            Shutdown(1);
            return;
        }
        // Cleanup: delete session folders older than 7 days on launch.
        var elevated = ElevationCheck.IsRunningElevated();
        SessionPaths.SweepExpiredSessions(maximumAge: TimeSpan.FromDays(7), elevated: elevated);

        // Resolving MainViewModel creates the authorization and upload-recovery singletons it
        // depends on, so they exist only after the sweep.
        var provider = CompositionRoot.Build();
        var mainViewModel = provider.GetRequiredService<MainViewModel>();
        var window = new MainWindow { DataContext = mainViewModel };
        window.Show();
    }
}
