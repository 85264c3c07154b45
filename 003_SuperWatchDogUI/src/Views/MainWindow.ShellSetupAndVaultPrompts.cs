/*
 * Sets up the main window and handles the vault password-change and unfinished-vault-creation
 * prompts. The constructor builds every service on one shared named-pipe IPC client, wires the
 * tray menu and hotkey to window callbacks, and starts the status, background-protection and
 * policy loads without awaiting them. The vault flows follow the same path: check the selection
 * and vault state, ask the user, send an IPC request, log the localized message, copy allowed
 * response keys into `_appState`, then reload or re-render the Vault page. The flows share
 * `_selectedVaultId`, `_lastVaultMessage`, the busy flags and `_unconfirmedCreatePromptShown`,
 * which decides whether the creation prompt may be shown again.
 */
using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using SuperWatchDog.Licensing;
using SuperWatchDog.Shared.Ipc;
using SuperWatchDog.UI.Services;
using SuperWatchDog.UI.Services.Licensing;

namespace SuperWatchDog.UI.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Starts as the Empty snapshot, so code that reads it before the first policy refresh still
    /// gets a defined value.
    /// </summary>
    private ProtectionPolicySnapshot _protectionPolicySnapshot = ProtectionPolicySnapshot.Empty;
    /// <summary>
    /// Keys are compared ordinal and case-insensitively, so a lookup finds a key written with
    /// different casing.
    /// </summary>
    private Dictionary<string, string> _protectionPolicyPayload = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    private readonly DispatcherTimer _vaultCarouselTimer = new DispatcherTimer();
    /// <summary>
    /// An empty or whitespace value means no vault is selected. It is set from a response's
    /// `vaultId` after a password change or a completed creation, and cleared when a new creation
    /// starts.
    /// </summary>
    private string _selectedVaultId = string.Empty;
    /// <summary>
    /// Holds the localized message from the latest vault IPC response, overwritten by the confirm
    /// step when that step runs.
    /// </summary>
    private string _lastVaultMessage = string.Empty;
    /// <summary>
    /// Names the vault command in progress. It is set alongside `_bVaultCommandRunning` so the
    /// Vault page can show which operation is busy.
    /// </summary>
    private string _vaultRunningCommand = string.Empty;
    /// <summary>
    /// A field initializer runs before the constructor body, so the language setting comes from a
    /// static method that needs no window state.
    /// </summary>
    private readonly I18nService _i18n = new I18nService(InitialUiLanguageSetting());
    /// <summary>
    /// This one client is passed to every IPC-based service created in the constructor, so they all
    /// use the same connection.
    /// </summary>
    private readonly IIpcClient _ipcClient = new NamedPipeIpcClient();
    private readonly GlobalHotkeyService _globalHotkeyService = new GlobalHotkeyService();
    private readonly AutoStartSettingsService _autoStartSettingsService = new AutoStartSettingsService();
    private readonly PendingProtectionNotifyServer _pendingProtectionNotifyServer = new PendingProtectionNotifyServer();
    private readonly DispatcherTimer _serviceHealthTimer = new DispatcherTimer();
    private readonly DispatcherTimer _pendingProtectionReconcileTimer = new DispatcherTimer();
    private readonly Dictionary<AppPage, Button> _navButtons = new Dictionary<AppPage, Button>();
    private string _lastNotifiedServiceIssue = string.Empty;
    private string _lastNotifiedVaultProtectionIssue = string.Empty;
    private string _lastNotifiedLicenseIssue = string.Empty;
    private string _pendingProtectionActionEventId = string.Empty;

    public MainWindow()
    {
        // Must run first: the later calls use named XAML elements such as `WindowChromeRoot`,
        // `AppTitleText` and the navigation panels.
        InitializeComponent();
        TryApplyWindowIcon();
        SwdWindowChrome.ApplyFrameless(this, WindowChromeRoot);
        // The dialog text provider gets a predicate that is true only while the current culture is
        // exactly en-US, ignoring case.
        SwdMessageDialog.SetTextProvider(Text, () => string.Equals(_i18n.CurrentCultureName, "en-US", StringComparison.OrdinalIgnoreCase));
        // The app state is created before any service or render call that reads vault and status
        // values through it.
        _appState = new SwdAppState(_i18n);
        _pendingProtectionEventCoordinator = new PendingProtectionEventCoordinator(_ipcClient);
        _serviceBootstrapper = new ServiceBootstrapper(_ipcClient);
        _superHideWindowService = new SuperHideWindowService(_ipcClient, _i18n);
        // The tray receives callbacks rather than direct access to the window. The title string is
        // resolved once here, so a later language change does not update the title passed to the
        // tray.
        _trayIconService = new TrayIconService(
            this,
            Text("App.Title"),
            ShowMainWindowFromTray,
            ExecuteManualProtectionFromTrayAsync,
            StartBackgroundProtectionFromTrayAsync,
            StopBackgroundProtectionFromTrayAsync,
            RepairBackgroundProtectionFromTrayAsync,
            ShowUpdateCenterAsync,
            TrayBackgroundProtectionStatusCode,
            new TrayVaultMenuActions(
                TrayVaultMenuSnapshot,
                ManageVaultFromTrayAsync,
                OpenVaultFromTrayAsync,
                EnterVaultFromTrayAsync,
                CloseVaultFromTrayAsync,
                DismountVaultFromTrayAsync),
            new TrayPolicyMenuActions(
                TrayPolicyMenuSnapshot,
                SetProtectionActionFromTrayAsync,
                SetSmartTriggerFromTrayAsync,
                ManageProtectionActionsFromTrayAsync,
                ManageSmartTriggersFromTrayAsync),
            ConfirmExitFromTray,
            Text);
        _updateCoordinator = new UpdateCoordinator(this, _i18n, Text, _trayIconService.ShowInfo);
        _protectionCommandService = new ProtectionCommandService(
            _ipcClient,
            _superHideWindowService,
            Text,
            AppendOperationLog);
        _vaultStatusQueryService = new VaultStatusQueryService(_ipcClient);
        // `BeginInvoke` queues the refresh on the window's dispatcher at Background priority, so
        // it runs on the UI thread after pending input and layout work. The returned operation is
        // discarded.
        _protectionCommandService.ProtectionCompleted += () => _ = Dispatcher.BeginInvoke(
                new Func<Task>(() => RefreshVaultStatusSnapshotAndRenderAsync()),
                DispatcherPriority.Background);
        _userSessionProtectionActionService = new UserSessionProtectionActionService(
            Text,
            AppendOperationLog);
        _presenceMonitorService = new PresenceMonitorService(_ipcClient, _i18n);
        _userIdleMonitorService = new UserIdleMonitorService(_ipcClient);
        _featureGate = new FeatureGate(IsServicePro, HasServiceLicenseFeature, Text, ShowProUpgradeDialog);
        _globalHotkeyService.Attach(this, ExecuteManualProtectionTriggerAsync);
        // The hotkey refresh waits for `SourceInitialized`, which fires once the native window
        // handle exists.
        SourceInitialized += (_, _) =>
        {
            _ = RefreshProtectionHotkeyAsync();
        };
        ApplyShellText();
        ConfigureAppLogoAnimation();
        ConfigureVaultCarousel();
        ConfigureServiceHealthMonitor();
        ConfigurePendingProtectionMonitor();
        BuildNavigation();
        // These three loads run concurrently and are not awaited, so the constructor returns right
        // away. With preview capture requested, the first page is the preview page instead of
        // Status.
        _ = LoadStatusAsync(IsPreviewCaptureRequested() ? PreviewCapturePage() : AppPage.Status);
        _ = EnsureBackgroundProtectionAtStartupAsync();
        _ = RefreshProtectionPolicySnapshotAsync();
        // Update checks start only when neither preview capture nor the
        // `SWD_UI_PREVIEW_UPDATE_STATE` preview variable is active.
        if (!IsPreviewCaptureRequested() && string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("SWD_UI_PREVIEW_UPDATE_STATE")))
        {
            _updateCoordinator.Start();
        }
    }

    private void TryApplyWindowIcon()
    {
        // Any failure to load the packed icon resource leaves the window with no icon instead of
        // throwing out of the constructor.
        try
        {
            Icon = BitmapFrame.Create(new Uri("pack://application:,,,/Assets/AppIcon.ico", UriKind.Absolute));
        }
        catch
        {
            Icon = null;
        }
    }

    private static string InitialUiLanguageSetting()
    {
        var previewLanguage = Environment.GetEnvironmentVariable("SWD_UI_PREVIEW_LANGUAGE");
        // The preview language counts only together with a preview mode. For example, setting
        // `SWD_UI_PREVIEW_LANGUAGE` alone is ignored and the saved setting is used.
        if (!string.IsNullOrWhiteSpace(previewLanguage) &&
            (IsPreviewCaptureRequested() || !string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("SWD_UI_PREVIEW_UPDATE_STATE"))))
        {
            return previewLanguage;
        }

        // Falls back to "auto" when no language setting has been saved.
        return LoadSetting(UiLanguageSettingKey, "auto");
    }

    private void ApplyShellText()
    {
        Title = Text("App.Title");
        WindowTitleText.Text = Text("App.Title");
        AppTitleText.Text = Text("App.Title");
        // The title font is 21 for en-US and 23 for every other culture.
        AppTitleText.FontSize = string.Equals(_i18n.CurrentCultureName, "en-US", StringComparison.OrdinalIgnoreCase) ? 21 : 23;
        ApplyEditionBadge();
        ServiceBadgeText.Text = Text("Status.Service.Badge");
        ServiceNoticeText.Text = Text("Status.Service.Notice");
        StartServiceButton.Content = Text("Service.Action.Start");
        ApplyEnglishVisibleTextFallback();
    }

    private void ApplyEditionBadge()
    {
        // The badge is shown only for a Pro service. Otherwise it is collapsed, so it also hides
        // when the edition drops from Pro.
        if (IsServicePro())
        {
            var badgeText = Text("App.Edition.ProBadge");
            // An empty or whitespace ProBadge string falls back to the About page's Pro edition
            // text, so the badge never shows blank.
            if (string.IsNullOrWhiteSpace(badgeText))
            {
                badgeText = Text("About.Edition.Pro");
            }

            AppEditionTitleBadgeText.Text = badgeText;
            AppEditionTitleBadge.ToolTip = badgeText;
            AppEditionTitleBadge.Visibility = System.Windows.Visibility.Visible;
            return;
        }

        AppEditionTitleBadge.Visibility = System.Windows.Visibility.Collapsed;
    }

    private void BuildNavigation()
    {
        // The panels and the button map are cleared first, so calling this again rebuilds eight
        // primary and two secondary buttons without duplicates.
        PrimaryNavPanel.Children.Clear();
        SecondaryNavPanel.Children.Clear();
        _navButtons.Clear();
        AddNavButton(PrimaryNavPanel, AppPage.Status, "Nav.Status");
        AddNavButton(PrimaryNavPanel, AppPage.Vault, "Nav.Vault");
        AddNavButton(PrimaryNavPanel, AppPage.Policy, "Nav.Policy");
        AddNavButton(PrimaryNavPanel, AppPage.Presence, "Nav.Presence");
        AddNavButton(PrimaryNavPanel, AppPage.SuperHide, "Nav.SuperHide");
        AddNavButton(PrimaryNavPanel, AppPage.SuperShred, "Nav.SuperShred");
        AddNavButton(PrimaryNavPanel, AppPage.Recovery, "Nav.Recovery");
        AddNavButton(PrimaryNavPanel, AppPage.Logs, "Nav.Logs");
        AddNavButton(SecondaryNavPanel, AppPage.Settings, "Nav.Settings");
        AddNavButton(SecondaryNavPanel, AppPage.About, "Nav.About");
    }

    private void AddNavButton(Panel panel, AppPage page, string key)
    {
        // `Tag` records the page, and the click handler captures `page`, so each button navigates
        // to its own page.
        var button = new Button
        {
            Content = CreateNavContent(page, Text(key)),
            Height = 40,
            Margin = new Thickness(0, 0, 0, 6),
            HorizontalContentAlignment = System.Windows.HorizontalAlignment.Left,
            VerticalContentAlignment = System.Windows.VerticalAlignment.Center,
            Padding = new Thickness(12, 0, 0, 0),
            BorderThickness = new Thickness(0),
            BorderBrush = System.Windows.Media.Brushes.Transparent,
            Background = System.Windows.Media.Brushes.Transparent,
            FocusVisualStyle = null!,
            Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(64, 83, 77)),
            Tag = page
        };
        // Produces ids such as "Swd.Nav.Status" from the enum name, giving each page a stable
        // automation id.
        AutomationProperties.SetAutomationId(button, $"Swd.Nav.{page}");
        AutomationProperties.SetName(button, Text(key));
        button.Template = CreateRoundedButtonTemplate(12);
        button.Click += (_, _) => NavigateTo(page);
        panel.Children.Add(button);
        // The indexer overwrites any existing entry, so a repeated page keeps only its latest
        // button.
        _navButtons[page] = button;
    }

    private static StackPanel CreateNavContent(AppPage page, string text)
    {
        var panel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        // The icon comes first and the label gets a 10-pixel left margin to separate the two.
        panel.Children.Add(CreateNavigationIcon(page));
        panel.Children.Add(new TextBlock
        {
            Text = text,
            Margin = new Thickness(10, 0, 0, 0),
            VerticalAlignment = System.Windows.VerticalAlignment.Center
        });
        return panel;
    }

    private async Task ChangeVaultPasswordAsync(string vaultId, bool fromRecoveryUnlock = false)
    {
        // Looks the vault up again in the current list, so an id that has since vanished gets the
        // selection warning.
        var vault = CurrentVaults().FirstOrDefault(item => item.Id == vaultId);
        if (vault is null)
        {
            SwdMessageDialog.Show(this, Text("Error.Vault.SelectionRequired"), Text("Vault.Title"), MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // The checks run in order: the vault must exist in the list, its file must be present, and
        // it must be opened before a password change is offered.
        if (VaultUiFormatter.IsVaultMissing(vault))
        {
            SwdMessageDialog.Show(this, Text("Error.Vault.FileMissing"), Text("Vault.Title"), MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        if (!VaultUiFormatter.IsVaultOpened(vault))
        {
            SwdMessageDialog.Show(this, Text("Vault.ChangePassword.NotOpened"), Text("Vault.Title"), MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // After a recovery-key unlock the current password is not asked for, because the dialog is
        // told not to require it.
        if (!VaultDialogService.TryPromptChangePassword(
                this,
                Text,
                CreateCommandButtonFromText,
                requireCurrentPassword: !fromRecoveryUnlock,
                out var dialogInput))
        {
            return;
        }

        var currentPassword = dialogInput.CurrentPassword;
        var newPassword = dialogInput.NewPassword;
        var confirmPassword = dialogInput.ConfirmPassword;

        // Whitespace-only values count as empty, so "   " is rejected even if it would meet the
        // length rule.
        if ((!fromRecoveryUnlock && string.IsNullOrWhiteSpace(currentPassword)) ||
            string.IsNullOrWhiteSpace(newPassword))
        {
            SwdMessageDialog.Show(this, Text("Error.Vault.PasswordRequired"), Text("Vault.Title"), MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Only the new password is length-checked. The current password is checked by the service.
        if (newPassword.Length < MinimumVaultPasswordLength)
        {
            SwdMessageDialog.Show(this, Text("Error.Vault.PasswordTooShort"), Text("Vault.Title"), MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Ordinal comparison, so a case-only difference counts as a mismatch.
        if (!string.Equals(newPassword, confirmPassword, StringComparison.Ordinal))
        {
            SwdMessageDialog.Show(this, Text("Error.Vault.PasswordMismatch"), Text("Vault.Title"), MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // The busy state is set only after every validation has passed, so the early returns above
        // need no cleanup.
        _bVaultCommandRunning = true;
        _vaultRunningCommand = "ChangeVaultPassword";
        // Re-renders only while the Vault page is showing, so it displays the busy state during
        // the request.
        if (_currentPage == AppPage.Vault)
        {
            RenderCurrentPage();
        }

        try
        {
            var payload = VaultPayloadBuilder.BuildChangePasswordPayload(
                vault,
                currentPassword,
                newPassword,
                Text("Vault.DefaultName"));

            // The request is sent and its completion awaited through `IpcJobAwaiter`, and the
            // result decides the outcome.
            var response = await IpcJobAwaiter.SendAndAwaitCompletionAsync(
                _ipcClient,
                new IpcRequest { Command = IpcCommands.ChangeVaultPassword, Payload = payload });
            var message = MessageFromResponse(response);
            _lastVaultMessage = message;
            AppendOperationLog(Text("Vault.Title"), message);
            if (!response.Success)
            {
                // Clears the busy state before the modal warning, so the page is not left busy
                // behind the dialog. The finally block calls it again afterwards.
                EndVaultCommandBusy();
                SwdMessageDialog.Show(this, message, Text("Vault.Title"), MessageBoxButton.OK, MessageBoxImage.Warning);
                await LoadStatusAsync(AppPage.Vault);
                return;
            }

            // Copies the updated vault keys into app state before the changed `vaultId` is read
            // for selection.
            ApplyVaultResponsePayload(response);
            if (response.Payload.TryGetValue("vaultId", out var changedVaultId) &&
                !string.IsNullOrWhiteSpace(changedVaultId))
            {
                _selectedVaultId = changedVaultId;
            }

            // The recovery password comes from the sensitive payload, not the ordinary one. When
            // it is missing, the user is only warned and the flow goes on.
            if (response.SensitivePayload.TryGetValue("recoveryPassword", out var recoveryPassword) &&
                !string.IsNullOrWhiteSpace(recoveryPassword))
            {
                // The service is told the recovery key was saved only when the save dialog returns
                // true. Declining leaves that state unconfirmed.
                if (VaultRecoveryKeySaveDialog.Show(this, Text, response, VaultShellOpenService.OpenVaultFileDirectory))
                {
                    var confirmPayload = new Dictionary<string, string>();
                    // `vaultId` is forwarded only if the change response carried it. Otherwise the
                    // confirm request has an empty payload.
                    if (response.Payload.TryGetValue("vaultId", out var confirmVaultId))
                    {
                        confirmPayload["vaultId"] = confirmVaultId;
                    }

                    var confirmResponse = await IpcJobAwaiter.SendAndAwaitCompletionAsync(
                        _ipcClient,
                        new IpcRequest { Command = IpcCommands.ConfirmRecoveryKeySaved, Payload = confirmPayload });
                    var confirmMessage = MessageFromResponse(confirmResponse);
                    _lastVaultMessage = confirmMessage;
                    AppendOperationLog(Text("Vault.Title"), confirmMessage);
                    if (!confirmResponse.Success)
                    {
                        SwdMessageDialog.Show(this, confirmMessage, Text("Vault.Title"), MessageBoxButton.OK, MessageBoxImage.Warning);
                    }
                    else
                    {
                        ApplyVaultResponsePayload(confirmResponse);
                    }
                }
            }
            else
            {
                SwdMessageDialog.Show(this, Text("Vault.Create.RecoveryKeyMissing"), Text("Vault.Create.RecoveryKeyWarning.Title"), MessageBoxButton.OK, MessageBoxImage.Warning);
            }

            // After a recovery-key unlock, the user is offered to enter the now-opened vault.
            if (fromRecoveryUnlock)
            {
                PromptEnterOpenedVault(response);
            }

            // Reloads the Vault page on success, as the failure path does, so the list reflects
            // the new state.
            await LoadStatusAsync(AppPage.Vault);
        }
        finally
        {
            EndVaultCommandBusy();
        }
    }

    private void PromptEnterOpenedVault(IpcResponse response)
    {
        var enter = SwdMessageDialog.Show(
            this,
            Text("Vault.Open.EnterPrompt"),
            Text("Vault.Title"),
            MessageBoxButton.YesNo,
            MessageBoxImage.Information);
        if (enter == MessageBoxResult.Yes)
        {
            // Uses the response's `mountLetter` if that key exists, even when empty. Otherwise it
            // uses the selected vault's letter, or an empty string when nothing is selected.
            var mountLetter = response.Payload.TryGetValue("mountLetter", out var mountedLetter)
                ? mountedLetter
                : SelectedVault()?.MountLetter ?? string.Empty;
            VaultShellOpenService.OpenMountedVaultRoot(mountLetter);
        }
    }

    private async Task ShowUnconfirmedCreatePromptIfNeededAsync()
    {
        // Shows at most once until a successful clear or completion resets the flag. Preview
        // capture never shows it.
        if (_unconfirmedCreatePromptShown || IsPreviewCaptureRequested())
        {
            return;
        }

        // A state issue takes precedence over a pending creation. Resetting the state then
        // switches the page into creation mode with no vault selected.
        if (string.Equals(Value("unconfirmedCreateStateIssue"), "true", StringComparison.OrdinalIgnoreCase))
        {
            // The flag is set before the dialog, so cancelling does not bring the prompt back on
            // the next status load.
            _unconfirmedCreatePromptShown = true;
            var clearStateIssue = SwdMessageDialog.Show(
                this,
                Text("Vault.Create.Unconfirmed.StateIssueMessage"),
                Text("Vault.Create.Unconfirmed.Title"),
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning,
                Text("Vault.Create.Unconfirmed.ResetState"),
                Text("Dialog.Cancel"),
                null);
            if (clearStateIssue != MessageBoxResult.Yes)
            {
                return;
            }

            if (!await ClearUnconfirmedCreateStateAsync())
            {
                return;
            }

            _isCreatingVault = true;
            _selectedVaultId = string.Empty;
            if (_currentPage == AppPage.Vault)
            {
                RenderCurrentPage();
            }

            return;
        }

        if (!string.Equals(Value("unconfirmedCreatePending"), "true", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        _unconfirmedCreatePromptShown = true;
        // For a finalized creation: Yes completes it, No opens the folder, and Cancel ("Later")
        // does nothing.
        if (string.Equals(Value("unconfirmedCreateFinalized"), "true", StringComparison.OrdinalIgnoreCase))
        {
            var finalizedResult = SwdMessageDialog.Show(
                this,
                Text("Vault.Create.Unconfirmed.FinalizedMessage"),
                Text("Vault.Create.Unconfirmed.Title"),
                MessageBoxButton.YesNoCancel,
                MessageBoxImage.Warning,
                Text("Vault.Create.Unconfirmed.Complete"),
                Text("Vault.Create.Unconfirmed.OpenFolder"),
                Text("Vault.Create.Unconfirmed.Later"));
            if (finalizedResult == MessageBoxResult.No)
            {
                OpenUnconfirmedCreateFolder();
                return;
            }

            if (finalizedResult != MessageBoxResult.Yes)
            {
                return;
            }

            await CompleteFinalizedCreateAsync();
            return;
        }

        // For an unfinalized creation: Yes recreates it and No opens the folder. Cancel
        // ("Acknowledge") clears the state without starting a new creation.
        var result = SwdMessageDialog.Show(
            this,
            Text("Vault.Create.Unconfirmed.Message"),
            Text("Vault.Create.Unconfirmed.Title"),
            MessageBoxButton.YesNoCancel,
            MessageBoxImage.Warning,
            Text("Vault.Create.Unconfirmed.Recreate"),
            Text("Vault.Create.Unconfirmed.OpenFolder"),
            Text("Vault.Create.Unconfirmed.Acknowledge"));
        if (result == MessageBoxResult.No)
        {
            OpenUnconfirmedCreateFolder();
            return;
        }
        // Any result other than Yes or Cancel returns here with the state untouched.
        if (result != MessageBoxResult.Yes && result != MessageBoxResult.Cancel)
        {
            return;
        }

        if (!await ClearUnconfirmedCreateStateAsync())
        {
            return;
        }

        // Only Recreate switches into creation mode. Acknowledge just clears the state, and both
        // branches then re-render the Vault page.
        if (result == MessageBoxResult.Yes)
        {
            _isCreatingVault = true;
            _selectedVaultId = string.Empty;
        }

        if (_currentPage == AppPage.Vault)
        {
            RenderCurrentPage();
        }
    }

    private void OpenUnconfirmedCreateFolder()
    {
        // Prefers the temporary path and falls back to the final path. A value of "-" is treated
        // the same as a missing path.
        var path = Value("unconfirmedCreateTempPath");
        if (string.IsNullOrWhiteSpace(path) || path == "-")
        {
            path = Value("unconfirmedCreateFinalPath");
        }

        if (!string.IsNullOrWhiteSpace(path) && path != "-")
        {
            VaultShellOpenService.OpenVaultFileDirectory(path);
        }
    }

    private async Task<bool> ClearUnconfirmedCreateStateAsync()
    {
        // `acknowledgeRisk` is always sent. `vaultId` is added only when the state holds a real
        // id, since "-" counts as none.
        var payload = new Dictionary<string, string>
        {
            ["acknowledgeRisk"] = "true"
        };
        var createVaultId = Value("unconfirmedCreateVaultId");
        if (!string.IsNullOrWhiteSpace(createVaultId) && createVaultId != "-")
        {
            payload["vaultId"] = createVaultId;
        }

        // Uses a plain send, not `IpcJobAwaiter`, so the reply to this request alone decides
        // success.
        var response = await _ipcClient.SendAsync(new IpcRequest
        {
            Command = IpcCommands.AcknowledgeUnconfirmedVaultCreate,
            Payload = payload
        });
        var message = MessageFromResponse(response);
        AppendOperationLog(Text("Vault.Title"), message);
        if (!response.Success)
        {
            SwdMessageDialog.Show(this, message, Text("Vault.Create.Unconfirmed.Title"), MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }

        ApplyVaultResponsePayload(response);
        // Re-arms the prompt, so a later unconfirmed state can be shown again. A failed clear
        // keeps the flag set and the prompt stays suppressed.
        _unconfirmedCreatePromptShown = false;
        return true;
    }

    private async Task CompleteFinalizedCreateAsync()
    {
        var createVaultId = Value("unconfirmedCreateVaultId");
        var payload = new Dictionary<string, string>();
        if (!string.IsNullOrWhiteSpace(createVaultId) && createVaultId != "-")
        {
            payload["vaultId"] = createVaultId;
        }

        // The finalized creation is completed with the same recovery-key-saved confirmation used
        // after a password change.
        var response = await IpcJobAwaiter.SendAndAwaitCompletionAsync(
            _ipcClient,
            new IpcRequest { Command = IpcCommands.ConfirmRecoveryKeySaved, Payload = payload });
        var message = MessageFromResponse(response);
        AppendOperationLog(Text("Vault.Title"), message);
        if (!response.Success)
        {
            SwdMessageDialog.Show(this, message, Text("Vault.Create.Unconfirmed.Title"), MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // On success the page leaves creation mode, drops the cached create page and selects the
        // new vault, setting up its policy scope.
        _isCreatingVault = false;
        _vaultCreatePage = null;
        ApplyVaultResponsePayload(response);
        _unconfirmedCreatePromptShown = false;
        if (response.Payload.TryGetValue("vaultId", out var vaultId) && !string.IsNullOrWhiteSpace(vaultId))
        {
            _selectedVaultId = vaultId;
            EnsureVaultPolicyScope(vaultId);
        }

        if (_currentPage == AppPage.Vault)
        {
            RenderCurrentPage();
        }
    }

    /// <summary>
    /// Matching is exact and case-sensitive, unlike `VaultJobTimeoutFor`, so "openvault" would not
    /// match here.
    /// </summary>
    private static bool RequiresExplicitVaultId(string command)
    {
        return command is "OpenVault" or "OpenVaultWithRecoveryKey" or "ChangeVaultPassword" or "LockVault" or "DismountVault";
    }

    /// <summary>
    /// CreateVault, in any casing, gets 10 minutes; every other command gets 2 minutes. For
    /// example, "createvault" yields 10 minutes and "LockVault" yields 2.
    /// </summary>
    private static TimeSpan VaultJobTimeoutFor(string command)
    {
        return string.Equals(command, "CreateVault", StringComparison.OrdinalIgnoreCase)
            ? TimeSpan.FromMinutes(10)
            : TimeSpan.FromMinutes(2);
    }

    private void ApplyVaultResponsePayload(IpcResponse response)
    {
        // Only these listed keys are copied into app state. Any other payload key is ignored.
        var keys = new[]
        {
            "vaultListJson", "vaultCount", "activeVaultId", "vaultId", "vaultName", "vaultPath", "vaultStatus",
            "vaultSize", "mountLetter", "bitLockerStatus", "mountStatus",
            "unconfirmedCreatePending", "unconfirmedCreateVaultId", "unconfirmedCreateTempPath",
            "unconfirmedCreateFinalPath", "unconfirmedCreateName", "unconfirmedCreateFinalized",
            "unconfirmedCreateStateAvailable", "unconfirmedCreateStateIssue",
            "recoveryKeySavePending", "recoveryKeySavePendingVaultId"
        };

        foreach (var key in keys)
        {
            // Keys missing from this response leave their earlier app-state values untouched, so a
            // partial response never clears a value.
            if (response.Payload.TryGetValue(key, out var value))
            {
                _appState.Set(key, value);
            }
        }
    }

    /// <summary>
    /// Both an empty selection and a selection no longer in the list show the same warning and
    /// return null, so callers only need a null check.
    /// </summary>
    private VaultItem? RequireSelectedVaultForUi()
    {
        if (string.IsNullOrWhiteSpace(_selectedVaultId))
        {
            SwdMessageDialog.Show(this, Text("Error.Vault.SelectionRequired"), Text("Vault.Title"), MessageBoxButton.OK, MessageBoxImage.Warning);
            return null;
        }

        var selected = CurrentVaults().FirstOrDefault(item => item.Id == _selectedVaultId);
        if (selected is null)
        {
            SwdMessageDialog.Show(this, Text("Error.Vault.SelectionRequired"), Text("Vault.Title"), MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        return selected;
    }

    /// <summary>
    /// Matches on either the response code or the message key, so a response carrying only one of
    /// them is still recognized.
    /// </summary>
    private static bool IsMountLetterInUse(IpcResponse response) =>
        string.Equals(response.Code, "SWD_MOUNT_LETTER_IN_USE", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(response.MessageKey, "Vault.MountLetter.InUse", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Only the payload's `openState` value is checked here, compared without regard to case.
    /// </summary>
    private static bool IsVaultAlreadyOpenedResponse(IpcResponse response) =>
        response.Payload.TryGetValue("openState", out var openState) &&
        string.Equals(openState, "AlreadyOpened", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The `openState` payload is checked first. Failing that, the response code or message key can
    /// also mark an unlock failure.
    /// </summary>
    private static bool IsVaultUnlockFailedResponse(IpcResponse response)
    {
        if (response.Payload.TryGetValue("openState", out var openState) &&
            string.Equals(openState, "UnlockFailed", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        return string.Equals(response.Code, "SWD_VAULT_UNLOCK_FAILED", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(response.MessageKey, "Vault.Open.UnlockFailed", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The two license codes, or any message key starting with "License.", mark the response as a
    /// license gate.
    /// </summary>
    private static bool IsLicenseGateResponse(IpcResponse response) =>
        string.Equals(response.Code, "SWD_LICENSE_PRO_REQUIRED", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(response.Code, "SWD_LICENSE_FREE_VAULT_SIZE_LIMIT", StringComparison.OrdinalIgnoreCase) ||
        response.MessageKey.StartsWith("License.", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// All user-facing vault messages come from this formatter, localized with the current i18n
    /// service.
    /// </summary>
    private string MessageFromResponse(IpcResponse response)
    {
        return UserFacingErrorFormatter.Format(_i18n, response);
    }
}
