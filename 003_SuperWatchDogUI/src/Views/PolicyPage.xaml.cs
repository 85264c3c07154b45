/*
 * Edits the protection actions a background service runs (desktop, vault, privacy cleanup, power
 * and countdown), exchanging flat string dictionaries with it through an IPC client. On load it
 * queries actions and trigger settings at the same time. It pushes the action payload into the
 * controls and records a fingerprint of the payload rebuilt from them; unsaved changes are found
 * by comparing that fingerprint with a fresh one. Saving rebuilds the payload, asks for
 * confirmations and a license check on risky choices, sends it, then reapplies the service's reply
 * and takes a new fingerprint. The power choice lives both in restart/shutdown radio buttons plus
 * a force checkbox and in a combo box whose tag is what gets saved, and _isUpdatingPowerUi stops
 * the two from re-triggering each other.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using SuperWatchDog.Licensing;
using SuperWatchDog.Shared.Ipc;
using SuperWatchDog.UI.Services;
using SuperWatchDog.UI.Services.Licensing;

namespace SuperWatchDog.UI.Views;

public partial class PolicyPage : UserControl, IUnsavedChangesPage
{
    private readonly IIpcClient _ipcClient;
    private readonly I18nService _i18n;
    private readonly FeatureGate? _featureGate;
    /// <summary>
    /// True while controls are filled from a payload, so HasUnsavedChanges reports false during
    /// that window.
    /// </summary>
    private bool _isLoading;
    /// <summary>
    /// Re-entrancy guard for SaveAsync; UpdateActionButtons also reads it to disable Save, Reset
    /// and Retry while a save runs.
    /// </summary>
    private bool _isSaving;
    /// <summary>
    /// Set around programmatic power-control changes so PowerControl_OnChanged and
    /// SyncPowerContractValue skip the resulting events instead of rewriting the combo mid-update.
    /// </summary>
    private bool _isUpdatingPowerUi;
    /// <summary>
    /// Browser cleanup flag as last loaded, saved or reset; SaveAsync asks for confirmation only
    /// when the flag goes from false here to true in the payload.
    /// </summary>
    private bool _savedBrowserCleanupEnabled;
    /// <summary>
    /// Empty means no action payload has loaded successfully, which makes HasUnsavedChanges report
    /// false.
    /// </summary>
    private string _savedFingerprint = string.Empty;

    /// <summary>
    /// Builds its own named-pipe client and an i18n service with "auto", and passes no feature
    /// gate, so SaveAsync skips the license check for high-risk choices.
    /// </summary>
    public PolicyPage()
        : this(new NamedPipeIpcClient(), new I18nService("auto"))
    {
    }

    internal PolicyPage(IIpcClient ipcClient, I18nService i18n, FeatureGate? featureGate = null)
    {
        _ipcClient = ipcClient;
        _i18n = i18n;
        _featureGate = featureGate;
        // Must run before ApplyText and the event wiring, because both touch the named controls it
        // creates.
        InitializeComponent();
        ApplyText();
        Loaded += PolicyPage_Loaded;
        // The countdown checkbox only drives whether the seconds combo box is enabled.
        CountdownEnabledCheckBox.Checked += (_, _) => UpdateEnabledStates();
        CountdownEnabledCheckBox.Unchecked += (_, _) => UpdateEnabledStates();
        // Unchecking lock or dismount clears and disables the matching force checkbox through
        // BaseVaultAction_OnChanged.
        LockVaultCheckBox.Checked += BaseVaultAction_OnChanged;
        LockVaultCheckBox.Unchecked += BaseVaultAction_OnChanged;
        DismountVaultCheckBox.Checked += BaseVaultAction_OnChanged;
        DismountVaultCheckBox.Unchecked += BaseVaultAction_OnChanged;
        // Power controls are looked up by name, and any that are not found are skipped.
        AttachPowerControlEvents();
    }

    /// <summary>
    /// Example: after a load with lockWindows true, unchecking that box turns
    /// "actions.lockWindows=true" into "actions.lockWindows=false" in the fresh fingerprint, so the
    /// strings differ and the page reports unsaved changes.
    /// </summary>
    bool IUnsavedChangesPage.HasUnsavedChanges => !_isLoading && _savedFingerprint.Length > 0 && _savedFingerprint != Fingerprint();

    Task<bool> IUnsavedChangesPage.SaveChangesAsync()
    {
        // Passes false, so a successful save shows no dialog and no trigger-setup offer; a failed
        // save still shows its warning.
        return SaveAsync(false);
    }

    private void ApplyText()
    {
        // Every key goes through Text, so a missing translation shows the key itself.
        TriggerSummaryTitleText.Text = Text("UnifiedProtection.TriggerSummary.Title");
        TriggerSummaryHintText.Text = Text("UnifiedProtection.TriggerSummary.Hint");
        OpenDetectionButton.Content = Text("UnifiedProtection.OpenDetection");
        DesktopActionsTitleText.Text = Text("UnifiedProtection.Desktop.Title");
        DesktopActionsHintText.Text = Text("UnifiedProtection.Desktop.Hint");
        LockWindowsCheckBox.Content = Text("UnifiedProtection.Action.LockWindows");
        MinimizeDesktopWindowsCheckBox.Content = Text("UnifiedProtection.Action.MinimizeWindows");
        RunSuperHideCheckBox.Content = Text("UnifiedProtection.Action.RunSuperHide");
        RunSuperHideCheckBox.ToolTip = Text("UnifiedProtection.Action.RunSuperHide");
        TurnOffDisplayCheckBox.Content = Text("UnifiedProtection.Action.TurnOffDisplay");
        VaultActionsTitleText.Text = Text("UnifiedProtection.Vault.Title");
        VaultActionsHintText.Text = Text("UnifiedProtection.Vault.Hint");
        CloseVaultExplorerWindowsCheckBox.Content = Text("UnifiedProtection.Action.CloseVaultWindows");
        LockVaultCheckBox.Content = Text("UnifiedProtection.Action.LockVault");
        DismountVaultCheckBox.Content = Text("UnifiedProtection.Action.DismountVault");
        ForceLockVaultCheckBox.Content = Text("UnifiedProtection.Action.ForceLockVault");
        ForceDismountVaultCheckBox.Content = Text("UnifiedProtection.Action.ForceDismountVault");
        ForceLockVaultCheckBox.ToolTip = Text("UnifiedProtection.Action.ForceLockVault.ToolTip");
        ForceDismountVaultCheckBox.ToolTip = Text("UnifiedProtection.Action.ForceDismountVault.ToolTip");
        // These controls go through the SetNamed helpers, which do nothing when no control by that
        // name exists.
        SetNamedText("VaultExceptionTitleText", Text("UnifiedProtection.Vault.FallbackTitle"));
        SetNamedText("VaultRiskText", Text("UnifiedProtection.Vault.FallbackRisk"));
        PrivacyCleanupTitleText.Text = Text("UnifiedProtection.Cleanup.Title");
        PrivacyCleanupHintText.Text = Text("UnifiedProtection.Cleanup.Hint");
        ClearClipboardCheckBox.Content = Text("UnifiedProtection.Action.ClearClipboard");
        ClearWindowsActivityCheckBox.Content = Text("UnifiedProtection.Action.ClearWindowsActivity");
        ClearBrowserActivityCheckBox.Content = Text("UnifiedProtection.Action.ClearBrowserActivity");
        ClearRecentFolderHistoryCheckBox.Content = Text("UnifiedProtection.Action.ClearRecentFolderHistory");
        PowerActionTitleText.Text = Text("UnifiedProtection.Power.Title");
        PowerActionHintText.Text = Text("UnifiedProtection.Power.Hint");
        SetNamedContent("PowerRestartRadioButton", Text("UnifiedProtection.Power.Restart"));
        SetNamedContent("PowerShutdownRadioButton", Text("UnifiedProtection.Power.Shutdown"));
        // Keys are paired with combo items by position, so their order must match the order of the
        // items, and the combo must not hold more items than keys.
        SetComboText(PowerActionComboBox, ["UnifiedProtection.Power.None", "UnifiedProtection.Power.Restart", "UnifiedProtection.Power.ForceRestart", "UnifiedProtection.Power.Shutdown", "UnifiedProtection.Power.ForceShutdown"]);
        CountdownTitleText.Text = Text("UnifiedProtection.Countdown.Title");
        CountdownHintText.Text = Text("UnifiedProtection.Countdown.Hint");
        CountdownDurationLabelText.Text = Text("UnifiedProtection.Countdown.Duration");
        CountdownEnabledCheckBox.Content = Text("Common.Enable");
        foreach (var item in CountdownSecondsComboBox.Items.OfType<ComboBoxItem>())
        {
            // Each item's Tag (its seconds value) is inserted as argument {0} of the localized
            // pattern.
            item.Content = string.Format(Text("UnifiedProtection.Seconds"), item.Tag);
        }
        ResetButton.Content = Text("Common.ResetDefault");
        SaveButton.Content = Text("Common.SaveSettings");
        LoadNoticeText.Text = Text("UnifiedSettings.LoadFailed");
        RetryLoadButton.Content = Text("UnifiedSettings.Retry");
        // Refreshes the power texts and visibility after the labels change, because UpdatePowerUi
        // sets its own localized strings.
        UpdatePowerUi();
        UpdateRiskSummary();
    }

    private void AttachPowerControlEvents()
    {
        // Only Checked is wired on the radio buttons: clearing the selected one by clicking it
        // again is handled in PowerChoice_OnPreviewMouseLeftButtonDown.
        foreach (var name in new[] { "PowerRestartRadioButton", "PowerShutdownRadioButton" })
        {
            var radioButton = this.FindNamed<RadioButton>(name);
            if (radioButton is not null)
            {
                radioButton.Checked += PowerControl_OnChanged;
            }
        }

        var forceCheckBox = this.FindNamed<CheckBox>("ForcePowerCheckBox");
        if (forceCheckBox is not null)
        {
            forceCheckBox.Checked += PowerControl_OnChanged;
            forceCheckBox.Unchecked += PowerControl_OnChanged;
        }
    }

    /// <summary>
    /// An async void event handler; LoadAsync catches its own failures, so nothing escapes to the
    /// dispatcher from here.
    /// </summary>
    private async void PolicyPage_Loaded(object sender, RoutedEventArgs e)
    {
        await LoadAsync();
    }

    private async Task LoadAsync()
    {
        _isLoading = true;
        var actionsLoaded = false;
        RetryLoadButton.IsEnabled = false;
        try
        {
            // Both requests start before either is awaited, so they run at the same time.
            var actionsTask = _ipcClient.SendAsync(new IpcRequest { Command = IpcCommands.QueryProtectionActions });
            var triggersTask = _ipcClient.SendAsync(new IpcRequest { Command = IpcCommands.QueryTriggerSettings });
            await Task.WhenAll(actionsTask, triggersTask);
            // Reading Result here does not block, because WhenAll has already completed both
            // tasks.
            var actionsResponse = actionsTask.Result;
            var triggersResponse = triggersTask.Result;
            // Only the actions response decides whether the page is editable; a failed trigger
            // query just renders the "unavailable" summary.
            if (actionsResponse.Success)
            {
                ApplyActions(actionsResponse.Payload);
                actionsLoaded = true;
            }
            RenderTriggerSummary(triggersResponse.Success ? triggersResponse.Payload : null);
            SettingsEditorPanel.IsEnabled = actionsLoaded;
            CountdownEditorGrid.IsEnabled = actionsLoaded;
            ResetButton.IsEnabled = actionsLoaded;
            SaveButton.IsEnabled = actionsLoaded;
            LoadNoticeBorder.Visibility = actionsLoaded ? Visibility.Collapsed : Visibility.Visible;
        }
        catch
        {
            RenderTriggerSummary(null);
            SettingsEditorPanel.IsEnabled = false;
            CountdownEditorGrid.IsEnabled = false;
            ResetButton.IsEnabled = false;
            SaveButton.IsEnabled = false;
            LoadNoticeBorder.Visibility = Visibility.Visible;
        }
        finally
        {
            _isLoading = false;
            // Taken after ApplyActions has filled the controls; it stays empty when actions did
            // not load, which switches off unsaved-change detection.
            _savedFingerprint = actionsLoaded ? Fingerprint() : string.Empty;
            RetryLoadButton.IsEnabled = true;
            UpdateEnabledStates();
            UpdatePowerUi();
            UpdateRiskSummary();
            // Runs last so Save and Reset end up following SettingsEditorPanel.IsEnabled and
            // _isSaving.
            UpdateActionButtons();
        }
    }

    /// <summary>
    /// Each missing key falls back to the default given here, so an empty payload (as sent by
    /// Reset) yields, for example, lockWindows on and turnOffDisplay off.
    /// </summary>
    private void ApplyActions(IReadOnlyDictionary<string, string> payload)
    {
        LockWindowsCheckBox.IsChecked = Flag(payload, "actions.lockWindows", true);
        MinimizeDesktopWindowsCheckBox.IsChecked = Flag(payload, "actions.minimizeDesktopWindows", true);
        RunSuperHideCheckBox.IsChecked = Flag(payload, "actions.runSuperHide", true);
        TurnOffDisplayCheckBox.IsChecked = Flag(payload, "actions.turnOffDisplay", false);
        CloseVaultExplorerWindowsCheckBox.IsChecked = Flag(payload, "actions.closeVaultExplorerWindows", true);
        LockVaultCheckBox.IsChecked = Flag(payload, "actions.lockVault", true);
        ForceLockVaultCheckBox.IsChecked = Flag(payload, "actions.forceLockVault", false);
        DismountVaultCheckBox.IsChecked = Flag(payload, "actions.dismountVault", true);
        ForceDismountVaultCheckBox.IsChecked = Flag(payload, "actions.forceDismountVault", false);
        // Keeps the rule that a force option is only on while its base option is on. Example:
        // lockVault "false" with forceLockVault "true" leaves both unchecked.
        if (LockVaultCheckBox.IsChecked != true)
        {
            ForceLockVaultCheckBox.IsChecked = false;
        }
        if (DismountVaultCheckBox.IsChecked != true)
        {
            ForceDismountVaultCheckBox.IsChecked = false;
        }
        ClearClipboardCheckBox.IsChecked = Flag(payload, "actions.clearClipboard", false);
        ClearWindowsActivityCheckBox.IsChecked = Flag(payload, "actions.clearWindowsActivity", false);
        ClearBrowserActivityCheckBox.IsChecked = Flag(payload, "actions.clearBrowserActivity", false);
        ClearRecentFolderHistoryCheckBox.IsChecked = Flag(payload, "actions.clearRecentFolderHistory", false);
        // Read from the payload rather than the checkbox; Reset therefore sets it to false, so a
        // later save with browser cleanup on asks again.
        _savedBrowserCleanupEnabled = Flag(payload, "actions.clearBrowserActivity", false);
        // The power value is restored into the radios, force box and combo before UpdatePowerUi
        // reads the combo back.
        ApplyPowerAction(Value(payload, "actions.powerAction", "none"));
        CountdownEnabledCheckBox.IsChecked = Flag(payload, "execution.countdownEnabled", true);
        // An unknown seconds value selects the first combo item, because SelectByTag falls back to
        // Items[0].
        SelectByTag(CountdownSecondsComboBox, Value(payload, "execution.countdownSeconds", "3"));
        UpdatePowerUi();
        UpdateRiskSummary();
    }

    private Dictionary<string, string> BuildPayload()
    {
        // Uses the same keys ApplyActions reads and writes "true"/"false" strings; the dictionary
        // is case-insensitive, so Flag and Value lookups on it ignore key case.
        return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["actions.lockWindows"] = Bool(LockWindowsCheckBox),
            ["actions.minimizeDesktopWindows"] = Bool(MinimizeDesktopWindowsCheckBox),
            ["actions.runSuperHide"] = Bool(RunSuperHideCheckBox),
            ["actions.turnOffDisplay"] = Bool(TurnOffDisplayCheckBox),
            ["actions.closeVaultExplorerWindows"] = Bool(CloseVaultExplorerWindowsCheckBox),
            ["actions.lockVault"] = Bool(LockVaultCheckBox),
            ["actions.forceLockVault"] = Bool(ForceLockVaultCheckBox),
            ["actions.dismountVault"] = Bool(DismountVaultCheckBox),
            ["actions.forceDismountVault"] = Bool(ForceDismountVaultCheckBox),
            ["actions.clearClipboard"] = Bool(ClearClipboardCheckBox),
            ["actions.clearWindowsActivity"] = Bool(ClearWindowsActivityCheckBox),
            ["actions.clearBrowserActivity"] = Bool(ClearBrowserActivityCheckBox),
            ["actions.clearRecentFolderHistory"] = Bool(ClearRecentFolderHistoryCheckBox),
            ["actions.powerAction"] = SelectedTag(PowerActionComboBox, "none"),
            ["execution.countdownEnabled"] = Bool(CountdownEnabledCheckBox),
            ["execution.countdownSeconds"] = SelectedTag(CountdownSecondsComboBox, "3")
        };
    }

    private async void SaveButton_OnClick(object sender, RoutedEventArgs e)
    {
        // Passes true, so a successful save shows either the trigger-setup offer or the success
        // dialog.
        await SaveAsync(true);
    }

    private async Task<bool> SaveAsync(bool showSuccess)
    {
        // A second call while one is running returns false at once without sending anything.
        if (_isSaving)
        {
            return false;
        }

        // The prior enabled states are restored in finally, so a page whose load failed stays
        // disabled after an attempted save.
        var editorWasEnabled = SettingsEditorPanel.IsEnabled;
        var countdownWasEnabled = CountdownEditorGrid.IsEnabled;
        _isSaving = true;
        SettingsEditorPanel.IsEnabled = false;
        CountdownEditorGrid.IsEnabled = false;
        UpdateEnabledStates();
        UpdateActionButtons();
        try
        {
            // Makes sure the combo tag matches the radio and force choices before the payload
            // reads it.
            SyncPowerContractValue();
            var payload = BuildPayload();
            // Example: last saved value false and checkbox now on opens the warning; answering No
            // returns false and sends nothing.
            if (Flag(payload, "actions.clearBrowserActivity", false)
                && !_savedBrowserCleanupEnabled
                && SwdMessageDialog.Show(
                       Window.GetWindow(this),
                       Text("UnifiedProtection.Cleanup.Browser.Confirm"),
                       Text("UnifiedProtection.Cleanup.Browser.ConfirmTitle"),
                       MessageBoxButton.YesNo,
                       MessageBoxImage.Warning) != MessageBoxResult.Yes)
            {
                return false;
            }

            // Force vault actions and any power action other than "none" count as high risk. They
            // need the AdvancedPolicy license and a second confirmation.
            var hasHighRisk = Flag(payload, "actions.forceLockVault", false)
                || Flag(payload, "actions.forceDismountVault", false)
                || Value(payload, "actions.powerAction", "none") != "none";
            if (hasHighRisk)
            {
                // With no feature gate the expression is null, and null == false is false, so the
                // save goes on without a license check.
                if (_featureGate?.EnsureFeature(LicenseFeature.AdvancedPolicy, Window.GetWindow(this)) == false)
                {
                    return false;
                }

                if (SwdMessageDialog.Show(
                        Window.GetWindow(this),
                        Text("UnifiedProtection.Risk.Confirm"),
                        Text("UnifiedProtection.Risk.ConfirmTitle"),
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Warning) != MessageBoxResult.Yes)
                {
                    return false;
                }
            }

            // Only this request writes settings; every earlier return leaves the service
            // unchanged.
            var response = await _ipcClient.SendAsync(new IpcRequest { Command = IpcCommands.UpdateProtectionActions, Payload = payload });
            if (response.Success)
            {
                // Marks the page as loading while the reply is applied, so HasUnsavedChanges does
                // not compare against half-filled controls.
                _isLoading = true;
                try
                {
                    ApplyActions(response.Payload);
                }
                finally
                {
                    _isLoading = false;
                }
                // The fingerprint comes from the values the service echoed back, not from what was
                // sent.
                _savedFingerprint = Fingerprint();
                (Window.GetWindow(this) as MainWindow)?.ApplyProtectionActionsPayloadFromUi(response.Payload);
            }
            // When the missing-trigger dialog has been shown, the success dialog is skipped and
            // the save counts as successful.
            if (response.Success && showSuccess && await OfferTriggerSetupIfNeededAsync(response.Payload))
            {
                return true;
            }

            // Failures always show a warning; success is announced only when showSuccess is true.
            if (showSuccess || !response.Success)
            {
                SwdMessageDialog.Show(
                    Window.GetWindow(this),
                    ToMessage(response),
                    Text("Policy.Title"),
                    MessageBoxButton.OK,
                    response.Success ? MessageBoxImage.Information : MessageBoxImage.Warning);
            }
            return response.Success;
        }
        finally
        {
            _isSaving = false;
            SettingsEditorPanel.IsEnabled = editorWasEnabled;
            CountdownEditorGrid.IsEnabled = countdownWasEnabled;
            UpdateEnabledStates();
            UpdateActionButtons();
        }
    }

    /// <summary>
    /// Returns true only when it showed the missing-trigger dialog; it returns false when no
    /// protection action is saved, when the trigger query fails, or when a usable trigger exists.
    /// </summary>
    private async Task<bool> OfferTriggerSetupIfNeededAsync(IReadOnlyDictionary<string, string> savedActions)
    {
        if (!UnifiedProtectionConfiguration.HasProtectionAction(savedActions))
        {
            return false;
        }

        var triggerResponse = await _ipcClient.SendAsync(new IpcRequest { Command = IpcCommands.QueryTriggerSettings });
        if (!triggerResponse.Success || UnifiedProtectionConfiguration.HasUsableTrigger(triggerResponse.Payload))
        {
            return false;
        }

        // Refreshes the summary with the freshly queried triggers so the page matches the warning.
        RenderTriggerSummary(triggerResponse.Payload);
        var result = SwdMessageDialog.Show(
            Window.GetWindow(this),
            Text("UnifiedProtection.MissingTrigger.Message"),
            Text("UnifiedProtection.MissingTrigger.Title"),
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning,
            Text("UnifiedProtection.MissingTrigger.Go"),
            Text("UnifiedSettings.Later"));
        if (result == MessageBoxResult.Yes)
        {
            (Window.GetWindow(this) as MainWindow)?.NavigateToSmartDetectionPage();
        }
        // Returns true whichever button was pressed, since the dialog itself replaced the success
        // message.
        return true;
    }

    private void ResetButton_OnClick(object sender, RoutedEventArgs e)
    {
        // An empty dictionary makes every Flag and Value call use its default; nothing is sent
        // until Save is pressed.
        ApplyActions(new Dictionary<string, string>());
    }

    private async void RetryLoadButton_OnClick(object sender, RoutedEventArgs e)
    {
        await LoadAsync();
    }

    private void OpenDetectionButton_OnClick(object sender, RoutedEventArgs e)
    {
        (Window.GetWindow(this) as MainWindow)?.NavigateToSmartDetectionPage();
    }

    private void ForceLockVaultCheckBox_OnChanged(object sender, RoutedEventArgs e)
    {
        // Checking a force option also checks its base option, which in turn runs
        // BaseVaultAction_OnChanged and enables the force box.
        if (ForceLockVaultCheckBox.IsChecked == true)
        {
            LockVaultCheckBox.IsChecked = true;
        }
        UpdateRiskSummary();
    }

    private void ForceDismountVaultCheckBox_OnChanged(object sender, RoutedEventArgs e)
    {
        if (ForceDismountVaultCheckBox.IsChecked == true)
        {
            DismountVaultCheckBox.IsChecked = true;
        }
        UpdateRiskSummary();
    }

    /// <summary>
    /// Clears a force option whenever its base option is unchecked, then disables it, so the
    /// payload never holds force without base.
    /// </summary>
    private void BaseVaultAction_OnChanged(object sender, RoutedEventArgs e)
    {
        if (LockVaultCheckBox.IsChecked != true)
        {
            ForceLockVaultCheckBox.IsChecked = false;
        }
        if (DismountVaultCheckBox.IsChecked != true)
        {
            ForceDismountVaultCheckBox.IsChecked = false;
        }
        UpdateEnabledStates();
        UpdateRiskSummary();
    }

    private void PowerChoice_OnPreviewMouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Acts only on a click on the radio that is already selected; other clicks go through
        // normal radio handling.
        if (sender is not RadioButton radioButton || radioButton.IsChecked != true)
        {
            return;
        }

        // The flag suppresses PowerControl_OnChanged while the three controls change, so the UI is
        // refreshed once afterwards.
        _isUpdatingPowerUi = true;
        try
        {
            radioButton.IsChecked = false;
            SetNamedChecked("ForcePowerCheckBox", false);
            SelectByTag(PowerActionComboBox, "none");
        }
        finally
        {
            _isUpdatingPowerUi = false;
        }
        UpdatePowerUi();
        UpdateRiskSummary();
        // Marking the event handled stops the normal click, which would otherwise check the radio
        // again.
        e.Handled = true;
    }

    private void PowerControl_OnChanged(object sender, RoutedEventArgs e)
    {
        // Skips events caused by programmatic changes made under the flag.
        if (_isUpdatingPowerUi)
        {
            return;
        }

        SyncPowerContractValue();
        UpdatePowerUi();
        UpdateRiskSummary();
    }

    private void ApplyPowerAction(string action)
    {
        _isUpdatingPowerUi = true;
        try
        {
            // Example: "forceShutdown" checks the shutdown radio, checks the force box and selects
            // the "forceShutdown" tag. An unrecognized value clears all three controls, and the
            // combo gets a matching tag or its first item.
            var selected = action switch
            {
                "restart" or "forceRestart" => "restart",
                "shutdown" or "forceShutdown" => "shutdown",
                _ => "none"
            };
            SetNamedChecked("PowerRestartRadioButton", selected == "restart");
            SetNamedChecked("PowerShutdownRadioButton", selected == "shutdown");
            SetNamedChecked("ForcePowerCheckBox", action is "forceRestart" or "forceShutdown");
            SelectByTag(PowerActionComboBox, action);
        }
        finally
        {
            _isUpdatingPowerUi = false;
        }
    }

    private void SyncPowerContractValue()
    {
        // Skipped during programmatic updates so the combo is not overwritten from half-updated
        // radios.
        if (_isUpdatingPowerUi)
        {
            return;
        }

        var force = IsNamedChecked("ForcePowerCheckBox");
        // Restart takes precedence if both radios read checked; the force box only matters once a
        // radio is chosen, and neither radio gives "none".
        var action = IsNamedChecked("PowerRestartRadioButton")
            ? (force ? "forceRestart" : "restart")
            : IsNamedChecked("PowerShutdownRadioButton")
                ? (force ? "forceShutdown" : "shutdown")
                : "none";
        SelectByTag(PowerActionComboBox, action);
    }

    private void UpdatePowerUi()
    {
        // Reads the combo tag rather than the radios, so the combo is the source of truth here.
        var selected = SelectedTag(PowerActionComboBox, "none");
        var restartSelected = selected is "restart" or "forceRestart";
        var shutdownSelected = selected is "shutdown" or "forceShutdown";
        var forceMode = selected is "forceRestart" or "forceShutdown";
        var forcePanel = this.FindNamed<StackPanel>("PowerForcePanel");
        if (forcePanel is not null)
        {
            forcePanel.Visibility = restartSelected || shutdownSelected ? Visibility.Visible : Visibility.Collapsed;
        }

        var actionsGrid = this.FindNamed<Grid>("PowerPrimaryActionsGrid");
        if (actionsGrid is not null)
        {
            var hasAdvancedChoice = restartSelected || shutdownSelected;
            Grid.SetRow(actionsGrid, 0);
            // With no restart/shutdown choice the primary grid spans three rows and is centered;
            // with a choice it takes one row and leaves space for the force panel.
            Grid.SetRowSpan(actionsGrid, hasAdvancedChoice ? 1 : 3);
            actionsGrid.VerticalAlignment = hasAdvancedChoice ? VerticalAlignment.Stretch : VerticalAlignment.Center;
        }

        // Clears the force box when neither option is chosen, so a stale force flag cannot come
        // back with the next radio pick.
        if (!restartSelected && !shutdownSelected)
        {
            _isUpdatingPowerUi = true;
            try
            {
                SetNamedChecked("ForcePowerCheckBox", false);
                SelectByTag(PowerActionComboBox, "none");
            }
            finally
            {
                _isUpdatingPowerUi = false;
            }
        }

        SetNamedContent("ForcePowerCheckBox", Text("UnifiedProtection.Power.ForceToggle"));

        var powerRiskText = this.FindNamed<TextBlock>("PowerRiskText");
        if (powerRiskText is not null)
        {
            powerRiskText.Text = Text("UnifiedProtection.Power.ForceRisk");
            powerRiskText.Visibility = forceMode ? Visibility.Visible : Visibility.Collapsed;
        }

        var forceCheckBox = this.FindNamed<CheckBox>("ForcePowerCheckBox");
        if (forceCheckBox is not null)
        {
            forceCheckBox.ToolTip = Text("UnifiedProtection.Risk.ForcePower");
        }
    }

    private void UpdateRiskSummary()
    {
        // Syncs the combo from the radios first, then resets the vault texts to their fixed
        // localized strings.
        SyncPowerContractValue();
        SetNamedText("VaultExceptionTitleText", Text("UnifiedProtection.Vault.FallbackTitle"));
        SetNamedText("VaultRiskText", Text("UnifiedProtection.Vault.FallbackRisk"));
    }

    private void UpdateEnabledStates()
    {
        // Each dependent control is enabled only while its parent editor is enabled and its
        // controlling checkbox is checked.
        CountdownSecondsComboBox.IsEnabled = CountdownEditorGrid.IsEnabled && CountdownEnabledCheckBox.IsChecked == true;
        ForceLockVaultCheckBox.IsEnabled = SettingsEditorPanel.IsEnabled && LockVaultCheckBox.IsChecked == true;
        ForceDismountVaultCheckBox.IsEnabled = SettingsEditorPanel.IsEnabled && DismountVaultCheckBox.IsChecked == true;
    }

    private void UpdateActionButtons()
    {
        var actionsAvailable = SettingsEditorPanel.IsEnabled && !_isSaving;
        SaveButton.IsEnabled = actionsAvailable;
        ResetButton.IsEnabled = actionsAvailable;
        // Retry stays available whenever no save is running, even after a failed load.
        RetryLoadButton.IsEnabled = !_isSaving;
    }

    private string BuildTriggerSummary(IReadOnlyDictionary<string, string> payload)
    {
        var items = new List<string>();
        // USB and manual default to enabled, and USB and Bluetooth also need at least one parsed
        // device. Example: an empty payload yields only the manual label, because USB has no
        // devices.
        if (Flag(payload, "triggers.usb.enabled", true)
            && TrustedDeviceSerializer.ParseDevices(Value(payload, "triggers.usb.devices", string.Empty), string.Empty, "usb").Count > 0)
        {
            items.Add(Text("UnifiedDetection.USB.Short"));
        }
        if (Flag(payload, "triggers.bluetooth.enabled", false)
            && TrustedDeviceSerializer.ParseDevices(Value(payload, "triggers.bluetooth.devices", string.Empty), string.Empty, "bluetooth").Count > 0)
        {
            items.Add(Text("UnifiedDetection.Bluetooth.Short"));
        }
        if (Flag(payload, "triggers.manual.enabled", true))
        {
            items.Add(Text("UnifiedDetection.Manual.Short"));
        }
        if (Flag(payload, "triggers.camera.enabled", false)
            && !string.IsNullOrWhiteSpace(Value(payload, "triggers.camera.device", string.Empty)))
        {
            items.Add(Text("UnifiedDetection.Camera.Short"));
        }
        if (Flag(payload, "triggers.idle.enabled", false))
        {
            items.Add(Text("UnifiedDetection.Idle.Short"));
        }
        // Gesture checks the camera device key, not a gesture key, so it is listed only when a
        // camera device is set.
        if (Flag(payload, "triggers.gesture.enabled", false)
            && !string.IsNullOrWhiteSpace(Value(payload, "triggers.camera.device", string.Empty)))
        {
            items.Add(Text("UnifiedDetection.Gesture.Short"));
        }
        // Items are joined with " · ", and an empty list shows the localized "none" text.
        return items.Count == 0 ? Text("UnifiedProtection.Summary.None") : string.Join(" · ", items);
    }

    private void RenderTriggerSummary(IReadOnlyDictionary<string, string>? payload)
    {
        // A null payload means the trigger query failed or threw, so the summary shows
        // "unavailable" and the default hint.
        if (payload is null)
        {
            TriggerSummaryValueText.Text = Text("UnifiedProtection.Summary.Unavailable");
            TriggerSummaryValueText.Foreground = new SolidColorBrush(Color.FromRgb(0x41, 0x50, 0x49));
            TriggerSummaryHintText.Text = Text("UnifiedProtection.TriggerSummary.Hint");
            return;
        }

        // HasUsableTrigger, not an empty item list, decides between the trigger list and the
        // "none" text and hint.
        var hasUsableTrigger = UnifiedProtectionConfiguration.HasUsableTrigger(payload);
        TriggerSummaryValueText.Text = hasUsableTrigger ? BuildTriggerSummary(payload) : Text("UnifiedProtection.Summary.None");
        TriggerSummaryValueText.Foreground = new SolidColorBrush(hasUsableTrigger
            ? Color.FromRgb(0x1F, 0x6B, 0x52)
            : Color.FromRgb(0xA4, 0x6B, 0x18));
        TriggerSummaryHintText.Text = hasUsableTrigger
            ? Text("UnifiedProtection.TriggerSummary.Hint")
            : Text("UnifiedProtection.TriggerSummary.NoneHint");
    }

    private string Fingerprint()
    {
        // Sorting by key makes the string independent of dictionary order, e.g.
        // "actions.clearBrowserActivity=false|actions.clearClipboard=false|…".
        return string.Join("|", BuildPayload().OrderBy(item => item.Key).Select(item => item.Key + "=" + item.Value));
    }

    private string Text(string key)
    {
        // The key doubles as the fallback text when no translation is found.
        return _i18n.GetString(key, key);
    }

    private static string Bool(CheckBox box)
    {
        // An unchecked or indeterminate (null) box both give "false".
        return box.IsChecked == true ? "true" : "false";
    }

    private static bool Flag(IReadOnlyDictionary<string, string> payload, string key, bool fallback)
    {
        // A key that is present but not "true" (in any case) or "1" reads as false, not as the
        // fallback; for example "yes" gives false.
        return payload.TryGetValue(key, out var value)
            ? value.Equals("true", StringComparison.OrdinalIgnoreCase) || value == "1"
            : fallback;
    }

    private static string Value(IReadOnlyDictionary<string, string> payload, string key, string fallback)
    {
        // Missing, empty or whitespace values all return the fallback.
        return payload.TryGetValue(key, out var value) && !string.IsNullOrWhiteSpace(value) ? value : fallback;
    }

    private static string SelectedTag(ComboBox comboBox, string fallback)
    {
        // No selection, a non-ComboBoxItem selection or a null Tag all return the fallback.
        return (comboBox.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? fallback;
    }

    private static void SelectByTag(ComboBox comboBox, string tag)
    {
        // Matching ignores case; when no tag matches, the first item is selected, which requires
        // the combo to hold at least one item.
        comboBox.SelectedItem = comboBox.Items.OfType<ComboBoxItem>().FirstOrDefault(item => string.Equals(item.Tag?.ToString(), tag, StringComparison.OrdinalIgnoreCase))
            ?? comboBox.Items[0];
    }

    private void SetComboText(ComboBox comboBox, IReadOnlyList<string> keys)
    {
        var index = 0;
        foreach (var item in comboBox.Items.OfType<ComboBoxItem>())
        {
            item.Content = Text(keys[index++]);
        }
    }

    private T? FindNamed<T>(string name) where T : FrameworkElement
    {
        // Returns null both when no element has that name and when the element is not a T.
        return FindName(name) as T;
    }

    private void SetNamedContent(string name, object content)
    {
        // The pattern binds the lookup result so that a missing control is skipped silently; the
        // same shape is used in the next two helpers.
        if (FindNamed<ContentControl>(name) is var control && control is not null)
        {
            control.Content = content;
        }
    }

    private void SetNamedText(string name, string text)
    {
        if (FindNamed<TextBlock>(name) is var control && control is not null)
        {
            control.Text = text;
        }
    }

    private void SetNamedChecked(string name, bool isChecked)
    {
        if (FindNamed<System.Windows.Controls.Primitives.ToggleButton>(name) is var control && control is not null)
        {
            control.IsChecked = isChecked;
        }
    }

    private bool IsNamedChecked(string name)
    {
        // A missing control or an indeterminate state counts as unchecked.
        return FindNamed<System.Windows.Controls.Primitives.ToggleButton>(name)?.IsChecked == true;
    }

    private string ToMessage(IpcResponse response)
    {
        // Turns the response's message key and arguments into localized text, passing the
        // response's fallback text along.
        return _i18n.MessageFromResponse(response.MessageKey, response.MessageArgs, response.FallbackZhCN);
    }
}
