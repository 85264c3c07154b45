/*
 * Runs the license upgrade and import flow, stores UI settings with optional per-vault scoping,
 * keeps a cached protection policy and keeps the manual protection hotkey registered. License
 * import reads a file, sends it to the service over IPC, applies the returned payload and then
 * chooses a message from the reported state. The policy data lives in _protectionPolicyPayload,
 * and _protectionPolicySnapshot is rebuilt after every change to it. A refresh replaces the whole
 * payload, while UI pushes merge keys into it. The two availability flags control whether counts,
 * names and summaries use the cache or report it as unavailable.
 */
using Microsoft.Win32;
using System.Buffers;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.IO.Pipes;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using SuperWatchDog.Shared.Ipc;
using SuperWatchDog.Licensing;
using SuperWatchDog.UI.Models;
using SuperWatchDog.UI.Services;
using SuperWatchDog.UI.Services.Licensing;

namespace SuperWatchDog.UI.Views;

public partial class MainWindow : Window
{
    private const string SuperWatchDogPurchaseUrl = "https://shop.example/item/pro-license";
    /// <summary>
    /// Set by the last trigger query or trigger push from the UI. While false, trigger counts are
    /// zero, trigger name lists are empty and summaries show the unavailable text.
    /// </summary>
    private bool _triggerSettingsAvailable;
    /// <summary>
    /// Same role as the trigger flag, but it guards action counts, action names and the countdown
    /// summary.
    /// </summary>
    private bool _actionSettingsAvailable;
    private const int MinimumVaultPasswordLength = 8;
    private bool _isCreatingVault;
    private bool _bVaultCommandRunning;
    private bool _isVaultCarouselPaused;
    private bool _unconfirmedCreatePromptShown;
    private VaultCreatePage? _vaultCreatePage;
    private const int MinimumPendingProtectionVisibleSeconds = 3;
    private const string UiLanguageSettingKey = "ui.language";
    private readonly PendingProtectionEventCoordinator _pendingProtectionEventCoordinator;
    private readonly ServiceBootstrapper _serviceBootstrapper;
    private readonly SuperHideWindowService _superHideWindowService;
    private readonly TrayIconService _trayIconService;
    private readonly UpdateCoordinator _updateCoordinator;
    private readonly ProtectionCommandService _protectionCommandService;
    private readonly VaultStatusQueryService _vaultStatusQueryService;
    private readonly UserSessionProtectionActionService _userSessionProtectionActionService;
    private readonly PresenceMonitorService _presenceMonitorService;
    private readonly UserIdleMonitorService _userIdleMonitorService;
    private readonly FeatureGate _featureGate;
    private readonly SwdAppState _appState;
    private AppPage _currentPage;
    private bool _isNavigationPending;
    private bool _bPreviewCaptureCompleted;
    private bool _bServiceHealthCheckRunning;
    /// <summary>
    /// Limits the tray warning for a failed hotkey registration to one. The flag is cleared when
    /// registration succeeds or the hotkey is disabled, so a later failure warns again.
    /// </summary>
    private bool _bProtectionHotkeyFailureNotified;
    private bool _bExitConfirmed;
    private bool _bPendingProtectionExecuting;
    private PendingProtectionCountdownWindow? _pendingProtectionWindow;
    private IReadOnlyDictionary<string, string>? _pendingProtectionPayload;
    private bool _vaultStatusAvailable;

    /// <summary>
    /// Because this is async void, the caller cannot await the import it may start. The dialog's
    /// selected action decides between opening the purchase page and importing a license file.
    /// </summary>
    private async void ShowProUpgradeDialog()
    {
        var dialog = new ProUpgradeDialog(
            this,
            Text,
            IsServicePro(),
            Value("machineHash"));
        // Cancelling or closing the dialog does nothing. The selected action is read only after an
        // affirmative result.
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        if (dialog.SelectedAction == ProUpgradeDialogAction.PurchaseLicense)
        {
            OpenPurchasePage();
        }
        else if (dialog.SelectedAction == ProUpgradeDialogAction.ImportLicense)
        {
            await ImportLicenseFromFileAsync();
        }
    }

