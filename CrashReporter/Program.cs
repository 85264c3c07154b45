using System.Windows;
using SuperWatchDog.Shared.Diagnostics;

namespace SuperWatchDog.CrashReporter;

/// <summary>
/// The crash reporter the UI starts beside itself: "--pending" when crash records wait (at UI
/// start), "--manual" from the Settings page for a diagnostics report.
/// </summary>
internal static class Program
{
    [STAThread]
    private static int Main(string[] args)
    {
        var manual = args.Any(item => string.Equals(item, "--manual", StringComparison.OrdinalIgnoreCase));
        IReadOnlyList<CrashReportRecord> pending = [];
        if (!manual)
        {
            // Records may have been handled since the UI looked; then there is nothing to ask.
            pending = CrashReportStore.DiscoverPending();
            if (pending.Count == 0)
            {
                return 0;
            }
        }

        return new Application().Run(new ReporterWindow(manual, pending));
    }
}
