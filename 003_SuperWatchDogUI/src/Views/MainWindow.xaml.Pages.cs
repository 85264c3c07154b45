/*
 * Composes the status dashboard and handles quick policy edits made from the tray menu. The status
 * model is built by a factory that receives dozens of delegates into this window, so the page
 * reads live counts, names and flags through them and calls back for vault carousel paging,
 * re-rendering and navigation. The tray menu snapshot turns the cached protection policy payload
 * into action and trigger entries with checked and enabled states. A tray toggle follows a fixed
 * sequence: check for unsaved Policy page edits, check licensing, load the full action set from
 * the service, change one key, save it back, apply the result locally and notify.
 */
using System.Text.Json;
using SuperWatchDog.Licensing;
using SuperWatchDog.Shared.Ipc;
using SuperWatchDog.UI.Services;

namespace SuperWatchDog.UI.Views;

public partial class MainWindow
{
    private void RenderStatusPage()
    {
        // The model is rebuilt on every render, so the page always shows the values that are
        // current at render time.
        ContentPanel.Children.Add(new StatusPage(
            CreateStatusPageModel(),
            Text));
    }

    private StatusPageModel CreateStatusPageModel()
    {
        // The carousel pause flag is stored in a window field through a getter and setter pair
        // rather than in the page, so it survives the page being rebuilt by RenderCurrentPage.
        var builder = new StatusPageModelFactory(
            Value,
            Text,
            CurrentVaults,
            SelectedVault,
            DisplayState,
            VaultUiFormatter.FormatVaultSize,
            HasBoundPolicyDevices,
            BoundPolicyDeviceName,
            BoundPolicyDeviceNames,
            BoundPolicyDeviceStatusText,
            IsBoundPolicyDeviceConnected,
            IsGlobalProtectionCountdownEnabled,
            GlobalProtectionCountdownSeconds,
            TriggerSettingsAvailable,
            ActionSettingsAvailable,
            ProtectionSettingsAvailable,
            UsableTriggerCount,
            ProtectionActionCount,
            UsableTriggerDisplayNames,
            ProtectionActionDisplayNames,
            HasUsableTrigger,
            HasProtectionAction,
            BoundDeviceCount,
            UsbDeviceCount,
            BluetoothDeviceCount,
            () => _isVaultCarouselPaused,
            value => _isVaultCarouselPaused = value,
            SelectAdjacentVault,
            () => RenderCurrentPage(),
            ProtectNowButton_OnClick,
            StatusPrimaryButton_OnClick,
            CompleteProtectionSetup_OnClick,
            (_, _) => NavigateTo(AppPage.Vault),
            (_, _) => NavigateTo(AppPage.Presence),
            (_, _) => NavigateTo(AppPage.Policy));

        return builder.Create();
    }

    private async void ProtectNowButton_OnClick(object sender, RoutedEventArgs e)
    {
        await ExecuteManualProtectionTriggerAsync();
    }

    /// <summary>
    /// Setup missing steps are checked in a fixed order: protection actions first, then a usable
    /// trigger, and only when both exist does the button go to the Vault page.
    /// </summary>
    private void CompleteProtectionSetup_OnClick(object sender, RoutedEventArgs e)
    {
        if (!HasProtectionAction())
        {
            NavigateTo(AppPage.Policy);
            return;
        }

        if (!HasUsableTrigger())
        {
            NavigateTo(AppPage.Presence);
            return;
        }

        NavigateTo(AppPage.Vault);
    }

    private bool HasConfiguredVault()
    {
        return CurrentVaults().Count > 0;
    }

    private int BoundDeviceCount() => _protectionPolicySnapshot.BoundDeviceCount;

    private IReadOnlyList<string> BoundPolicyDeviceNames() => _protectionPolicySnapshot.DeviceNames;


    private int UsbDeviceCount() => _protectionPolicySnapshot.UsbDevices.Count;


    private int BluetoothDeviceCount() => _protectionPolicySnapshot.BluetoothDevices.Count;

