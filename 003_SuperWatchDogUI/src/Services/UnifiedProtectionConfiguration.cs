/*
 * Reads a flat payload of string settings to decide whether a protection setup has any action to
 * run and any trigger to start it. Actions come from boolean flags plus a power action, which
 * counts whenever it is anything but 'none'. Triggers count only when enabled and ready: camera
 * and gesture need a nonblank camera device, while USB and Bluetooth need at least one device
 * entry that TrustedDeviceSerializer parses.
 */
namespace SuperWatchDog.UI.Services;

internal static class UnifiedProtectionConfiguration
{
    /// <summary>
    /// Each key adds one action when its flag is set, so together with the power action
    /// CountProtectionActions can reach twelve.
    /// </summary>
    private static readonly string[] ProtectionActionKeys =
    [
        "actions.lockWindows",
        "actions.minimizeDesktopWindows",
        "actions.runSuperHide",
        "actions.turnOffDisplay",
        "actions.closeVaultExplorerWindows",
        "actions.lockVault",
        "actions.dismountVault",
        "actions.clearClipboard",
        "actions.clearWindowsActivity",
        "actions.clearBrowserActivity",
        "actions.clearRecentFolderHistory"
    ];

    public static bool HasProtectionAction(IReadOnlyDictionary<string, string> payload)
    {
        return ProtectionActionKeys.Any(key => Flag(payload, key))
            || !string.Equals(Value(payload, "actions.powerAction", "none"), "none", StringComparison.OrdinalIgnoreCase);
    }

    public static int CountProtectionActions(IReadOnlyDictionary<string, string> payload)
    {
        // For example, lockWindows 'true', clearClipboard '1' and a powerAction other than 'none'
        // give 3; a missing powerAction defaults to 'none' and adds nothing.
        return ProtectionActionKeys.Count(key => Flag(payload, key))
            + (string.Equals(Value(payload, "actions.powerAction", "none"), "none", StringComparison.OrdinalIgnoreCase) ? 0 : 1);
    }

    public static bool HasVaultProtectionAction(IReadOnlyDictionary<string, string> payload)
    {
        return Flag(payload, "actions.lockVault") || Flag(payload, "actions.dismountVault");
    }

    public static bool HasUsableTrigger(IReadOnlyDictionary<string, string> payload)
    {
        return CountUsableTriggers(payload) > 0;
    }

    public static int CountUsableTriggers(IReadOnlyDictionary<string, string> payload)
    {
        var count = 0;
        if (Flag(payload, "triggers.manual.enabled"))
        {
            count++;
        }

        if (Flag(payload, "triggers.idle.enabled"))
        {
            count++;
        }

        if (CameraTriggerIsReady(payload, "triggers.camera.enabled"))
        {
            count++;
        }

        if (CameraTriggerIsReady(payload, "triggers.gesture.enabled"))
        {
            count++;
        }

        if (DeviceTriggerIsReady(payload, "triggers.usb.enabled", "triggers.usb.devices", "usb"))
        {
            count++;
        }

        if (DeviceTriggerIsReady(payload, "triggers.bluetooth.enabled", "triggers.bluetooth.devices", "bluetooth"))
        {
            count++;
        }

        return count;
    }

    private static bool CameraTriggerIsReady(IReadOnlyDictionary<string, string> payload, string enabledKey)
    {
        // The camera and gesture triggers both read triggers.camera.device, so clearing that
        // setting makes both unusable.
        return Flag(payload, enabledKey)
            && !string.IsNullOrWhiteSpace(Value(payload, "triggers.camera.device", string.Empty));
    }

    private static bool DeviceTriggerIsReady(
        IReadOnlyDictionary<string, string> payload,
        string enabledKey,
        string devicesKey,
        string category)
    {
        // A list counts only when at least one entry has both a name and an id field; the empty
        // default status has no effect because only the count is used.
        return Flag(payload, enabledKey)
            && TrustedDeviceSerializer
                .ParseDevices(Value(payload, devicesKey, string.Empty), string.Empty, category)
                .Count > 0;
    }

    internal static bool Flag(IReadOnlyDictionary<string, string> payload, string key)
    {
        // Only 'true' in any letter case or exactly '1' counts as set; a missing key, '0', 'yes'
        // or anything else reads as false.
        return payload.TryGetValue(key, out var value)
            && (string.Equals(value, "true", StringComparison.OrdinalIgnoreCase) || value == "1");
    }

    private static string Value(IReadOnlyDictionary<string, string> payload, string key, string fallback)
    {
        return payload.TryGetValue(key, out var value) ? value : fallback;
    }
}
