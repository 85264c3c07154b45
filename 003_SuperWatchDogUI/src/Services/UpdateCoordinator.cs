/*
 * Runs update checks for the main window. Start checks once quietly and reports only a newer
 * release through the tray callback, while ShowAndCheckAsync checks on demand, answers every
 * outcome in a dialog and, after a Yes, opens the first setup URL through the shell. Both use the
 * same cancellation source, so Dispose stops any check still running, and a cancelled check shows
 * nothing.
 */
using System.Diagnostics;
using SuperWatchDog.UI.Views;

namespace SuperWatchDog.UI.Services;

internal sealed class UpdateCoordinator : IDisposable
{
    private readonly Window _owner;
    private readonly I18nService _i18n;
    private readonly Func<string, string> _text;
    private readonly Action<string, string> _showTrayInfo;
    /// <summary>
    /// Every check in this class uses this token; Dispose cancels it when the owner goes away.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();

    public UpdateCoordinator(Window owner, I18nService i18n, Func<string, string> text, Action<string, string> showTrayInfo)
    {
        _owner = owner;
        _i18n = i18n;
        _text = text;
        _showTrayInfo = showTrayInfo;
    }

    /// <summary>
    /// Checks once in the background; only a newer version is reported, as a tray notice.
    /// </summary>
    public async void Start()
    {
        // GetLatestAsync turns endpoint failures into null, so only cancellation from Dispose can
        // end up here, and it is swallowed.
        try
        {
            var release = await UpdateCheckService.GetLatestAsync(_lifetime.Token);
            if (release is not null && UpdateCheckService.IsNewer(release))
            {
                _showTrayInfo(_text("Update.Title"), VersionText("Update.Available.Tray", release));
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    public async Task ShowAndCheckAsync()
    {
        SuperRecoveryRelease? release;
        try
        {
            release = await LatestOrPreviewAsync();
        }
        catch (OperationCanceledException)
        {
            return;
        }

        // A hidden main window (tray start) cannot own a dialog.
        var owner = _owner.IsVisible ? _owner : null;
        if (release is null)
        {
            SwdMessageDialog.Show(owner, _text("Update.CheckFailed"), _text("Update.Title"), MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        if (!UpdateCheckService.IsNewer(release))
        {
            SwdMessageDialog.Show(owner, VersionText("Update.UpToDate", release), _text("Update.Title"), MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var answer = SwdMessageDialog.Show(owner, VersionText("Update.Available", release), _text("Update.Title"), MessageBoxButton.YesNo, MessageBoxImage.Information);
        // The preview release has no setup URL, so a Yes on it ends here without opening anything.
        if (answer != MessageBoxResult.Yes || release.SetupUrls.Count == 0)
        {
            return;
        }

        try
        {
            // Shell execution hands the https URL to the default browser; nothing waits on the
            // returned process, so it is disposed at once.
            Process.Start(new ProcessStartInfo { FileName = release.SetupUrls[0].AbsoluteUri, UseShellExecute = true })?.Dispose();
        }
        catch (Exception exception) when (exception is InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            SwdMessageDialog.Show(owner, _text("Update.OpenFailed"), _text("Update.Title"), MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    public void Dispose()
    {
        // Cancel comes before Dispose so a pending request ends with OperationCanceledException
        // rather than touching a disposed source.
        _lifetime.Cancel();
        _lifetime.Dispose();
    }

    /// <summary>
    /// SWD_UI_PREVIEW_UPDATE_STATE (Available, UpToDate, anything else: failed) stands in for the
    /// server, so each result can be shown without one. The preview release has no setup URL.
    /// </summary>
    private async Task<SuperRecoveryRelease?> LatestOrPreviewAsync()
    {
        var previewState = Environment.GetEnvironmentVariable("SWD_UI_PREVIEW_UPDATE_STATE");
        if (string.IsNullOrWhiteSpace(previewState))
        {
            return await UpdateCheckService.GetLatestAsync(_lifetime.Token);
        }

        var current = UpdateCheckService.CurrentVersion();
        // Trimmed and lowercased, so any casing works: with current version 1.4.2, "Available"
        // yields 1.4.3, and "UpToDate" yields 1.4.2, which IsNewer rejects.
        return previewState.Trim().ToLowerInvariant() switch
        {
            "available" => new SuperRecoveryRelease(new Version(current.Major, current.Minor, current.Build + 1), [], 0, string.Empty),
            "uptodate" => new SuperRecoveryRelease(current, [], 0, string.Empty),
            _ => null
        };
    }

    private string VersionText(string key, SuperRecoveryRelease release)
    {
        // "current" keeps any pre-release suffix, unlike the version IsNewer compares.
        return _i18n.Format(key, new Dictionary<string, string>
        {
            ["latest"] = release.Version.ToString(),
            ["current"] = UpdateCheckService.CurrentAppVersion()
        });
    }
}