    /// <summary>
    /// Action entries have no extra requirement, so each can be enabled; trigger entries can be
    /// enabled only when they have something to work with: USB and Bluetooth need at least one
    /// parsed device, camera and gesture both need a camera device value, and manual and idle are
    /// always allowed.
    /// </summary>
    private TrayPolicyMenuSnapshot TrayPolicyMenuSnapshot() => new(
        _actionSettingsAvailable,
        _triggerSettingsAvailable,
        new[]
        {
            PolicyEntry("actions.lockWindows", "UnifiedProtection.Action.LockWindows"),
            PolicyEntry("actions.minimizeDesktopWindows", "UnifiedProtection.Action.MinimizeWindows"),
            PolicyEntry("actions.runSuperHide", "UnifiedProtection.Action.RunSuperHide"),
            PolicyEntry("actions.turnOffDisplay", "UnifiedProtection.Action.TurnOffDisplay"),
            PolicyEntry("actions.closeVaultExplorerWindows", "UnifiedProtection.Action.CloseVaultWindows"),
            PolicyEntry("actions.lockVault", "UnifiedProtection.Action.LockVault"),
            PolicyEntry("actions.dismountVault", "UnifiedProtection.Action.DismountVault"),
            PolicyEntry("actions.clearClipboard", "UnifiedProtection.Action.ClearClipboard")
        },
        new[]
        {
            PolicyEntry("triggers.usb.enabled", "UnifiedDetection.USB.Short", HasConfiguredDevice("triggers.usb.devices", "usb")),
            PolicyEntry("triggers.bluetooth.enabled", "UnifiedDetection.Bluetooth.Short", HasConfiguredDevice("triggers.bluetooth.devices", "bluetooth")),
            PolicyEntry("triggers.manual.enabled", "UnifiedDetection.Manual.Short", true),
            PolicyEntry("triggers.camera.enabled", "UnifiedDetection.Camera.Short", HasConfiguredValue("triggers.camera.device")),
            PolicyEntry("triggers.idle.enabled", "UnifiedDetection.Idle.Short", true),
            PolicyEntry("triggers.gesture.enabled", "UnifiedDetection.Gesture.Short", HasConfiguredValue("triggers.camera.device"))
        });

    /// <summary>
    /// The checked state comes from the cached policy payload and defaults to false when the key is
    /// missing.
    /// </summary>
    private TrayPolicyMenuEntry PolicyEntry(string payloadKey, string textKey, bool canEnable = true)
        => new(payloadKey, textKey, Flag(_protectionPolicyPayload, payloadKey, false), canEnable);

    private bool HasConfiguredValue(string payloadKey)
        => !string.IsNullOrWhiteSpace(Value(_protectionPolicyPayload, payloadKey, string.Empty));

    /// <summary>
    /// A device list counts as configured only when the serializer parses at least one device of
    /// the given category from the stored value; an empty or missing value gives zero.
    /// </summary>
    private bool HasConfiguredDevice(string payloadKey, string category)
        => TrustedDeviceSerializer.ParseDevices(Value(_protectionPolicyPayload, payloadKey, string.Empty), string.Empty, category).Count > 0;

    private async Task SetProtectionActionFromTrayAsync(string payloadKey, bool enabled)
    {
        // A tray change is refused while the Policy page holds unsaved edits, so saving from the
        // tray cannot overwrite or be overwritten by the user's pending edit.
        if (HasUnsavedTrayPolicyChanges(AppPage.Policy))
        {
            ShowTrayPolicyEditConflict(AppPage.Policy);
            return;
        }

        // Only enabling SuperHide needs the license feature; turning it off is always allowed.
        if (enabled &&
            string.Equals(payloadKey, "actions.runSuperHide", StringComparison.OrdinalIgnoreCase) &&
            !EnsureTrayFeature(LicenseFeature.SuperHide))
        {
            return;
        }

        // The full current action set is loaded first and copied into a dictionary that ignores
        // key case, so the one changed key replaces any existing spelling and every other setting
        // is sent back unchanged.
        var load = await _ipcClient.SendAsync(new IpcRequest { Command = IpcCommands.QueryProtectionActions });
        if (!load.Success)
        {
            NotifyTrayPolicyFailure("Policy.Title", load);
            return;
        }

        var payload = new Dictionary<string, string>(load.Payload, StringComparer.OrdinalIgnoreCase)
        {
            [payloadKey] = enabled ? "true" : "false"
        };
        var save = await _ipcClient.SendAsync(new IpcRequest { Command = IpcCommands.UpdateProtectionActions, Payload = payload });
        if (!save.Success)
        {
            NotifyTrayPolicyFailure("Policy.Title", save);
            return;
        }

        // The saved payload returned by the service is applied locally, and the Policy page is
        // rebuilt only when it is the page on screen.
        ApplyProtectionActionsPayloadFromUi(save.Payload);
        if (_currentPage == AppPage.Policy)
        {
            RenderCurrentPage();
        }

        // The notification uses a fresh snapshot so it reflects the payload just applied.
        NotifyTrayPolicySaved(payloadKey, enabled, TrayPolicyMenuSnapshot().ProtectionActions);
    }
}
