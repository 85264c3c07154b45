using System.ComponentModel;
using System.Diagnostics;
using SuperWatchDog.Shared.Diagnostics;

namespace SuperWatchDog.UI;

/// <summary>
/// Saves a crash record for every unhandled exception of the UI and, at the next start, hands
/// pending records to the crash reporter program beside the app.
/// </summary>
internal static class CrashCoordinator
{
    private const string ReporterFileName = "SuperWatchDog.CrashReporter.exe";
    private static Func<string> _currentCultureName = () => string.Empty;
    private static Exception? _lastSaved;

    public static void Initialize(Application app, Func<string> currentCultureName)
    {
        _currentCultureName = currentCultureName;
        app.DispatcherUnhandledException += (_, e) => Save(e.Exception);
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            if (e.ExceptionObject is Exception exception)
            {
                Save(exception);
            }
        };
        TaskScheduler.UnobservedTaskException += (_, e) => Save(e.Exception);
    }

    public static void LaunchPendingReporter()
    {
        // Runs from the dispatcher at startup, so no fault here may end the app.
        try
        {
            var reporterPath = Path.Combine(AppContext.BaseDirectory, ReporterFileName);
            if (!File.Exists(reporterPath) || CrashReportStore.DiscoverPending().Count == 0)
            {
                return;
            }

            Process.Start(new ProcessStartInfo
            {
                FileName = reporterPath,
                Arguments = "--pending",
                UseShellExecute = true,
                WorkingDirectory = AppContext.BaseDirectory
            });
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or Win32Exception)
        {
        }
    }

    private static void Save(Exception exception)
    {
        // An unhandled dispatcher exception reaches the app-domain handler next; one record is
        // enough.
        if (ReferenceEquals(exception, _lastSaved))
        {
            return;
        }

        _lastSaved = exception;
        try
        {
            CrashReportStore.CreateManagedRecord("UI", exception, _currentCultureName());
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // The crash itself must surface, not a failure to record it.
        }
    }
}
