/*
 * Drives the pending-protection flow: a manual trigger, the countdown window, its notifications
 * and log entries, and the list of actions about to run. A trigger is first classified into a
 * display source such as "usb", "bluetooth-distance" or "presence-camera", and that source
 * together with the event count picks the localized texts for the tray warning and the log. The
 * countdown window is shown and re-activated so it stays on top, and the user can turn off future
 * countdowns from it through a read-modify-write of the protection actions on the service. The
 * action list is read from "actions." flags in the policy payload in a fixed order, followed by
 * the power action.
 */
using System.Runtime.InteropServices;
using System.Windows.Threading;
using System.Windows.Interop;
using SuperWatchDog.Shared.Ipc;
using SuperWatchDog.UI;
using SuperWatchDog.UI.Services;
using SuperWatchDog.UI.Views.Pages;

namespace SuperWatchDog.UI.Views;

public partial class MainWindow
{
    private async Task ExecuteManualProtectionTriggerAsync()
    {
        // A missing manual-trigger flag counts as enabled; only an explicit false value stops the
        // request.
        if (!Flag(CurrentProtectionPolicyPayload(), "triggers.manual.enabled", true))
        {
            return;
        }

        var response = await _ipcClient.SendAsync(new IpcRequest { Command = IpcCommands.QueueManualProtectionTrigger });
        if (!response.Success)
        {
            AppendOperationLog(Text("Policy.Title"), Text("Logs.EventDetail.BackgroundActionFailed"));
            return;
        }

        // After the service accepts the trigger, local pending-protection state is reconciled so
        // the countdown window can appear for it.
        await ReconcilePendingProtectionAsync();
    }

