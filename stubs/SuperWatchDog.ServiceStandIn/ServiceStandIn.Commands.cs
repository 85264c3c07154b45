// Stand-in for the SuperWatchDog background service, not the real one: settings, pending trigger
// events, protection runs, status and licences, all kept in memory.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using SuperWatchDog.Shared.Ipc;

namespace SuperWatchDog.Stubs;

public sealed partial class ServiceStandIn
{
    private static readonly string MachineHash =
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Environment.MachineName)))[..32];

    // Trigger settings and protection actions start with the defaults the Presence and Policy
    // pages show for missing keys, SuperHide settings empty; each then holds what the UI saved.
    private readonly Dictionary<string, string> _triggers = new(StringComparer.OrdinalIgnoreCase)
    {
        ["triggers.usb.enabled"] = "true",
        ["triggers.bluetooth.enabled"] = "false",
        ["triggers.manual.enabled"] = "true",
        ["triggers.manual.hotkey"] = "Ctrl + Alt + K",
        ["triggers.camera.enabled"] = "false",
        ["triggers.gesture.enabled"] = "false",
        ["triggers.idle.enabled"] = "false"
    };
    private readonly Dictionary<string, string> _actions = new(StringComparer.OrdinalIgnoreCase)
    {
        ["actions.lockWindows"] = "true",
        ["actions.minimizeDesktopWindows"] = "true",
        ["actions.runSuperHide"] = "true",
        ["actions.turnOffDisplay"] = "false",
        ["actions.closeVaultExplorerWindows"] = "true",
        ["actions.lockVault"] = "true",
        ["actions.forceLockVault"] = "false",
        ["actions.dismountVault"] = "true",
        ["actions.forceDismountVault"] = "false",
        ["actions.clearClipboard"] = "false",
        ["actions.clearWindowsActivity"] = "false",
        ["actions.clearBrowserActivity"] = "false",
        ["actions.clearRecentFolderHistory"] = "false",
        ["actions.powerAction"] = "none",
        ["execution.countdownEnabled"] = "true",
        ["execution.countdownSeconds"] = "3"
    };
    private readonly Dictionary<string, string> _superHide = new(StringComparer.OrdinalIgnoreCase);
    private Dictionary<string, string>? _pendingEvent;

    private IpcResponse Dispatch(string command, Dictionary<string, string> payload)
    {
        lock (_sync)
        {
            return command switch
            {
                IpcCommands.QueryStatus => Ok(StatusPayload()),
                IpcCommands.QueryTriggerSettings => Ok(new(_triggers)),
                IpcCommands.UpdateTriggerSettings => Store(_triggers, payload),
                IpcCommands.QueryProtectionActions => Ok(new(_actions)),
                IpcCommands.UpdateProtectionActions => Store(_actions, payload),
                IpcCommands.QuerySuperHide => Ok(new(_superHide)),
                IpcCommands.UpdateSuperHide => Store(_superHide, payload),
                // Idle reports are acknowledged only: the stand-in runs no triggers of its own.
                IpcCommands.ReportUserIdleState => Ok(new(payload)),
                IpcCommands.QueueManualProtectionTrigger => QueueManualTrigger(),
                IpcCommands.QueryPendingTriggerEvent => Ok(PendingPayload()),
                IpcCommands.ClaimPendingTriggerEvent => ClaimPending(payload),
                IpcCommands.CancelPendingTriggerEvent => CancelPending(payload),
                "ImportLicense" => RefuseLicense(),
                "RemoveLicense" => Ok(LicensePayload()),
                IpcCommands.QueryLogs => Ok(new() { ["logsJson"] = JsonSerializer.Serialize(_log, JsonOptions), ["logCount"] = _log.Count.ToString() }),
                IpcCommands.QueryServiceJob => QueryJob(payload),
                IpcCommands.StopService => StopService(),
                IpcCommands.RegisterVault => RegisterVault(payload),
                IpcCommands.AddExistingVault => AddExistingVault(payload),
                IpcCommands.RemoveVaultProfile => RemoveVault(payload),
                IpcCommands.AcknowledgeUnconfirmedVaultCreate => AcknowledgeUnconfirmedCreate(payload),
                IpcCommands.CreateVault or IpcCommands.OpenVault or IpcCommands.LockVault or IpcCommands.DismountVault
                    or IpcCommands.OpenVaultWithRecoveryKey or IpcCommands.ChangeVaultPassword
                    or IpcCommands.ConfirmRecoveryKeySaved or IpcCommands.ExecuteProtection
                    or IpcCommands.EnsureVisionAgentRunning => StartJob(command, payload),
                _ => Fail("SWD_COMMAND_UNKNOWN", "Service.Command.Unknown", ("command", command))
            };
        }
    }

    private IpcResponse RunJob(string command, Dictionary<string, string> payload) => command switch
    {
        IpcCommands.CreateVault => CreateVault(payload),
        IpcCommands.OpenVault => OpenVault(payload),
        IpcCommands.LockVault => SetVaultStatus(payload, "Locked", "Vault.Lock.Succeeded"),
        IpcCommands.DismountVault => SetVaultStatus(payload, "Dismounted", "Vault.Dismount.Succeeded"),
        IpcCommands.OpenVaultWithRecoveryKey => OpenVaultWithRecoveryKey(payload),
        IpcCommands.ChangeVaultPassword => ChangeVaultPassword(payload),
        IpcCommands.ConfirmRecoveryKeySaved => ConfirmRecoveryKeySaved(payload),
        IpcCommands.ExecuteProtection => ExecuteProtection(payload),
        // This process serves the agent's pipe itself, so the agent is always running.
        _ => Ok(new(), "PresenceService.Repair.Succeeded")
    };

    private Dictionary<string, string> StatusPayload()
    {
        var visionRequired = Flag(_triggers, "triggers.camera.enabled") || Flag(_triggers, "triggers.gesture.enabled");
        var payload = new Dictionary<string, string>
        {
            ["serviceHealth"] = "Running",
            ["visionAgentInstalled"] = "true",
            ["visionAgentRunning"] = "true",
            ["visionAgentStatus"] = "Running",
            ["visionAgentRuntimeReady"] = "true",
            ["visionAgentProcessAlive"] = "true",
            ["visionAgentPipeResponsive"] = "true",
            ["visionAgentRequired"] = Bool(visionRequired),
            ["visionProtectionState"] = visionRequired ? "Protecting" : "Disabled",
            ["visionProtectionReason"] = "",
            ["appStatus"] = _vaults.Count > 0 ? "VaultConfigured" : "NoVaultConfigured",
            ["vaultStatus"] = _vaults.FirstOrDefault()?.Status ?? "Unconfigured"
        };
        foreach (var (key, value) in LicensePayload().Concat(VaultPayload()))
        {
            payload[key] = value;
        }

        return payload;
    }

    /// <summary>
    /// Always the Free edition: the stand-in holds no licence and accepts none.
    /// </summary>
    private static Dictionary<string, string> LicensePayload() => new()
    {
        ["licenseEdition"] = "Free",
        ["licenseState"] = "Free",
        ["licenseIsPro"] = "false",
        ["licenseId"] = "",
        ["licenseExpiresAt"] = "",
        ["licenseTimeState"] = "",
        ["licenseDaysRemaining"] = "",
        ["licenseFeatures"] = "",
        ["machineHash"] = MachineHash,
        ["licenseFileImported"] = "false",
        ["licensePromotion"] = "",
        ["licensePromotionExpiresAt"] = ""
    };

    private static IpcResponse RefuseLicense()
    {
        var response = Fail("SWD_LICENSE_INVALID_SIGNATURE", "License.Import.InvalidSignature");
        response.Payload = LicensePayload();
        response.Payload["candidateLicenseState"] = "InvalidSignature";
        response.TechnicalDetail = "The service stand-in accepts no licence.";
        return response;
    }

    /// <summary>
    /// Saved keys replace the stored ones and the whole set is echoed back, as the pages apply it.
    /// </summary>
    private static IpcResponse Store(Dictionary<string, string> store, Dictionary<string, string> sent)
    {
        foreach (var (key, value) in sent)
        {
            store[key] = value;
        }

        return Ok(new(store), "Service.Settings.Saved");
    }

    /// <summary>
    /// Triggers that arrive while an event is pending join it, as eventCount.
    /// </summary>
    private IpcResponse QueueManualTrigger()
    {
        var eventCount = _pendingEvent is null ? 1 : int.Parse(_pendingEvent["eventCount"]) + 1;
        var triggerEventId = _pendingEvent?["triggerEventId"] ?? "evt-" + Guid.NewGuid().ToString("N");
        _pendingEvent = new()
        {
            ["triggerEventId"] = triggerEventId,
            ["triggerSource"] = "manual",
            ["eventCount"] = eventCount.ToString()
        };
        _ = Task.Run(() => NotifyUiAsync(triggerEventId, "manual"));
        return Ok(new(_pendingEvent), "Protection.Trigger.Queued");
    }

    /// <summary>
    /// A claimed event stays pending until it is executed or cancelled, so the UI keeps its
    /// countdown open; the reply carries the actions the run will take.
    /// </summary>
    private Dictionary<string, string> PendingPayload()
    {
        if (_pendingEvent is null)
        {
            return new() { ["pendingTriggerActive"] = "false" };
        }

        var payload = new Dictionary<string, string>(_actions) { ["pendingTriggerActive"] = "true" };
        foreach (var (key, value) in _pendingEvent)
        {
            payload[key] = value;
        }

        return payload;
    }

    private bool IsPendingEvent(Dictionary<string, string> payload) =>
        _pendingEvent is not null && Value(payload, "triggerEventId") == _pendingEvent["triggerEventId"];

    private IpcResponse ClaimPending(Dictionary<string, string> payload) =>
        IsPendingEvent(payload)
            ? Ok(PendingPayload(), "Protection.Pending.Claimed")
            : Fail("SWD_PENDING_EVENT_NOT_FOUND", "Protection.Pending.NotFound", ("triggerEventId", Value(payload, "triggerEventId")));

    private IpcResponse CancelPending(Dictionary<string, string> payload)
    {
        var cancelled = IsPendingEvent(payload);
        if (cancelled)
        {
            _pendingEvent = null;
        }

        return Ok(
            new() { ["cancelledCount"] = cancelled ? "1" : "0" },
            cancelled ? "Protection.Pending.Cancelled" : "Protection.Pending.NotFound",
            ("triggerEventId", Value(payload, "triggerEventId")));
    }

    /// <summary>
    /// Answers with the requests the UI carries out in the user's session, from the stored actions
    /// or from the snapshot the request brings; the vaults follow the lock and dismount actions.
    /// </summary>
    private IpcResponse ExecuteProtection(Dictionary<string, string> payload)
    {
        var actions = Flag(payload, "protectionActionSnapshot") ? payload : _actions;
        if (IsPendingEvent(payload))
        {
            _pendingEvent = null;
        }

        var lockWindows = Flag(actions, "actions.lockWindows");
        var powerAction = Value(actions, "actions.powerAction", "none");
        var reply = actions.Where(item => item.Key.StartsWith("actions.", StringComparison.OrdinalIgnoreCase))
            .ToDictionary(item => item.Key, item => item.Value);
        reply["triggerSource"] = Value(payload, "triggerSource", "manual");
        reply["failedCount"] = "0";
        reply["requestLockWindows"] = Bool(lockWindows);
        reply["requestTurnOffDisplay"] = Bool(Flag(actions, "actions.turnOffDisplay"));
        reply["requestLockWindowsBeforePowerAction"] = Bool(lockWindows && powerAction != "none" && !Flag(payload, "deferPowerAction"));
        var dismount = Flag(actions, "actions.dismountVault") || Flag(actions, "actions.forceDismountVault");
        var lockVault = Flag(actions, "actions.lockVault") || Flag(actions, "actions.forceLockVault");
        foreach (var vault in _vaults.Where(vault => vault.Status is "Opened" or "Locked"))
        {
            vault.Status = dismount ? "Dismounted" : lockVault ? "Locked" : vault.Status;
        }

        return Ok(reply, "Protection.Execute.Succeeded");
    }

    private IpcResponse StopService()
    {
        // The pipes stop taking connections; this reply is still written.
        Stop();
        return Ok(new(), "Service.Stopping");
    }
}
