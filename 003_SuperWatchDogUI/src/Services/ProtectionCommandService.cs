/*
 * Carries out a protection run started from the UI and hands the results back to it.
 * ExecuteManualAsync needs a complete action snapshot, taken from the given policy or queried from
 * the service. It starts the user-session actions and sends the other actions to the service with
 * the power action held back. Once both have finished, it sends the power action on its own.
 * ApplyProtectionUiRequestsFromResponseAsync applies SuperHide requests from a response, logs it
 * and raises ProtectionCompleted.
 */
using System.Threading.Tasks;
using SuperWatchDog.Shared.Ipc;

namespace SuperWatchDog.UI.Services;

internal sealed class ProtectionCommandService
{
    private readonly IIpcClient _ipcClient;
    private readonly SuperHideWindowService _superHideWindowService;
    private readonly UserSessionProtectionActionService _userSessionActionService;
    private readonly Func<string, string> _text;
    private readonly Action<string, string> _appendOperationLog;

    /// <summary>
    /// Raised at the end of every ApplyProtectionUiRequestsFromResponseAsync call, even when
    /// SuperHide failed; the separate power request does not go through that method.
    /// </summary>
    internal event Action? ProtectionCompleted;

    public ProtectionCommandService(
        IIpcClient ipcClient,
        SuperHideWindowService superHideWindowService,
        Func<string, string> text,
        Action<string, string> appendOperationLog,
        IShowDesktopExecutor? showDesktopExecutor = null,
        IWindowsSessionLocker? windowsSessionLocker = null,
        IPrivacyCleanupService? privacyCleanupService = null)
    {
        _ipcClient = ipcClient;
        _superHideWindowService = superHideWindowService;
        _text = text;
        _userSessionActionService = new UserSessionProtectionActionService(
            text, appendOperationLog, showDesktopExecutor, windowsSessionLocker, privacyCleanupService);
        _appendOperationLog = appendOperationLog;
    }

    public async Task ExecuteManualAsync(
        IReadOnlyDictionary<string, string>? policyPayload = null)
    {
        // The copy is case-insensitive, and the caller's dictionary is never changed.
        var effectivePolicy = policyPayload is null
            ? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            : new Dictionary<string, string>(policyPayload, StringComparer.OrdinalIgnoreCase);
        // An incomplete policy is replaced by the service's snapshot, not merged with it. If that
        // query fails or is also incomplete, the run is logged as failed and stops before any
        // action starts.
        if (!HasCompleteProtectionActionSnapshot(effectivePolicy))
        {
            var snapshotResponse = await _ipcClient.SendAsync(new IpcRequest
            {
                Command = IpcCommands.QueryProtectionActions
            });
            if (!snapshotResponse.Success ||
                !HasCompleteProtectionActionSnapshot(snapshotResponse.Payload))
            {
                _appendOperationLog(
                    _text("Policy.Title"),
                    _text("Logs.EventDetail.BackgroundActionFailed"));
                return;
            }
            effectivePolicy = new Dictionary<string, string>(
                snapshotResponse.Payload, StringComparer.OrdinalIgnoreCase);
        }

        var payload = new Dictionary<string, string>(
            effectivePolicy,
            StringComparer.OrdinalIgnoreCase)
        {
            ["triggerSource"] = "manual",
            ["protectionActionSnapshot"] = "true"
        };
        // The returned task is awaited only after the service request finishes. vaultListJson is
        // removed from this same dictionary right after the call, so the service payload never
        // carries it.
        var userSessionActions = _userSessionActionService.ExecuteBeforeServiceProtection(
            payload,
            "manual");
        payload.Remove("vaultListJson");

        // The flag is added only for a force lock, a force dismount or a power action; otherwise
        // any value copied from the policy stays.
        if (PolicyHasHighRiskAction(effectivePolicy))
        {
            payload["allowHighRiskExecution"] = "true";
        }
        var powerAction = Value(payload, "actions.powerAction");
        var servicePayload = new Dictionary<string, string>(
            payload,
            StringComparer.OrdinalIgnoreCase);
        // Example: with restart, the service request carries none, and
        // ExecuteTerminalPowerActionAsync later sends restart from effectivePolicy, after the
        // user-session actions.
        if (powerAction != "none")
        {
            servicePayload["actions.powerAction"] = "none";
        }
        var response = await ExecuteProtectionAsync(servicePayload);
        await userSessionActions;
        if (powerAction != "none")
        {
            var powerResponse = await ExecuteTerminalPowerActionAsync(
                effectivePolicy,
                "manual");
            // A power failure is reported only when the main run succeeded, so an earlier failure
            // is what gets logged.
            if (response.Success && !powerResponse.Success)
            {
                response = powerResponse;
            }
        }
        _appendOperationLog(
            _text("Policy.Title"),
            ProtectionResultText(response));
    }

