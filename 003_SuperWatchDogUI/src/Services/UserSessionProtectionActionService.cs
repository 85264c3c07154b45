using System.Reflection;
using System.Runtime.InteropServices;
using SuperWatchDog.UI.Views;
using static SuperWatchDog.UI.Services.UnifiedProtectionConfiguration;

namespace SuperWatchDog.UI.Services;

/// <summary>
/// Runs the protection actions that only the user's own session can do, while the service does
/// its part of the same run.
/// </summary>
internal sealed class UserSessionProtectionActionService
{
    private static readonly string[] PrivacyActionKeys =
    [
        "actions.clearClipboard",
        "actions.clearWindowsActivity",
        "actions.clearBrowserActivity",
        "actions.clearRecentFolderHistory"
    ];

    private readonly Func<string, string> _text;
    private readonly Action<string, string> _appendOperationLog;
    private readonly IShowDesktopExecutor _showDesktopExecutor;
    private readonly IWindowsSessionLocker _windowsSessionLocker;
    private readonly IPrivacyCleanupService _privacyCleanupService;

    public UserSessionProtectionActionService(
        Func<string, string> text,
        Action<string, string> appendOperationLog,
        IShowDesktopExecutor? showDesktopExecutor = null,
        IWindowsSessionLocker? windowsSessionLocker = null,
        IPrivacyCleanupService? privacyCleanupService = null)
    {
        _text = text;
        _appendOperationLog = appendOperationLog;
        _showDesktopExecutor = showDesktopExecutor ?? new SystemShowDesktopExecutor();
        _windowsSessionLocker = windowsSessionLocker ?? new WindowsSessionLocker();
        _privacyCleanupService = privacyCleanupService ?? new PrivacyCleanupService();
    }

    /// <summary>
    /// Closes vault windows and locks Windows before returning, so both happen before the service
    /// locks or dismounts the vaults; the slower steps run on in the returned task.
    /// </summary>
    public Task ExecuteBeforeServiceProtection(
        IReadOnlyDictionary<string, string> payload,
        string triggerSource)
    {
        // Copied now: the caller removes vaultListJson as soon as this returns.
        var actions = new Dictionary<string, string>(payload, StringComparer.OrdinalIgnoreCase);
        if (Flag(actions, "actions.closeVaultExplorerWindows"))
        {
            CloseVaultExplorerWindows(Value(actions, "vaultListJson"));
        }
        if (Flag(actions, "actions.lockWindows"))
        {
            LockWindows(triggerSource);
        }
        return Task.Run(async () =>
        {
            if (Flag(actions, "actions.turnOffDisplay"))
            {
                TurnOffDisplay(triggerSource);
            }
            if (Flag(actions, "actions.minimizeDesktopWindows"))
            {
                MinimizeDesktopWindows(triggerSource);
            }
            if (PrivacyActionKeys.Any(key => Flag(actions, key)))
            {
                await CleanPrivacyTracesAsync(actions);
            }
        });
    }