    private void OpenPurchasePage()
    {
        try
        {
            // UseShellExecute must be true so the URL goes to the default handler instead of being
            // started as an executable path.
            Process.Start(new ProcessStartInfo(SuperWatchDogPurchaseUrl)
            {
                UseShellExecute = true
            });
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
        {
            LocalOperationLog.AppendEvent("License", "License.Purchase.OpenFailed", "Logs.EventDetail.LicensePurchaseOpenFailed", null, "", "Warning", null, ex.Message);
            SwdMessageDialog.Show(this, Text("ProUpgrade.Purchase.OpenFailed"), Text("ProUpgrade.Title"), MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Reads the chosen file as text and sends it unparsed in the ImportLicense IPC command. The
    /// window does not validate the license itself and uses the service's response to learn the
    /// resulting state.
    /// </summary>
    private async Task ImportLicenseFromFileAsync()
    {
        var dialog = new OpenFileDialog
        {
            Title = Text("License.Import.DialogTitle"),
            Filter = Text("License.Import.Filter"),
            CheckFileExists = true,
            Multiselect = false
        };
        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        string licenseJson;
        try
        {
            // A read error is logged and reported, and the method returns before any IPC request
            // is sent.
            licenseJson = await File.ReadAllTextAsync(dialog.FileName);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            LocalOperationLog.AppendEvent("License", "License.Import.ReadFailed", "Logs.EventDetail.LicenseImportReadFailed", null, "", "Warning", null, ex.Message);
            SwdMessageDialog.Show(this, Text("License.Import.ReadFailed"), Text("ProUpgrade.Title"), MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var response = await _ipcClient.SendAsync(new IpcRequest
        {
            Command = "ImportLicense",
            Payload = new Dictionary<string, string>
            {
                ["licenseJson"] = licenseJson
            }
        });
        // The payload is applied and the page re-rendered whether or not the import succeeded, so
        // the UI shows the service's current license state in both cases.
        ApplyLicensePayload(response.Payload);
        RenderCurrentPage();

        // Success alone is not enough. The service must also report Pro after the payload is
        // applied, otherwise the failure path runs.
        if (response.Success && IsServicePro())
        {
            SwdMessageDialog.Show(this, Text("License.Import.Success"), Text("ProUpgrade.Title"), MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // Uses the service's verdict on the rejected file when it is present, and otherwise the
        // current license state. For example, candidateLicenseState=Expired selects the Expired
        // message.
        var candidateState = response.Payload.TryGetValue("candidateLicenseState", out var reportedState) ? reportedState : Value("licenseState");
        // The technical detail goes only to the local log; the user sees a localized message
        // chosen from the state.
        if (!string.IsNullOrWhiteSpace(response.TechnicalDetail))
        {
            LocalOperationLog.AppendEvent(
                "License",
                "License.Import.Failed",
                "Logs.EventDetail.LicenseImportFailed",
                null,
                "",
                "Warning",
                response.Code,
                response.TechnicalDetail);
        }
        SwdMessageDialog.Show(this, LicenseImportFailureText(candidateState), Text("ProUpgrade.Title"), MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    /// <summary>
    /// Matching is exact and case-sensitive, so an unknown or differently cased state falls back to
    /// the generic failure text.
    /// </summary>
    private string LicenseImportFailureText(string state)
    {
        return state switch
        {
            "MachineMismatch" => Text("License.Import.MachineMismatch"),
            "Expired" => Text("License.Import.Expired"),
            "InvalidSignature" => Text("License.Import.InvalidSignature"),
            "UnsupportedEdition" => Text("License.Import.UnsupportedEdition"),
            "Malformed" => Text("License.Import.Malformed"),
            _ => Text("License.Import.Failed")
        };
    }

    /// <summary>
    /// Creates the config directory on each call so that the settings and device paths built from
    /// it always have an existing parent. CreateDirectory does nothing if the directory already
    /// exists.
    /// </summary>
    private static string AppDataRoot()
    {
        var root = RuntimePathService.ConfigDirectory();
        Directory.CreateDirectory(root);
        return root;
    }

    private static string SettingsPath()
    {
        return Path.Combine(AppDataRoot(), "ui-settings.txt");
    }

    /// <summary>
    /// Gives each vault its own devices file. The id goes through SanitizeFileName, so id 'a/b'
    /// becomes associated-devices-a_b.txt, and a blank id uses the shared associated-devices.txt.
    /// </summary>
    private static string AssociatedDevicesPath(string vaultId)
    {
        var fileName = string.IsNullOrWhiteSpace(vaultId) ? "associated-devices.txt" : "associated-devices-" + SanitizeFileName(vaultId) + ".txt";
        return Path.Combine(AppDataRoot(), fileName);
    }

    private static string OperationLogPath()
    {
        return LocalOperationLog.Path();
    }

    /// <summary>
    /// Like AppDataRoot, this ensures the vaults directory exists before a path inside it is
    /// returned.
    /// </summary>
    private static string DefaultVaultRoot()
    {
        var root = RuntimePathService.VaultsDirectory();
        Directory.CreateDirectory(root);
        return root;
    }

    private static string DefaultVaultPath()
    {
        return Path.Combine(DefaultVaultRoot(), "main.dogvault");
    }

    /// <summary>
    /// Each settings helper opens a new UiSettingsStore on the same path, so no store instance is
    /// kept between calls.
    /// </summary>
    private static string LoadSetting(string key, string fallback)
    {
        return new UiSettingsStore(SettingsPath()).Load(key, fallback);
    }

    private static void SaveSetting(string key, string value)
    {
        new UiSettingsStore(SettingsPath()).Save(key, value);
    }

    private static bool HasSetting(string key)
    {
        return new UiSettingsStore(SettingsPath()).Contains(key);
    }

    private static void RemoveSettingsByPrefix(string prefix)
    {
        new UiSettingsStore(SettingsPath()).RemoveByPrefix(prefix);
    }

    /// <summary>
    /// Scoped keys have the form vault.{id}.{key}, so id 'v1' and key 'policy.usb' give
    /// 'vault.v1.policy.usb'. A blank id leaves the key global.
    /// </summary>
    private static string ScopedKey(string? vaultId, string key)
    {
        return string.IsNullOrWhiteSpace(vaultId) ? key : $"vault.{vaultId}.{key}";
    }

    /// <summary>
    /// Replaces each character that is not allowed in a file name with an underscore, so the length
    /// stays the same.
    /// </summary>
    private static string SanitizeFileName(string value)
    {
        var invalidChars = Path.GetInvalidFileNameChars();
        return string.Concat(value.Select(ch => invalidChars.Contains(ch) ? '_' : ch));
    }

    /// <summary>
    /// Looks up the value in two levels: the vault-scoped key first, then the global key, then the
    /// fallback. If only a global policy.usb=false is stored, vault v1 reads false.
    /// </summary>
    private string LoadVaultSetting(string? vaultId, string key, string fallback)
    {
        if (string.IsNullOrWhiteSpace(vaultId))
        {
            return LoadSetting(key, fallback);
        }
        return LoadSetting(ScopedKey(vaultId, key), LoadSetting(key, fallback));
    }

    /// <summary>
    /// Writes only through ScopedKey, so a blank id overwrites the global key.
    /// </summary>
    private static void SaveVaultSetting(string? vaultId, string key, string value)
    {
        SaveSetting(ScopedKey(vaultId, key), value);
    }

    /// <summary>
    /// Seeds the per-vault policy defaults but never overwrites an existing scoped value, so stored
    /// choices survive repeated calls. Blank ids are ignored, so no global keys are written here.
    /// </summary>
    private static void EnsureVaultPolicyScope(string? vaultId)
    {
        if (string.IsNullOrWhiteSpace(vaultId))
        {
            return;
        }
        var defaults = new Dictionary<string, string>
        {
            ["policy.usb"] = "true",
            ["policy.bluetooth"] = "true",
            ["policy.manual"] = "true",
            ["policy.presence"] = "false"
        };
        foreach (var item in defaults)
        {
            var scoped = ScopedKey(vaultId, item.Key);
            if (!HasSetting(scoped))
            {
                SaveSetting(scoped, item.Value);
            }
        }
    }

    private static void RemoveVaultLocalScope(string vaultId)
    {
        if (string.IsNullOrWhiteSpace(vaultId))
        {
            return;
        }
        // The trailing dot in the prefix stops id 'v1' from also removing the keys of vault 'v10'.
        RemoveSettingsByPrefix("vault." + vaultId + ".");
        var associatedPath = AssociatedDevicesPath(vaultId);
        if (File.Exists(associatedPath))
        {
            File.Delete(associatedPath);
        }
    }

    private static string LoadOperationLog()
    {
        return LocalOperationLog.LoadRecent(80);
    }

    private static void AppendOperationLog(string category, string detail)
    {
        LocalOperationLog.Append(category, detail);
    }

    /// <summary>
    /// Called when a UI page saves trigger settings. It marks triggers available and merges the
    /// keys into the cache without asking the service again.
    /// </summary>
    public void ApplyTriggerSettingsPayloadFromUi(Dictionary<string, string> payload)
    {
        _triggerSettingsAvailable = true;
        MergeProtectionPayload(payload);
    }

    public void ApplyProtectionActionsPayloadFromUi(Dictionary<string, string> payload)
    {
        _actionSettingsAvailable = true;
        MergeProtectionPayload(payload);
    }

    /// <summary>
    /// Merges keys rather than replacing the dictionary, so keys missing from the payload keep
    /// their cached values. The snapshot is rebuilt after every merge so it matches the payload.
    /// </summary>
    private void MergeProtectionPayload(IReadOnlyDictionary<string, string> payload)
    {
        foreach (var item in payload)
        {
            _protectionPolicyPayload[item.Key] = item.Value;
        }
        _protectionPolicySnapshot = ProtectionPolicySnapshot.FromPayload(_protectionPolicyPayload);
    }

    /// <summary>
    /// Unless a preview scenario applies, queries trigger and action settings in parallel and
    /// replaces the cached payload as a whole. A failed query adds no keys and clears its own
    /// availability flag, so its old values are dropped.
    /// </summary>
    private async Task RefreshProtectionPolicySnapshotAsync()
    {
        if (TryApplyStatusPreviewPolicySnapshot())
        {
            return;
        }

        var triggersTask = _ipcClient.SendAsync(new IpcRequest { Command = IpcCommands.QueryTriggerSettings });
        var actionsTask = _ipcClient.SendAsync(new IpcRequest { Command = IpcCommands.QueryProtectionActions });
        // Reading Result after WhenAll does not block, because both tasks have completed. Action
        // keys are copied second, so on a shared key the action value wins.
        await Task.WhenAll(triggersTask, actionsTask);

        // Keys are case-insensitive, so Flag and Value lookups match whatever casing the service
        // returns.
        var payload = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        _triggerSettingsAvailable = triggersTask.Result.Success;
        _actionSettingsAvailable = actionsTask.Result.Success;
        if (triggersTask.Result.Success)
        {
            foreach (var item in triggersTask.Result.Payload)
            {
                payload[item.Key] = item.Value;
            }
        }
        if (actionsTask.Result.Success)
        {
            foreach (var item in actionsTask.Result.Payload)
            {
                payload[item.Key] = item.Value;
            }
        }
        _protectionPolicyPayload = payload;
        _protectionPolicySnapshot = ProtectionPolicySnapshot.FromPayload(_protectionPolicyPayload);
    }

    /// <summary>
    /// Uses built-in policy data when a preview capture of the Status page is requested and
    /// SWD_UI_PREVIEW_STATUS_SCENARIO is set. A true result makes the refresh skip IPC entirely.
    /// </summary>
    private bool TryApplyStatusPreviewPolicySnapshot()
    {
        if (!IsPreviewCaptureRequested() || PreviewCapturePage() != AppPage.Status)
        {
            return false;
        }

        var scenario = Environment.GetEnvironmentVariable("SWD_UI_PREVIEW_STATUS_SCENARIO");
        if (string.IsNullOrWhiteSpace(scenario))
        {
            return false;
        }

        var payload = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // The scenario name is compared lower-cased, and any unrecognised name falls to the
        // default, fully configured case.
        switch (scenario.ToLowerInvariant())
        {
            // Settings are available but no keys are set, which produces the zero-trigger and
            // zero-action summaries.
            case "empty":
                _triggerSettingsAvailable = true;
                _actionSettingsAvailable = true;
                break;
            case "setup":
                _triggerSettingsAvailable = true;
                _actionSettingsAvailable = true;
                payload["triggers.manual.enabled"] = "true";
                payload["triggers.idle.enabled"] = "true";
                payload["triggers.usb.enabled"] = "true";
                payload["triggers.usb.devices"] = "Office security key|preview-usb-1";
                break;
            // Both flags are false, so counts and names stay empty even though device lists with
            // long names are present.
            case "unavailable":
                _triggerSettingsAvailable = false;
                _actionSettingsAvailable = false;
                payload["triggers.usb.devices"] = "Workstation access key with a deliberately long display name|preview-usb-1";
                payload["triggers.bluetooth.devices"] = "Conference room trusted phone with a deliberately long display name|preview-bt-1";
                break;
            default:
                _triggerSettingsAvailable = true;
                _actionSettingsAvailable = true;
                payload["triggers.manual.enabled"] = "true";
                payload["triggers.usb.enabled"] = "true";
                payload["triggers.bluetooth.enabled"] = "true";
                // In these device lists, ';' separates entries and '|' separates a display name
                // from an id.
                payload["triggers.usb.devices"] = "Office security key|preview-usb-1;Backup security key|preview-usb-2";
                payload["triggers.bluetooth.devices"] = "Trusted phone|preview-bt-1";
                payload["actions.lockWindows"] = "true";
                payload["actions.runSuperHide"] = "true";
                payload["actions.closeVaultExplorerWindows"] = "true";
                payload["actions.lockVault"] = "true";
                payload["actions.clearClipboard"] = "true";
                payload["execution.countdownEnabled"] = "true";
                payload["execution.countdownSeconds"] = "10";
                break;
        }

        _protectionPolicyPayload = payload;
        _protectionPolicySnapshot = ProtectionPolicySnapshot.FromPayload(payload);
        return true;
    }

    /// <summary>
    /// Re-renders only if the user is still on the requesting page, because the await may finish
    /// after navigation elsewhere.
    /// </summary>
    private async Task RefreshProtectionPolicySnapshotAndRenderAsync(AppPage page)
    {
        await RefreshProtectionPolicySnapshotAsync();
        if (_currentPage == page)
        {
            RenderCurrentPage();
        }
    }

    /// <summary>
    /// Returns a copy, so callers can change keys without affecting the cache. The vaultListJson
    /// entry is added from the window's own values.
    /// </summary>
    private Dictionary<string, string> CurrentProtectionPolicyPayload()
    {
        return new Dictionary<string, string>(_protectionPolicyPayload, StringComparer.OrdinalIgnoreCase)
        {
            ["vaultListJson"] = Value("vaultListJson")
        };
    }

    /// <summary>
    /// True when any listed action flag is set, the countdown is enabled, or powerAction is
    /// anything other than none (case-insensitive). For example, 'restart' gives true, while 'None'
    /// or a missing key does not.
    /// </summary>
    private bool CachedPolicyRequiresTrayUserSessionActions()
    {
        return Flag(_protectionPolicyPayload, "actions.lockWindows", false)
            || Flag(_protectionPolicyPayload, "actions.turnOffDisplay", false)
            || Flag(_protectionPolicyPayload, "actions.minimizeDesktopWindows", false)
            || Flag(_protectionPolicyPayload, "actions.runSuperHide", false)
            || Flag(_protectionPolicyPayload, "actions.closeVaultExplorerWindows", false)
            || Flag(_protectionPolicyPayload, "actions.clearClipboard", false)
            || Flag(_protectionPolicyPayload, "actions.clearWindowsActivity", false)
            || Flag(_protectionPolicyPayload, "actions.clearBrowserActivity", false)
            || Flag(_protectionPolicyPayload, "actions.clearRecentFolderHistory", false)
            || Flag(_protectionPolicyPayload, "execution.countdownEnabled", false)
            || !string.Equals(Value(_protectionPolicyPayload, "actions.powerAction", "none"), "none", StringComparison.OrdinalIgnoreCase);
    }

    private bool ProtectionSettingsAvailable()
    {
        return _triggerSettingsAvailable && _actionSettingsAvailable;
    }

    private bool TriggerSettingsAvailable()
    {
        return _triggerSettingsAvailable;
    }

    private bool ActionSettingsAvailable()
    {
        return _actionSettingsAvailable;
    }

    /// <summary>
    /// Both counts are zero when their settings could not be loaded, so a stale cache is never
    /// counted.
    /// </summary>
    private int UsableTriggerCount()
    {
        return _triggerSettingsAvailable ? UnifiedProtectionConfiguration.CountUsableTriggers(_protectionPolicyPayload) : 0;
    }

    private int ProtectionActionCount()
    {
        return _actionSettingsAvailable ? UnifiedProtectionConfiguration.CountProtectionActions(_protectionPolicyPayload) : 0;
    }

    /// <summary>
    /// A trigger is named only when it can fire. USB and Bluetooth need their enabled flag and at
    /// least one device, camera and gesture need a configured camera device and their own flag, and
    /// manual and idle need only their flag.
    /// </summary>
    private IReadOnlyList<string> UsableTriggerDisplayNames()
    {
        if (!_triggerSettingsAvailable)
        {
            return Array.Empty<string>();
        }

        var names = new List<string>();
        if (_protectionPolicySnapshot.UsbEnabled && _protectionPolicySnapshot.UsbDevices.Count > 0)
        {
            names.Add(Text("UnifiedDetection.USB.Short"));
        }
        if (_protectionPolicySnapshot.BluetoothEnabled && _protectionPolicySnapshot.BluetoothDevices.Count > 0)
        {
            names.Add(Text("UnifiedDetection.Bluetooth.Short"));
        }
        if (Flag(_protectionPolicyPayload, "triggers.manual.enabled", false))
        {
            names.Add(Text("UnifiedDetection.Manual.Short"));
        }
        // Computed once because both the camera check and the gesture check below depend on it.
        var cameraConfigured = !string.IsNullOrWhiteSpace(Value(_protectionPolicyPayload, "triggers.camera.device", string.Empty));
        if (cameraConfigured && Flag(_protectionPolicyPayload, "triggers.camera.enabled", false))
        {
            names.Add(Text("UnifiedDetection.Camera.Short"));
        }
        if (Flag(_protectionPolicyPayload, "triggers.idle.enabled", false))
        {
            names.Add(Text("UnifiedDetection.Idle.Short"));
        }
        if (cameraConfigured && Flag(_protectionPolicyPayload, "triggers.gesture.enabled", false))
        {
            names.Add(Text("UnifiedDetection.Gesture.Short"));
        }
        return names;
    }

    /// <summary>
    /// Names appear in the order of the calls below, not in payload order.
    /// </summary>
    private IReadOnlyList<string> ProtectionActionDisplayNames()
    {
        if (!_actionSettingsAvailable)
        {
            return Array.Empty<string>();
        }

        var names = new List<string>();
        AddEnabledAction(names, "actions.lockWindows", "Status.Card.Policy.Action.LockWindows");
        AddEnabledAction(names, "actions.minimizeDesktopWindows", "Status.Card.Policy.Action.MinimizeWindows");
        AddEnabledAction(names, "actions.runSuperHide", "Status.Card.Policy.Action.RunSuperHide");
        AddEnabledAction(names, "actions.turnOffDisplay", "Status.Card.Policy.Action.TurnOffDisplay");
        AddEnabledAction(names, "actions.closeVaultExplorerWindows", "Status.Card.Policy.Action.CloseVaultWindows");
        AddEnabledAction(names, "actions.lockVault", "Status.Card.Policy.Action.LockVault");
        AddEnabledAction(names, "actions.dismountVault", "Status.Card.Policy.Action.DismountVault");
        AddEnabledAction(names, "actions.clearClipboard", "Status.Card.Policy.Action.ClearClipboard");
        AddEnabledAction(names, "actions.clearWindowsActivity", "Status.Card.Policy.Action.ClearWindowsActivity");
        AddEnabledAction(names, "actions.clearBrowserActivity", "Status.Card.Policy.Action.ClearBrowserActivity");
        AddEnabledAction(names, "actions.clearRecentFolderHistory", "Status.Card.Policy.Action.ClearRecentFolderHistory");
        // At most one power action is listed. The match is a case-insensitive substring test and
        // restart is checked first, so a value containing both words reports Restart.
        var powerAction = Value(_protectionPolicyPayload, "actions.powerAction", "none");
        if (powerAction.Contains("restart", StringComparison.OrdinalIgnoreCase))
        {
            names.Add(Text("Status.Card.Policy.Action.Restart"));
        }
        else if (powerAction.Contains("shutdown", StringComparison.OrdinalIgnoreCase))
        {
            names.Add(Text("Status.Card.Policy.Action.Shutdown"));
        }
        return names;
    }

    private void AddEnabledAction(List<string> names, string payloadKey, string resourceKey)
    {
        if (Flag(_protectionPolicyPayload, payloadKey, false))
        {
            names.Add(Text(resourceKey));
        }
    }

    private bool HasUsableTrigger()
    {
        return _triggerSettingsAvailable && UnifiedProtectionConfiguration.HasUsableTrigger(_protectionPolicyPayload);
    }

    private bool HasProtectionAction()
    {
        return _actionSettingsAvailable && UnifiedProtectionConfiguration.HasProtectionAction(_protectionPolicyPayload);
    }

    private bool HasVaultProtectionAction()
    {
        return _actionSettingsAvailable && UnifiedProtectionConfiguration.HasVaultProtectionAction(_protectionPolicyPayload);
    }

    /// <summary>
    /// For example, three usable triggers pass 3 into the TriggerCount format, and zero usable
    /// triggers give the disabled text.
    /// </summary>
    private string SelectedTriggerSummary()
    {
        if (!_triggerSettingsAvailable)
        {
            return Text("UnifiedProtection.Summary.Unavailable");
        }

        var count = UsableTriggerCount();
        return count != 0
            ? string.Format(Text("Vault.Protection.TriggerCount"), count)
            : Text("Status.Policy.Disabled");
    }

    private string SelectedProtectionActionSummary()
    {
        if (!_actionSettingsAvailable)
        {
            return Text("UnifiedProtection.Summary.Unavailable");
        }

        return ProtectionActionCount() != 0
            ? string.Format(Text("UnifiedDetection.Actions.Count"), ProtectionActionCount())
            : Text("UnifiedDetection.Actions.None");
    }

    private string SelectedCountdownSummary()
    {
        if (!_actionSettingsAvailable)
        {
            return Text("UnifiedProtection.Summary.Unavailable");
        }

        return IsGlobalProtectionCountdownEnabled()
            ? string.Format(Text("Status.Policy.GlobalCountdown.Enabled"), GlobalProtectionCountdownSeconds())
            : Text("Status.Policy.GlobalCountdown.Disabled");
    }

    private string VaultCreateTriggerStatus()
    {
        return SelectedTriggerSummary();
    }

    /// <summary>
    /// Unlike the general action summary, this checks only for vault protection actions.
    /// </summary>
    private string VaultCreateActionStatus()
    {
        if (!_actionSettingsAvailable)
        {
            return Text("UnifiedProtection.Summary.Unavailable");
        }

        return HasVaultProtectionAction()
            ? Text("Vault.CreatePage.Protection.Actions.Ready")
            : Text("Vault.CreatePage.Protection.Actions.Missing");
    }

    private string VaultCreateCountdownStatus()
    {
        return SelectedCountdownSummary();
    }

    private string VaultCreateProtectionSummary()
    {
        if (!ProtectionSettingsAvailable())
        {
            return Text("UnifiedProtection.Summary.Unavailable");
        }

        return NeedsVaultProtectionSetup()
            ? Text("Vault.CreatePage.Protection.Summary.NeedsSetup")
            : Text("Vault.CreatePage.Protection.Summary.Ready");
    }

    /// <summary>
    /// False while settings are unavailable, so setup is never requested on unknown data. Otherwise
    /// it is true when no usable trigger or no vault action is configured.
    /// </summary>
    private bool NeedsVaultProtectionSetup()
    {
        return ProtectionSettingsAvailable() && (!HasUsableTrigger() || !HasVaultProtectionAction());
    }

    private string BoundPolicyDeviceName()
    {
        return _protectionPolicySnapshot.FirstDeviceName ?? Text("Status.Device.DefaultName");
    }

    /// <summary>
    /// Reports connected only if the policy binds at least one device and the
    /// trustedDeviceConnected value equals Connected, ignoring case.
    /// </summary>
    private bool IsBoundPolicyDeviceConnected()
    {
        return HasBoundPolicyDevices()
            && string.Equals(Value("trustedDeviceConnected"), "Connected", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns one of three texts: no bound devices, connected, or pending check in every other
    /// case.
    /// </summary>
    private string BoundPolicyDeviceStatusText()
    {
        if (!HasBoundPolicyDevices())
        {
            return Text("Status.Empty.DeviceStatus");
        }

        return IsBoundPolicyDeviceConnected()
            ? Text("Status.Device.Connected")
            : Text("Status.Device.PendingCheck");
    }

    private bool HasBoundPolicyDevices()
    {
        return _protectionPolicySnapshot.BoundDeviceCount > 0;
    }

    private bool IsGlobalProtectionCountdownEnabled()
    {
        return _protectionPolicySnapshot.GlobalProtectionCountdownEnabled;
    }

    private int GlobalProtectionCountdownSeconds()
    {
        return _protectionPolicySnapshot.GlobalProtectionCountdownSeconds;
    }

    /// <summary>
    /// Only 'true' (any case) or '1' count as set. Any other present value, such as 'yes' or '0',
    /// is false, and a missing key returns the fallback.
    /// </summary>
    private static bool Flag(IReadOnlyDictionary<string, string> payload, string key, bool fallback)
    {
        if (!payload.TryGetValue(key, out var value))
        {
            return fallback;
        }
        return string.Equals(value, "true", StringComparison.OrdinalIgnoreCase) || value == "1";
    }

    /// <summary>
    /// A present but blank value is treated as missing and gives the fallback.
    /// </summary>
    private static string Value(IReadOnlyDictionary<string, string> payload, string key, string fallback)
    {
        return payload.TryGetValue(key, out var value) && !string.IsNullOrWhiteSpace(value) ? value : fallback;
    }

    /// <summary>
    /// A missing or non-integer value returns the fallback unclamped. Parsed values are clamped to
    /// 0..max, so '-5' becomes 0 and '500' with the default max becomes 240.
    /// </summary>
    private static int IntValue(IReadOnlyDictionary<string, string> payload, string key, int fallback, int max = 240)
    {
        if (!payload.TryGetValue(key, out var value) || !int.TryParse(value, out var parsed))
        {
            return fallback;
        }
        return Math.Clamp(parsed, 0, max);
    }

    /// <summary>
    /// Disabling unregisters the hotkey and returns a success result with empty message fields.
    /// Enabling tries to register and logs any failure. The result is already known, so the
    /// returned task is already complete.
    /// </summary>
    public async Task<GlobalHotkeyService.RegistrationResult> RegisterProtectionHotkeyAsync(string hotkeyText, bool enabled = true)
    {
        if (!enabled)
        {
            _globalHotkeyService.Unregister();
            // Resetting the flag lets a later failure raise a new tray warning.
            _bProtectionHotkeyFailureNotified = false;
            return new GlobalHotkeyService.RegistrationResult(true, string.Empty, string.Empty);
        }

        var result = _globalHotkeyService.Register(hotkeyText);
        if (result.Success)
        {
            _bProtectionHotkeyFailureNotified = false;
        }
        else
        {
            RecordProtectionHotkeyFailure(hotkeyText, result);
        }
        return await Task.FromResult(result);
    }

    /// <summary>
    /// Re-reads trigger settings from the service and keeps the global hotkey in step with them. A
    /// failed query or a disabled manual trigger unregisters the hotkey, and an enabled trigger
    /// registers it and warns in the tray on failure.
    /// </summary>
    private async Task RefreshProtectionHotkeyAsync()
    {
        var response = await _ipcClient.SendAsync(new IpcRequest { Command = IpcCommands.QueryTriggerSettings });
        if (!response.Success)
        {
            await RegisterProtectionHotkeyAsync(string.Empty, enabled: false);
            return;
        }

        var hotkeyText = response.Payload.TryGetValue("triggers.manual.hotkey", out var value) ? value : string.Empty;
        // Here a missing manual flag counts as enabled, unlike the false default the display
        // methods use.
        if (!Flag(response.Payload, "triggers.manual.enabled", true))
        {
            await RegisterProtectionHotkeyAsync(hotkeyText, enabled: false);
            return;
        }

        var result = await RegisterProtectionHotkeyAsync(hotkeyText);
        if (!result.Success)
        {
            // The failure is localized through its message key, with the result's message as
            // fallback text.
            NotifyProtectionHotkeyFailure(_i18n.GetString(result.MessageKey, result.Message));
        }
    }

    /// <summary>
    /// An empty hotkey is logged as Ctrl + Alt + K. Each entry carries a code derived from the
    /// message key.
    /// </summary>
    private static void RecordProtectionHotkeyFailure(string hotkeyText, GlobalHotkeyService.RegistrationResult result)
    {
        var hotkey = string.IsNullOrWhiteSpace(hotkeyText) ? "Ctrl + Alt + K" : hotkeyText;
        LocalOperationLog.AppendEvent(
            "Policy",
            "HotkeyRegistrationFailed",
            result.MessageKey,
            new Dictionary<string, string> { ["hotkey"] = hotkey },
            "",
            "Warning",
            HotkeyFailureCode(result.MessageKey),
            null);
    }

    /// <summary>
    /// Warns at most once until the flag is reset, and never while a preview capture is requested.
    /// </summary>
    private void NotifyProtectionHotkeyFailure(string message)
    {
        if (_bProtectionHotkeyFailureNotified || IsPreviewCaptureRequested())
        {
            return;
        }
        _bProtectionHotkeyFailureNotified = true;
        _trayIconService.ShowWarning(Text("Policy.Title"), message);
    }

    /// <summary>
    /// Any unknown message key maps to the generic registration-failed code.
    /// </summary>
    private static string HotkeyFailureCode(string messageKey)
    {
        return messageKey switch
        {
            "Policy.Hotkey.InUse" => "SWD_HOTKEY_IN_USE",
            "Policy.Hotkey.Invalid" => "SWD_HOTKEY_INVALID",
            "Policy.Hotkey.WindowNotReady" => "SWD_HOTKEY_WINDOW_NOT_READY",
            _ => "SWD_HOTKEY_REGISTER_FAILED"
        };
    }
}