    /// <summary>
    /// Turns every other action off so that only the power action runs, and marks it as high risk.
    /// For none, it returns success without contacting the service. A missing key reads as an empty
    /// string, which is not none, so a request is still sent. A blank triggerSource becomes manual.
    /// </summary>
    public Task<IpcResponse> ExecuteTerminalPowerActionAsync(
        IReadOnlyDictionary<string, string> policyPayload,
        string triggerSource)
    {
        var powerAction = Value(policyPayload, "actions.powerAction");
        if (powerAction == "none")
        {
            return Task.FromResult(new IpcResponse
            {
                Success = true,
                Code = "SWD_OK",
                MessageKey = "Protection.Execute.Succeeded"
            });
        }

        return IpcJobAwaiter.SendAndAwaitCompletionAsync(_ipcClient, new IpcRequest
        {
            Command = IpcCommands.ExecuteProtection,
            Payload = new Dictionary<string, string>(
                StringComparer.OrdinalIgnoreCase)
            {
                ["triggerSource"] = string.IsNullOrWhiteSpace(triggerSource)
                    ? "manual"
                    : triggerSource,
                ["protectionActionSnapshot"] = "true",
                ["allowHighRiskExecution"] = "true",
                ["actions.lockWindows"] = "false",
                ["actions.minimizeDesktopWindows"] = "false",
                ["actions.runSuperHide"] = "false",
                ["actions.turnOffDisplay"] = "false",
                ["actions.closeVaultExplorerWindows"] = "false",
                ["actions.lockVault"] = "false",
                ["actions.forceLockVault"] = "false",
                ["actions.dismountVault"] = "false",
                ["actions.forceDismountVault"] = "false",
                ["actions.clearClipboard"] = "false",
                ["actions.clearWindowsActivity"] = "false",
                ["actions.clearBrowserActivity"] = "false",
                ["actions.clearRecentFolderHistory"] = "false",
                ["actions.powerAction"] = powerAction
            }
        });
    }

    /// <summary>
    /// UI requests are applied before the response is returned, so ProtectionCompleted has already
    /// fired when ExecuteManualAsync sees it.
    /// </summary>
    private async Task<IpcResponse> ExecuteProtectionAsync(Dictionary<string, string> payload)
    {
        var response = await IpcJobAwaiter.SendAndAwaitCompletionAsync(_ipcClient, new IpcRequest
        {
            Command = IpcCommands.ExecuteProtection,
            Payload = payload
        });
        await ApplyProtectionUiRequestsFromResponseAsync(response);
        return response;
    }

    /// <summary>
    /// The catch-all keeps a SuperHide error from stopping the event log, the partial-failure
    /// message and ProtectionCompleted. Keys missing from the payload are logged as empty strings.
    /// </summary>
    public async Task ApplyProtectionUiRequestsFromResponseAsync(IpcResponse response)
    {
        try
        {
            var result = await _superHideWindowService.ExecuteFromProtectionPayloadAsync(response.Payload);
            if (!string.IsNullOrWhiteSpace(result.Message))
            {
                _appendOperationLog(_text("SuperHide.Title"), result.Message);
            }
        }
        catch
        {
            _appendOperationLog(_text("SuperHide.Title"), _text("SuperHide.Window.Error.ExecuteFailed"));
        }

        LocalOperationLog.AppendEvent(
            "Protection",
            "UserSessionResponseRequests",
            "Logs.EventDetail.BackgroundActionCompleted",
            new Dictionary<string, string>
            {
                ["triggerSource"] = Value(response.Payload, "triggerSource"),
                ["requestLockWindows"] = Value(response.Payload, "requestLockWindows"),
                ["requestTurnOffDisplay"] = Value(response.Payload, "requestTurnOffDisplay"),
                ["requestLockWindowsBeforePowerAction"] = Value(response.Payload, "requestLockWindowsBeforePowerAction")
            },
            "",
            "Info",
            null,
            $"triggerSource={Value(response.Payload, "triggerSource")}; requestLockWindows={Value(response.Payload, "requestLockWindows")}; requestTurnOffDisplay={Value(response.Payload, "requestTurnOffDisplay")}; requestLockWindowsBeforePowerAction={Value(response.Payload, "requestLockWindowsBeforePowerAction")}");

        if (Count(response.Payload, "failedCount") > 0)
        {
            _appendOperationLog(
                _text("Policy.Title"),
                string.Format(_text("Protection.Result.Partial"), Count(response.Payload, "failedCount")));
        }

        ProtectionCompleted?.Invoke();
    }