    private async Task DisableFuturePreExecuteCountdownAsync(PendingProtectionCountdownWindow? countdownWindow)
    {
        // The dialogs are owned by the countdown window when there is one, so they appear over it
        // rather than behind it.
        var owner = countdownWindow as Window ?? this;
        if (SwdMessageDialog.Show(
            owner,
            Text("PendingProtection.DisableCountdown.ConfirmMessage"),
            Text("PendingProtection.DisableCountdown.ConfirmTitle"),
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning,
            Text("Dialog.Yes"),
            Text("Dialog.Cancel")) != MessageBoxResult.Yes)
        {
            // Clearing the selection on cancel and on each failure keeps the window's option from
            // showing a change that was never saved.
            countdownWindow?.ClearDisableCountdownSelection();
            return;
        }

        var loadResponse = await _ipcClient.SendAsync(new IpcRequest { Command = IpcCommands.QueryProtectionActions });
        if (!loadResponse.Success)
        {
            countdownWindow?.ClearDisableCountdownSelection();
            SwdMessageDialog.Show(
                owner,
                Text("PendingProtection.DisableCountdown.Failed"),
                Text("PendingProtection.DisableCountdown.ConfirmTitle"),
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }

        // Only execution.countdownEnabled is overridden; the rest of the loaded payload is sent
        // back as it is, so other protection settings are kept.
        var payload = new Dictionary<string, string>(loadResponse.Payload, StringComparer.OrdinalIgnoreCase)
        {
            ["execution.countdownEnabled"] = "false"
        };
        var saveResponse = await _ipcClient.SendAsync(new IpcRequest { Command = IpcCommands.UpdateProtectionActions, Payload = payload });
        if (saveResponse.Success)
        {
            ApplyProtectionActionsPayloadFromUi(saveResponse.Payload);
        }
        else
        {
            SwdMessageDialog.Show(
                owner,
                Text("PendingProtection.DisableCountdown.Failed"),
                Text("PendingProtection.DisableCountdown.ConfirmTitle"),
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            countdownWindow?.ClearDisableCountdownSelection();
        }
    }

    private void PresentPendingProtectionWindow(PendingProtectionCountdownWindow countdownWindow)
    {
        try
        {
            // The window is activated right away and once more at ContextIdle priority, after
            // pending layout and input work, so it ends up topmost and focused even if something
            // else took focus in the meantime; an InvalidOperationException from showing it is
            // logged instead of thrown.
            countdownWindow.Show();
            ActivatePendingProtectionWindow(countdownWindow);
            countdownWindow.Dispatcher.BeginInvoke(
                () => ActivatePendingProtectionWindow(countdownWindow),
                DispatcherPriority.ContextIdle);
        }
        catch (InvalidOperationException)
        {
            AppendOperationLog(Text("PendingProtection.Title"), Text("Logs.EventDetail.BackgroundActionFailed"));
        }
    }

    private void ActivatePendingProtectionWindow(PendingProtectionCountdownWindow countdownWindow)
    {
        countdownWindow.ReinforceTopmost(activateWindow: true, focusWindow: true);
    }

    private void AppendPendingProtectionUserLog(
        string displaySource,
        int eventCount,
        IReadOnlyDictionary<string, string>? triggerPayload,
        string eventName,
        string messageKey,
        string level = "Info",
        string? code = null,
        string? technicalDetail = null)
    {
        // The log entry always goes under the "Policy" category with one "trigger" field holding
        // the localized trigger description.
        LocalOperationLog.AppendEvent(
            "Policy",
            eventName,
            messageKey,
            new Dictionary<string, string>
            {
                ["trigger"] = PendingProtectionLogTriggerText(displaySource, eventCount, triggerPayload)
            },
            level: level,
            code: code,
            technicalDetail: technicalDetail);
    }

    private string PendingProtectionLogTriggerText(
        string displaySource,
        int eventCount,
        IReadOnlyDictionary<string, string>? triggerPayload)
    {
        // Device names are read before the branches because both Bluetooth-distance and
        // named-device texts use them.
        var deviceNames = BluetoothTriggerDeviceNames(triggerPayload);
        if (string.Equals(displaySource, "bluetooth-distance", StringComparison.OrdinalIgnoreCase))
        {
            return deviceNames.Count == 0
                ? Text("Logs.Trigger.BluetoothDistance")
                : Text("Logs.Trigger.BluetoothDistanceDeviceNamed")
                    .Replace("{deviceNames}", string.Join(Text("Logs.Trigger.DeviceListSeparator"), deviceNames), StringComparison.Ordinal);
        }

        // Named devices are used when the event count matches the number of names, or for a single
        // Bluetooth event. For example, "usb" with 2 events and names A and B gives the plural
        // named text with "A" and "B" joined by the localized separator, while 3 events with those
        // 2 names falls through to the Multiple text.
        if (deviceNames.Count > 0 &&
            (eventCount == deviceNames.Count ||
             (eventCount == 1 && string.Equals(displaySource, "bluetooth", StringComparison.OrdinalIgnoreCase))))
        {
            var deviceNameList = string.Join(Text("Logs.Trigger.DeviceListSeparator"), deviceNames);
            var key = deviceNames.Count == 1
                ? "Logs.Trigger.BluetoothDeviceNamed"
                : "Logs.Trigger.BluetoothDevicesNamed";
            return Text(key).Replace("{deviceNames}", deviceNameList, StringComparison.Ordinal);
        }

        if (eventCount > 1)
        {
            return Text("PendingProtection.Trigger.Multiple");
        }

        // Sources are compared in lowercase, and an unknown source gives the Default text.
        var triggerKey = displaySource.ToLowerInvariant() switch
        {
            "manual" => "Logs.Trigger.Manual",
            "usb" => "Logs.Trigger.Usb",
            "bluetooth" => "Logs.Trigger.Bluetooth",
            "bluetooth-distance" => "Logs.Trigger.BluetoothDistance",
            "presence-camera" => "Logs.Trigger.PresenceCamera",
            "presence-gesture" => "Logs.Trigger.PresenceGesture",
            "presence-idle" => "Logs.Trigger.PresenceIdle",
            "presence" => "Logs.Trigger.Presence",
            "multiple" => "Logs.Trigger.Multiple",
            _ => "Logs.Trigger.Default"
        };

        return Text(triggerKey);
    }

    private static IReadOnlyList<string> BluetoothTriggerDeviceNames(IReadOnlyDictionary<string, string>? triggerPayload)
    {
        if (triggerPayload is null)
        {
            return Array.Empty<string>();
        }

        // The multi-name key takes priority, and when it is present but blank the result is empty
        // without falling back to the single-name key.
        var rawValue = triggerPayload.TryGetValue("triggerDeviceNames", out var multipleNames)
            ? multipleNames
            : triggerPayload.TryGetValue("triggerDeviceName", out var singleName)
                ? singleName
                : string.Empty;
        if (string.IsNullOrWhiteSpace(rawValue))
        {
            return Array.Empty<string>();
        }

        // Names are one per line, trimmed, with blanks and exact duplicates removed; for example
        // "A\n A \n\nB" gives A and B.
        return rawValue
            .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Distinct(StringComparer.Ordinal)
            .ToArray();
    }

    private static string PendingProtectionDisplaySource(
        string? triggerSource,
        IReadOnlyDictionary<string, string>? payload,
        int eventCount)
    {
        // More than one event always reports "multiple", whatever the source.
        if (eventCount > 1)
        {
            return "multiple";
        }

        if (string.Equals(triggerSource, "bluetooth", StringComparison.OrdinalIgnoreCase) &&
            payload?.TryGetValue("bluetoothTriggerKind", out var bluetoothKind) == true &&
            string.Equals(bluetoothKind, "distance", StringComparison.OrdinalIgnoreCase))
        {
            return "bluetooth-distance";
        }

        // Any source other than presence, or presence without a kind, is returned unchanged;
        // presence with kind "Camera" becomes "presence-camera", and an unknown kind keeps
        // "presence".
        if (!string.Equals(triggerSource, "presence", StringComparison.OrdinalIgnoreCase) ||
            payload?.TryGetValue("presenceTriggerKind", out var presenceKind) != true)
        {
            return triggerSource!;
        }

        return presenceKind.ToLowerInvariant() switch
        {
            "camera" => "presence-camera",
            "gesture" => "presence-gesture",
            "idle" => "presence-idle",
            _ => triggerSource!
        };
    }

    private void NotifyPendingProtectionCountdown(string displaySource, int eventCount)
    {
        // No tray warning is shown during preview capture.
        if (IsPreviewCaptureRequested())
        {
            return;
        }

        _trayIconService.ShowWarning(
            Text("PendingProtection.Title"),
            PendingProtectionNotificationText(displaySource, eventCount));
    }

    private string PendingProtectionNotificationText(string displaySource, int eventCount)
    {
        if (eventCount > 1)
        {
            return Text("PendingProtection.Trigger.Multiple");
        }

        // This map has no presence sub-kinds, so "presence-camera", "presence-gesture" and
        // "presence-idle" all fall through to the Default notification text, unlike the log text.
        var triggerKey = displaySource.ToLowerInvariant() switch
        {
            "manual" => "PendingProtection.Trigger.Manual",
            "usb" => "PendingProtection.Trigger.Usb",
            "bluetooth" => "PendingProtection.Trigger.Bluetooth",
            "bluetooth-distance" => "PendingProtection.Trigger.BluetoothDistance",
            "presence" => "PendingProtection.Trigger.Presence",
            "multiple" => "PendingProtection.Trigger.Multiple",
            _ => "PendingProtection.Trigger.Default"
        };

        return Text(triggerKey);
    }

    /// <summary>
    /// Preview windows are recognized only by the trigger event id prefix, ignoring case.
    /// </summary>
    private static bool IsE2EPreviewPendingProtectionWindow(PendingProtectionCountdownWindow countdownWindow)
        => countdownWindow.TriggerEventId.StartsWith("preview:local:", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Zero or negative seconds use the minimum, and the result is kept between that minimum and
    /// 60; for example 90 becomes 60.
    /// </summary>
    private static int NormalizePendingProtectionCountdown(int seconds)
        => Math.Clamp(seconds <= 0 ? MinimumPendingProtectionVisibleSeconds : seconds, MinimumPendingProtectionVisibleSeconds, 60);

    private IReadOnlyList<string> BuildPendingProtectionActionItems(
        IReadOnlyDictionary<string, string>? payload,
        string? triggerSource)
    {
        // With no payload yet, a single placeholder item is shown instead of an empty list.
        if (payload is null)
        {
            return new[] { Text("PendingProtection.Action.ReadingSettings") };
        }

        var actions = new List<string>();
        AddPendingProtectionAction(actions, payload, "lockWindows", "PendingProtection.Action.LockWindows.Compact");
        AddPendingProtectionAction(actions, payload, "turnOffDisplay", "PendingProtection.Action.TurnOffDisplay.Compact");
        AddPendingProtectionAction(actions, payload, "lockVault", "PendingProtection.Action.LockVault.Compact");
        AddPendingProtectionAction(actions, payload, "dismountVault", "PendingProtection.Action.DismountVault.Compact");
        AddPendingProtectionAction(actions, payload, "minimizeDesktopWindows", "UnifiedProtection.Action.MinimizeWindows");
        AddPendingProtectionAction(actions, payload, "runSuperHide", "UnifiedProtection.Action.RunSuperHide");
        AddPendingProtectionAction(actions, payload, "closeVaultExplorerWindows", "UnifiedProtection.Action.CloseVaultWindows");
        AddPendingProtectionAction(actions, payload, "forceLockVault", "PendingProtection.Action.ForceLockVault.Compact");
        AddPendingProtectionAction(actions, payload, "forceDismountVault", "PendingProtection.Action.ForceDismountVault.Compact");
        AddPendingProtectionAction(actions, payload, "clearClipboard", "UnifiedProtection.Action.ClearClipboard");
        AddPendingProtectionAction(actions, payload, "clearWindowsActivity", "UnifiedProtection.Action.ClearWindowsActivity");
        AddPendingProtectionAction(actions, payload, "clearBrowserActivity", "UnifiedProtection.Action.ClearBrowserActivity");
        AddPendingProtectionAction(actions, payload, "clearRecentFolderHistory", "UnifiedProtection.Action.ClearRecentFolderHistory");

        // A missing power action counts as "none"; restart, forceRestart and shutdown map to their
        // own texts, and any other value is shown as ForceShutdown.
        var powerAction = Value(payload, "actions.powerAction", "none");
        if (powerAction != "none")
        {
            actions.Add(Text("UnifiedProtection.Power." + powerAction switch
            {
                "restart" => "Restart",
                "forceRestart" => "ForceRestart",
                "shutdown" => "Shutdown",
                _ => "ForceShutdown"
            }));
        }

        // Duplicate texts are removed, and an empty result becomes a single None item so the
        // window never shows an empty list.
        return actions.Count == 0
            ? new[] { Text("PendingProtection.Action.None.Compact") }
            : actions.Distinct().ToArray();
    }

    private void AddPendingProtectionAction(List<string> actions, IReadOnlyDictionary<string, string> payload, string actionKey, string textKey)
    {
        // Keys get the "actions." prefix, and only the value "true", ignoring case, adds the item;
        // a missing key or any other value is skipped.
        if (payload.TryGetValue("actions." + actionKey, out var value) &&
            string.Equals(value, "true", StringComparison.OrdinalIgnoreCase))
        {
            actions.Add(Text(textKey));
        }
    }
}