    private void LockWindows(string triggerSource)
    {
        var args = new Dictionary<string, string> { ["triggerSource"] = triggerSource };
        // An end-to-end test run must not lock the machine that drives it.
        if (!string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("SWD_E2E_ROOT")))
        {
            LocalOperationLog.AppendEvent("Protection", "LockWindowsSkippedForE2E", "Logs.EventDetail.LockWindowsRequested", args);
            return;
        }
        try
        {
            _windowsSessionLocker.Lock();
            LocalOperationLog.AppendEvent("Protection", "LockWindowsRequested", "Logs.EventDetail.LockWindowsRequested", args);
        }
        catch (Exception exception)
        {
            LocalOperationLog.AppendEvent("Protection", "LockWindowsFailed", "Logs.EventDetail.LockWindowsFailed", args, level: "Warning", technicalDetail: exception.Message);
        }
    }

    private void TurnOffDisplay(string triggerSource)
    {
        var args = new Dictionary<string, string> { ["triggerSource"] = triggerSource };
        try
        {
            _windowsSessionLocker.TurnOffDisplay();
            LocalOperationLog.AppendEvent("Protection", "TurnOffDisplayRequested", "Logs.EventDetail.TurnOffDisplayRequested", args);
        }
        catch (Exception exception)
        {
            LocalOperationLog.AppendEvent("Protection", "TurnOffDisplayFailed", "Logs.EventDetail.TurnOffDisplayFailed", args, level: "Warning", technicalDetail: exception.Message);
        }
    }

    private void MinimizeDesktopWindows(string triggerSource)
    {
        try
        {
            var result = _showDesktopExecutor.ShowDesktop();
            var (eventName, level) = result.Status switch
            {
                ShowDesktopStatus.Pass => ("ShowDesktopCompleted", "Info"),
                ShowDesktopStatus.Miss => ("ShowDesktopPartiallyCompleted", "Warning"),
                _ => ("ShowDesktopUnavailable", "Warning")
            };
            LocalOperationLog.AppendEvent(
                "Protection",
                eventName,
                "Logs.EventDetail." + eventName,
                new Dictionary<string, string>
                {
                    ["triggerSource"] = triggerSource,
                    ["targetCount"] = result.TargetWindowCount.ToString(),
                    ["remainingCount"] = result.RemainingVisibleCount.ToString()
                },
                level: level,
                technicalDetail: result.ToString());
        }
        catch (Exception exception)
        {
            LocalOperationLog.AppendEvent("Protection", "ShowDesktopUnavailable", "Logs.EventDetail.ShowDesktopUnavailable", new Dictionary<string, string> { ["triggerSource"] = triggerSource }, level: "Warning", technicalDetail: exception.Message);
        }
    }

    private async Task CleanPrivacyTracesAsync(IReadOnlyDictionary<string, string> actions)
    {
        try
        {
            var summary = await _privacyCleanupService.ExecuteAsync(actions);
            foreach (var item in summary.Items)
            {
                _appendOperationLog(
                    _text("UnifiedProtection.Cleanup.Title"),
                    $"{_text("UnifiedProtection.Action." + item.Name)}: {_text(item.Success ? "Logs.Result.Completed" : "Logs.EventDetail.BackgroundActionFailed")}");
            }
        }
        catch (Exception)
        {
            _appendOperationLog(_text("UnifiedProtection.Cleanup.Title"), _text("Logs.EventDetail.BackgroundActionFailed"));
        }
    }

    /// <summary>
    /// Closes every Explorer window that shows a folder on an opened vault's drive, so the vault
    /// can be locked with no window still holding it.
    /// </summary>
    private void CloseVaultExplorerWindows(string vaultListJson)
    {
        var vaultRoots = VaultListParser.Parse(vaultListJson)
            .Where(VaultUiFormatter.IsVaultMounted)
            .Select(vault => vault.MountLetter.Trim().TrimEnd(':', '\\'))
            .Where(letter => letter.Length == 1 && char.IsLetter(letter[0]))
            .Select(letter => $"{char.ToUpperInvariant(letter[0])}:\\")
            .ToList();
        if (vaultRoots.Count == 0)
        {
            return;
        }

        object? shellApplication = null;
        try
        {
            var shellType = Type.GetTypeFromProgID("Shell.Application");
            if (shellType is null)
            {
                return;
            }
            shellApplication = Activator.CreateInstance(shellType);
            var windows = Invoke(shellApplication, "Windows", BindingFlags.InvokeMethod);
            var count = Convert.ToInt32(Invoke(windows, "Count", BindingFlags.GetProperty));
            // Backwards, because each Quit removes the window from the live collection.
            for (var index = count - 1; index >= 0; index--)
            {
                var window = Invoke(windows, "Item", BindingFlags.InvokeMethod, index);
                var location = Invoke(window, "LocationURL", BindingFlags.GetProperty) as string;
                if (Uri.TryCreate(location, UriKind.Absolute, out var uri) && uri.IsFile &&
                    vaultRoots.Any(root => uri.LocalPath.StartsWith(root, StringComparison.OrdinalIgnoreCase)))
                {
                    Invoke(window, "Quit", BindingFlags.InvokeMethod);
                }
            }
            _appendOperationLog(_text("UnifiedProtection.Action.CloseVaultWindows"), _text("Logs.Result.Completed"));
        }
        catch (Exception)
        {
            _appendOperationLog(_text("UnifiedProtection.Action.CloseVaultWindows"), _text("Logs.EventDetail.BackgroundActionFailed"));
        }
        finally
        {
            if (shellApplication is not null && Marshal.IsComObject(shellApplication))
            {
                Marshal.FinalReleaseComObject(shellApplication);
            }
        }
    }

    private static object? Invoke(object? target, string name, BindingFlags kind, params object?[] args)
    {
        return target?.GetType().InvokeMember(name, kind, binder: null, target, args);
    }

    private static string Value(IReadOnlyDictionary<string, string> payload, string key)
    {
        return payload.TryGetValue(key, out var value) ? value : string.Empty;
    }
}