    /// <summary>
    /// Only "true" in any case counts here, so a force flag of "1" does not. Any powerAction other
    /// than none does count, including a missing one.
    /// </summary>
    private static bool PolicyHasHighRiskAction(IReadOnlyDictionary<string, string> payload)
    {
        return Flag(payload, "actions.forceLockVault") ||
            Flag(payload, "actions.forceDismountVault") ||
            Value(payload, "actions.powerAction") != "none";
    }

    /// <summary>
    /// All thirteen boolean keys must hold exactly true, false, 1 or 0, so "TRUE" or an empty value
    /// makes the snapshot incomplete. powerAction must match one of the five names
    /// case-sensitively.
    /// </summary>
    private static bool HasCompleteProtectionActionSnapshot(
        IReadOnlyDictionary<string, string> payload)
    {
        var booleanKeys = new[]
        {
            "actions.lockWindows",
            "actions.minimizeDesktopWindows",
            "actions.runSuperHide",
            "actions.turnOffDisplay",
            "actions.closeVaultExplorerWindows",
            "actions.lockVault",
            "actions.forceLockVault",
            "actions.dismountVault",
            "actions.forceDismountVault",
            "actions.clearClipboard",
            "actions.clearWindowsActivity",
            "actions.clearBrowserActivity",
            "actions.clearRecentFolderHistory"
        };
        if (booleanKeys.Any(key => !payload.TryGetValue(key, out var value) ||
            !IsBooleanSnapshotValue(value)))
        {
            return false;
        }
        return payload.TryGetValue("actions.powerAction", out var powerAction) &&
            (powerAction == "none" ||
             powerAction == "restart" ||
             powerAction == "forceRestart" ||
             powerAction == "shutdown" ||
             powerAction == "forceShutdown");
    }

    private static bool IsBooleanSnapshotValue(string value) =>
        value == "true" || value == "false" || value == "1" || value == "0";

    private static bool Flag(IReadOnlyDictionary<string, string> payload, string key)
    {
        return payload.TryGetValue(key, out var value) &&
            string.Equals(value, "true", StringComparison.OrdinalIgnoreCase);
    }

    private static string Value(IReadOnlyDictionary<string, string> payload, string key)
    {
        return payload.TryGetValue(key, out var value) ? value : string.Empty;
    }

    /// <summary>
    /// failedCount takes priority over Success: a failedCount of 2 gives the partial text with 2
    /// even when Success is true.
    /// </summary>
    private string ProtectionResultText(IpcResponse response)
    {
        var failedCount = Count(response.Payload, "failedCount");
        if (failedCount > 0)
        {
            return string.Format(_text("Protection.Result.Partial"), failedCount);
        }
        return !response.Success
            ? _text("Logs.EventDetail.BackgroundActionFailed")
            : _text("Logs.EventDetail.BackgroundActionCompleted");
    }

    /// <summary>
    /// A missing or non-numeric value gives 0, and negatives are clamped, so "-3" reads as 0 and
    /// "4" as 4.
    /// </summary>
    private static int Count(IReadOnlyDictionary<string, string> payload, string key)
    {
        return payload.TryGetValue(key, out var value) && int.TryParse(value, out var parsed)
            ? Math.Max(0, parsed)
            : 0;
    }
}
