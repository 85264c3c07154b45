/*
 * Keeps the WPF app to one instance per named mutex, where preview environment variables select a
 * separate mutex name. A later launch forwards any vault path to the running instance, shows an
 * "already running" message only for a plain launch, and shuts down. The first instance builds
 * MainWindow, listens for forwarded vault activations outside previews, and opens a launch vault
 * once the window has loaded. OnExit disposes the listener and releases the mutex this instance
 * owns.
 */
using System.Globalization;
using System.Threading;
using System.Windows;
using SuperWatchDog.Shared.Diagnostics;
using SuperWatchDog.UI.Services;
using SuperWatchDog.UI.Views;

namespace SuperWatchDog.UI;

internal static class AppLaunchOptions
{
    public static bool IsStartHiddenRequested(IEnumerable<string> args)
    {
        // The flag can sit anywhere in the arguments, and case is ignored, so "--START-HIDDEN"
        // also counts.
        return args.Any(item => string.Equals(item, "--start-hidden", StringComparison.OrdinalIgnoreCase));
    }
}

/// <summary>
/// Interaction logic for App.xaml
/// </summary>
public partial class App : Application
{
    private const string SingleInstanceMutexName = "Local\\SuperWatchDog.UI.SingleInstance";
    private Mutex? _singleInstanceMutex;
    private AppActivationService? _activationService;

    protected override void OnStartup(StartupEventArgs e)
    {
        CrashCoordinator.Initialize(this, () => CultureInfo.CurrentUICulture.Name);
        var startHidden = AppLaunchOptions.IsStartHiddenRequested(e.Args);
        var activationVaultPath = VaultLaunchRequest.FromArguments(e.Args);
        var updatePreview = !string.IsNullOrWhiteSpace(
            Environment.GetEnvironmentVariable("SWD_UI_PREVIEW_UPDATE_STATE")
        );
        var capturePreview = !string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("SWD_UI_CAPTURE_OUTPUT"));
        // When both variables are set, the update preview name wins. Separate names let preview
        // runs start beside a normal instance.
        var mutexName = updatePreview
            ? "Local\\SuperWatchDog.UI.SingleInstance.UpdatePreview"
            : capturePreview
                ? "Local\\SuperWatchDog.UI.SingleInstance.CapturePreview"
                : SingleInstanceMutexName;
        // Passing true for initial ownership makes this thread the owner, which the ReleaseMutex
        // call in OnExit depends on. A false createdNew means another process already holds the
        // name.
        _singleInstanceMutex = new Mutex(true, mutexName, out var createdNew);
        if (!createdNew)
        {
            if (activationVaultPath is not null)
            {
                // Blocks until the vault path is forwarded, so it is handed over before this
                // process shuts down.
                AppActivationService.ForwardVaultAsync(activationVaultPath).GetAwaiter().GetResult();
            }

            _singleInstanceMutex.Dispose();
            _singleInstanceMutex = null;
            if (!startHidden && activationVaultPath is null)
            {
                var i18n = new I18nService("auto");
                MessageBox.Show(
                    i18n.GetString("App.AlreadyRunning", "SuperWatchDog is already running."),
                    i18n.GetString("App.Title", "SuperWatchDog"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Information
                );
            }

            Shutdown();
            return;
        }

        // The app does not end when a window closes, including during a hidden start with no
        // visible window. Only an explicit Shutdown ends it.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;
        base.OnStartup(e);

        var window = new MainWindow();
        MainWindow = window;
        if (!updatePreview && !capturePreview)
        {
            _activationService = new AppActivationService();
            // Forwarded paths are handled on the window's dispatcher. Unwrap makes the returned
            // task finish when handling ends, not when it is queued.
            _activationService.Start(path => window.Dispatcher.InvokeAsync(() => window.HandleVaultFileActivationAsync(path)).Task.Unwrap());
        }
        if (activationVaultPath is not null)
        {
            // Waiting for Loaded means the vault opens only once the window is ready.
            window.Loaded += async (_, _) => await window.HandleVaultFileActivationAsync(activationVaultPath);
        }
        if (startHidden)
        {
            window.InitializeHiddenStartup();
            StartOperationalMetrics(updatePreview, capturePreview, false);
            Dispatcher.BeginInvoke(CrashCoordinator.LaunchPendingReporter);
            return;
        }

        window.Show();
        StartOperationalMetrics(updatePreview, capturePreview, false);
        Dispatcher.BeginInvoke(CrashCoordinator.LaunchPendingReporter);
    }

    /// <summary>
    /// Both calls shown pass false for crashReportE2e, so only the two preview flags skip the start
    /// report.
    /// </summary>
    private static void StartOperationalMetrics(bool updatePreview, bool capturePreview, bool crashReportE2e)
    {
        if (updatePreview || capturePreview || crashReportE2e)
        {
            return;
        }

        _ = OperationalMetricsClient.SubmitAppStartedAsync(AppContext.BaseDirectory, UpdateCheckService.CurrentAppVersion());
    }

    protected override void OnExit(ExitEventArgs e)
    {
        _activationService?.Dispose();
        _activationService = null;
        // A second instance set this field to null before shutting down, so only the owning
        // instance releases the mutex.
        _singleInstanceMutex?.ReleaseMutex();
        _singleInstanceMutex?.Dispose();
        _singleInstanceMutex = null;
        base.OnExit(e);
    }
}
