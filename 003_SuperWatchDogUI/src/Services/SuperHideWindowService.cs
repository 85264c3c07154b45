using SuperWatchDog.Shared.Ipc;
using static SuperWatchDog.UI.Services.UnifiedProtectionConfiguration;

namespace SuperWatchDog.UI.Services;

/// <summary>
/// Hides the windows of the applications named in the SuperHide settings and shows them again on
/// request. Only this process knows which windows it hid, so they are restored here too.
/// </summary>
internal sealed class SuperHideWindowService
{
    /// <summary>
    /// SuperHide setting holding the process names whose windows are hidden, one per line, with or
    /// without ".exe".
    /// </summary>
    internal const string WindowProcessNamesKey = "superHide.windowProcessNames";

    private readonly IIpcClient _ipcClient;
    private readonly I18nService _i18n;
    private readonly IDesktopWindowPlatform _platform;
    private readonly object _syncRoot = new();
    private readonly List<nint> _hiddenWindows = new();

    public SuperHideWindowService(IIpcClient ipcClient, I18nService i18n)
        : this(ipcClient, i18n, new WindowsDesktopWindowPlatform())
    {
    }

    internal SuperHideWindowService(IIpcClient ipcClient, I18nService i18n, IDesktopWindowPlatform platform)
    {
        _ipcClient = ipcClient;
        _i18n = i18n;
        _platform = platform;
    }

    /// <summary>
    /// Runs only when the service's protection reply asks for SuperHide, as requestRunSuperHide or
    /// as the actions.runSuperHide it ran with.
    /// </summary>
    public Task<SuperHideExecutionResult> ExecuteFromProtectionPayloadAsync(IReadOnlyDictionary<string, string> payload)
    {
        return Flag(payload, "requestRunSuperHide") || Flag(payload, "actions.runSuperHide")
            ? HideConfiguredWindowsAsync()
            : Task.FromResult(SuperHideExecutionResult.Skipped);
    }

    public async Task<SuperHideExecutionResult> HideConfiguredWindowsAsync()
    {
        var response = await _ipcClient.SendAsync(new IpcRequest { Command = IpcCommands.QuerySuperHide });
        if (!response.Success)
        {
            return new SuperHideExecutionResult(false, 0, 0, _i18n.GetString("SuperHide.Window.Error.ExecuteFailed"));
        }

        var processNames = (response.Payload.TryGetValue(WindowProcessNamesKey, out var value) ? value : string.Empty)
            .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(name => name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? name[..^4] : name)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (processNames.Count == 0)
        {
            return SuperHideExecutionResult.Skipped;
        }

        var hiddenWindows = _platform.CaptureVisibleApplicationWindows(includeMinimized: true).TargetWindows
            .Where(window => processNames.Contains(_platform.ProcessNameOf(window)))
            .Where(window => _platform.RequestHide(window))
            .ToList();
        lock (_syncRoot)
        {
            _hiddenWindows.AddRange(hiddenWindows.Except(_hiddenWindows));
        }
        // The counts are for the SuperHide page; the log only needs to know that windows went.
        return new SuperHideExecutionResult(
            true,
            hiddenWindows.Count,
            0,
            hiddenWindows.Count == 0 ? string.Empty : _i18n.GetString("Logs.Result.Completed"));
    }

    public SuperHideExecutionResult RestoreHiddenWindows()
    {
        List<nint> windows;
        lock (_syncRoot)
        {
            windows = _hiddenWindows.ToList();
            _hiddenWindows.Clear();
        }

        // A window closed while hidden cannot be shown again and is simply dropped.
        var restoredCount = windows.Count(window => _platform.RequestShow(window));
        return new SuperHideExecutionResult(
            true,
            0,
            restoredCount,
            restoredCount == 0 ? string.Empty : _i18n.GetString("Logs.Result.Completed"));
    }
}
