/*
 * Controls the background service and the vision presence agent, handles tray and close behaviour,
 * and routes page navigation for the main window. Health and license checks read raw strings from
 * the app state through Value. Start and repair actions disable their source button, run the
 * bootstrapper or an IPC request, show the localized result and then refresh health or the current
 * page. Closing is intercepted: an unconfirmed close hides the window to the tray, and a running
 * vault command blocks exit, except during a preview capture. Navigation confirms leaving a
 * running shred or unsaved changes, refreshes the needed state and then rebuilds the page.
 */
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using SuperWatchDog.Licensing;
using SuperWatchDog.Shared.Ipc;
using SuperWatchDog.UI.Services;

namespace SuperWatchDog.UI.Views;

public partial class MainWindow
{
    /// <summary>
    /// Runs only when SWD_UI_CAPTURE_OUTPUT names a path. It renders either the main window or one
    /// preview dialog to a PNG file, then closes the main window. While SWD_UI_PREVIEW_HOLD_OPEN is
    /// "1", each call returns before the completion flag is set, so no capture is taken.
    /// </summary>
    private async Task CapturePreviewWindowIfRequestedAsync()
    {
        var outputPath = Environment.GetEnvironmentVariable("SWD_UI_CAPTURE_OUTPUT");
        if (_bPreviewCaptureCompleted || string.IsNullOrWhiteSpace(outputPath))
        {
            return;
        }

        if (string.Equals(Environment.GetEnvironmentVariable("SWD_UI_PREVIEW_HOLD_OPEN"), "1", StringComparison.Ordinal))
        {
            return;
        }

        // The flag is set before the first await, so a second call made during the waits below
        // returns at once and cannot start another capture.
        _bPreviewCaptureCompleted = true;

        // The filled-vault preview takes precedence over the Logs page choice. NavigateTo is async
        // void and is not awaited, so the direct RenderCurrentPage call draws the selected page
        // without waiting for its refresh.
        if (string.Equals(Environment.GetEnvironmentVariable("SWD_UI_PREVIEW_FILLED_VAULT"), "1", StringComparison.Ordinal))
        {
            NavigateTo(AppPage.Vault);
            RenderCurrentPage();
        }
        else if (string.Equals(Environment.GetEnvironmentVariable("SWD_UI_PREVIEW_PAGE"), "Logs", StringComparison.OrdinalIgnoreCase))
        {
            NavigateTo(AppPage.Logs);
            RenderCurrentPage();
        }

        // Defaults to the main window. A recognised SWD_UI_PREVIEW_DIALOG value replaces it with a
        // dialog owned by this window. Unknown values fall through, and the main window is
        // captured.
        Window captureWindow = this;
        var sDialogPreview = Environment.GetEnvironmentVariable("SWD_UI_PREVIEW_DIALOG");
        if (string.Equals(sDialogPreview, "ProUpgrade", StringComparison.OrdinalIgnoreCase))
        {
            captureWindow = new ProUpgradeDialog(this, Text, IsServicePro(), Value("machineHash"));
            captureWindow.Show();
        }
        else if (string.Equals(sDialogPreview, "MessageWarning", StringComparison.OrdinalIgnoreCase))
        {
            captureWindow = SwdMessageDialog.CreatePreviewWindow(
                this,
                Text("Logs.Clear.Confirm.Message"),
                Text("Logs.Clear.Confirm.Title"),
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);
            captureWindow.Show();
        }
        else if (string.Equals(sDialogPreview, "VisionDetectionHelp", StringComparison.OrdinalIgnoreCase))
        {
            captureWindow = new VisionDetectionHelpDialog(this, Text);
            captureWindow.Show();
        }
        else if (string.Equals(sDialogPreview, "TriggerGuide", StringComparison.OrdinalIgnoreCase))
        {
            captureWindow = new TriggerMethodGuideDialog(this, Text);
            captureWindow.Show();
        }

        captureWindow.Activate();
        captureWindow.UpdateLayout();

        // Two empty dispatcher operations, queued first at Render and then at ContextIdle
        // priority, let pending layout and rendering work run before the bitmap is taken. The
        // fixed delay then adds more settling time.
        await Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.Render);
        await Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.ContextIdle);
        captureWindow.UpdateLayout();
        await Task.Delay(1200);

        // GetFullPath resolves a relative path against the current directory. The parent directory
        // is created only when the path has one.
        var outputFullPath = Path.GetFullPath(outputPath);
        var outputDirectory = Path.GetDirectoryName(outputFullPath);
        if (!string.IsNullOrWhiteSpace(outputDirectory))
        {
            Directory.CreateDirectory(outputDirectory);
        }

        // Pixel size is the window's device-independent size times the DPI scale. For example, an
        // 800x600 window at 150% scaling gives a 1200x900 bitmap at 144 DPI. Math.Max keeps a
        // zero-sized window from producing a zero-dimension bitmap.
        var dpi = VisualTreeHelper.GetDpi(captureWindow);
        var pixelWidth = Math.Max(1, (int)Math.Round(captureWindow.ActualWidth * dpi.DpiScaleX));
        var pixelHeight = Math.Max(1, (int)Math.Round(captureWindow.ActualHeight * dpi.DpiScaleY));
        var renderTarget = new System.Windows.Media.Imaging.RenderTargetBitmap(
            pixelWidth,
            pixelHeight,
            96 * dpi.DpiScaleX,
            96 * dpi.DpiScaleY,
            PixelFormats.Pbgra32);
        renderTarget.Render(captureWindow);

        var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
        encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(renderTarget));
        // File.Create replaces any existing file at the output path.
        await using (var stream = File.Create(outputFullPath))
        {
            encoder.Save(stream);
        }

        // Only a separate dialog is closed here. The main window's Close goes through OnClosing
        // and OnClosed, which let it close and shut down the application when a preview capture is
        // requested.
        if (!ReferenceEquals(captureWindow, this))
        {
            captureWindow.Close();
        }

        Close();
    }

    /// <summary>
    /// _appState receives IsServiceStartRequired as a delegate and returns whether the service
    /// needs starting. A needed service start wins over presence repair.
    /// IsPresenceServiceRepairRequired also returns false in that case, so only one set of texts is
    /// written. The shared button's label matches the action its click handler will take. When
    /// neither applies, the old texts stay but are collapsed.
    /// </summary>
    private void ApplyLocalizedStateText()
    {
        var bServiceStartRequired = _appState.ApplyLocalizedStateText(IsServiceStartRequired);
        var bPresenceRepairRequired = IsPresenceServiceRepairRequired();
        if (bServiceStartRequired)
        {
            ServiceBadgeText.Text = Text("Status.Service.Badge");
            ServiceNoticeText.Text = Text("Status.Service.Notice");
            StartServiceButton.Content = Text("Service.Action.Start");
        }
        else if (bPresenceRepairRequired)
        {
            ServiceBadgeText.Text = Text("Status.PresenceService.Badge");
            ServiceNoticeText.Text = string.Equals(Value("visionAgentInstalled"), "true", StringComparison.OrdinalIgnoreCase)
                ? Text("Status.PresenceService.NotRunning")
                : Text("Status.PresenceService.NotInstalled");
            StartServiceButton.Content = Text("PresenceService.Action.Repair");
        }

        var bShowServiceNotice = bServiceStartRequired || bPresenceRepairRequired;
        ServiceBadgeText.Visibility = bShowServiceNotice
            ? Visibility.Visible
            : Visibility.Collapsed;
        ServiceNoticeBorder.Visibility = bShowServiceNotice
            ? Visibility.Visible
            : Visibility.Collapsed;
        ApplyEditionBadge();
    }

    private string CurrentLanguageSetting() => _i18n.ConfiguredCultureName;

    /// <summary>
    /// The normalized culture is saved before it is applied. Shell text, navigation, state text and
    /// the current page are then rebuilt in that order, so every visible string uses the new
    /// culture.
    /// </summary>
    private void ApplyLanguageSetting(string cultureName)
    {
        var normalized = I18nService.NormalizeCultureName(cultureName);
        SaveSetting(UiLanguageSettingKey, normalized);
        _i18n.SetCulture(normalized);
        ApplyShellText();
        BuildNavigation();
        ApplyLocalizedStateText();
        RenderCurrentPage();
    }

    /// <summary>
    /// Service health is read again at click time, using the same precedence as
    /// ApplyLocalizedStateText: start the service first, otherwise repair the presence agent. If
    /// neither applies any more, the click does nothing.
    /// </summary>
    private async void StartServiceButton_OnClick(object sender, RoutedEventArgs e)
    {
        if (IsServiceStartRequired(Value("serviceHealth")))
        {
            await StartServiceFromUiAsync(StartServiceButton);
            return;
        }

        if (IsPresenceServiceRepairRequired())
        {
            await RepairPresenceServiceFromUiAsync(StartServiceButton);
        }
    }

    /// <summary>
    /// Any value other than "Running", compared case-insensitively, counts as needing a start. That
    /// includes an empty string and "Unknown".
    /// </summary>
    internal static bool IsServiceStartRequired(string serviceHealth) =>
        !string.Equals(serviceHealth, "Running", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Repair applies only when the service is running and the vision agent is required. It is then
    /// needed if the protection state is AgentUnavailable or the agent is not reported as running.
    /// For example, required "true" with visionAgentRunning "false" gives true whatever the state.
    /// </summary>
    private bool IsPresenceServiceRepairRequired()
    {
        if (IsServiceStartRequired(Value("serviceHealth")))
        {
            return false;
        }

        if (!string.Equals(Value("visionAgentRequired"), "true", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        return string.Equals(Value("visionProtectionState"), "AgentUnavailable", StringComparison.OrdinalIgnoreCase)
            || !string.Equals(Value("visionAgentRunning"), "true", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Unlike the repair check, this also flags CameraUnavailable and ignores visionAgentRunning.
    /// For example, CameraUnavailable with the agent running needs attention but not repair.
    /// </summary>
    private bool IsVisionProtectionAttentionRequired()
    {
        if (IsServiceStartRequired(Value("serviceHealth")))
        {
            return false;
        }

        if (!string.Equals(Value("visionAgentRequired"), "true", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        return string.Equals(Value("visionProtectionState"), "AgentUnavailable", StringComparison.OrdinalIgnoreCase)
            || string.Equals(Value("visionProtectionState"), "CameraUnavailable", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// sourceButton is null when called from the tray or settings. Otherwise the button stays
    /// disabled until the finally block, so a second click cannot start another attempt while one
    /// is in progress.
    /// </summary>
    private async Task StartServiceFromUiAsync(Button? sourceButton)
    {
        if (sourceButton != null)
        {
            sourceButton.IsEnabled = false;
        }

        try
        {
            var result = await _serviceBootstrapper.EnsureStartedAsync();
            SwdMessageDialog.Show(
                this,
                Text(result.MessageKey),
                Text("Service.Action.Start"),
                MessageBoxButton.OK,
                result.Success ? MessageBoxImage.Information : MessageBoxImage.Warning);

            // On success, the current page gets a full recovery refresh instead of only a health
            // update.
            if (result.Success)
            {
                await RefreshCurrentPageAfterServiceRecoveryAsync();
            }
            else
            {
                // On failure the refresh is forced, so it waits for a health check already running;
                // the exception path below does not force it.
                await RefreshServiceHealthAsync(true);
            }
        }
        catch (Exception ex)
        {
            // Any exception from the bootstrapper or the dialog is logged with its message, shown
            // as a generic failure, and followed by an unforced health refresh.
            LocalOperationLog.AppendEvent(
                category: "Service",
                eventName: "Service.Start.Failed",
                messageKey: "Logs.EventDetail.ServiceRepairFailed",
                level: "Warning",
                technicalDetail: ex.Message);
            SwdMessageDialog.Show(
                this,
                Text("Service.Start.Failed"),
                Text("Service.Action.Start"),
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            await RefreshServiceHealthAsync(false);
        }
        finally
        {
            if (sourceButton != null)
            {
                sourceButton.IsEnabled = true;
            }
        }
    }

    /// <summary>
    /// The current page is passed as a getter, so CurrentPageRecoveryRefresh reads it when it runs
    /// rather than when this call is made.
    /// </summary>
    private async Task RefreshCurrentPageAfterServiceRecoveryAsync() =>
        await CurrentPageRecoveryRefresh.ExecuteAsync(() => _currentPage, RefreshVaultStatusAndPolicySnapshotAndRenderAsync);

    /// <summary>
    /// Skipped for preview captures, so a capture run does not start the service. The bootstrapper
    /// result is ignored here; the health refresh that follows updates the displayed state.
    /// </summary>
    private async Task EnsureBackgroundProtectionAtStartupAsync()
    {
        if (IsPreviewCaptureRequested())
        {
            return;
        }

        await _serviceBootstrapper.EnsureStartedAsync();
        await RefreshServiceHealthAsync();
    }

    /// <summary>
    /// The auto-start setting is written first. When enabling and the service fails to start, it is
    /// set back to disabled and false is returned. Disabling does not stop the service. Only the
    /// listed exception types are caught; others reach the caller. True means the requested setting
    /// was applied.
    /// </summary>
    private async Task<bool> ApplyAutoStartSettingAsync(bool enabled)
    {
        try
        {
            _autoStartSettingsService.SetEnabled(enabled);
            if (enabled)
            {
                var result = await _serviceBootstrapper.EnsureStartedAsync();
                if (!result.Success)
                {
                    _autoStartSettingsService.SetEnabled(false);
                    SwdMessageDialog.Show(
                        this,
                        Text(result.MessageKey),
                        Text("Settings.Startup"),
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return false;
                }
            }

            await RefreshServiceHealthAsync();
            SwdMessageDialog.Show(
                this,
                Text(enabled ? "Settings.Startup.Enabled" : "Settings.Startup.Disabled"),
                Text("Settings.Startup"),
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException or System.Security.SecurityException)
        {
            LocalOperationLog.AppendEvent(
                category: "Settings",
                eventName: "Settings.Startup.Failed",
                messageKey: "Logs.EventDetail.StartupSettingFailed",
                level: "Warning",
                technicalDetail: ex.Message);
            SwdMessageDialog.Show(
                this,
                Text("Settings.Startup.Failed"),
                Text("Settings.Startup"),
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return false;
        }
    }

    /// <summary>
    /// The service is handled first. The agent is repaired only when it is installed but not
    /// running. Unlike IsPresenceServiceRepairRequired, this does not check visionAgentRequired.
    /// When nothing needs repair, the method only refreshes health.
    /// </summary>
    private async Task RepairSettingsComponentsAsync()
    {
        if (IsServiceStartRequired(Value("serviceHealth")))
        {
            await StartServiceFromUiAsync(null);
            return;
        }

        if (string.Equals(Value("visionAgentInstalled"), "true", StringComparison.OrdinalIgnoreCase)
            && !string.Equals(Value("visionAgentRunning"), "true", StringComparison.OrdinalIgnoreCase))
        {
            await RepairPresenceServiceFromUiAsync(null);
            return;
        }

        await RefreshServiceHealthAsync();
    }

    private async Task ExecuteManualProtectionFromTrayAsync() =>
        await ExecuteManualProtectionTriggerAsync();

    private async Task StartBackgroundProtectionFromTrayAsync()
    {
        await StartServiceFromUiAsync(null);
    }

    /// <summary>
    /// Nothing is sent unless the user answers Yes. The StopService request carries the consent
    /// flags in its payload. Health is refreshed afterwards whether or not the stop succeeded.
    /// </summary>
    private async Task StopBackgroundProtectionFromTrayAsync()
    {
        var confirm = SwdMessageDialog.Show(
            this,
            Text("Tray.Background.Stop.Confirm"),
            Text("Tray.Background.Stop"),
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);
        if (confirm != MessageBoxResult.Yes)
        {
            return;
        }

        var response = await _ipcClient.SendAsync(new IpcRequest
        {
            Command = IpcCommands.StopService,
            Payload = new Dictionary<string, string>
            {
                ["scmConsent"] = "true",
                ["operatorAcknowledgedRisk"] = "true"
            }
        });

        SwdMessageDialog.Show(
            this,
            MessageFromResponse(response),
            Text("Tray.Background.Stop"),
            MessageBoxButton.OK,
            response.Success ? MessageBoxImage.Information : MessageBoxImage.Warning);
        await RefreshServiceHealthAsync();
    }

    private async Task RepairBackgroundProtectionFromTrayAsync()
    {
        await StartServiceFromUiAsync(null);
    }

    /// <summary>
    /// Maps health to one of three fixed codes. "Running" gives Running, "Unavailable" or
    /// "NotRunning" gives Stopped, and anything else, including empty, gives Unknown. Input is
    /// compared case-insensitively; ConfirmExitFromTray compares the output ordinally.
    /// </summary>
    private string TrayBackgroundProtectionStatusCode()
    {
        var serviceHealth = Value("serviceHealth");
        if (string.Equals(serviceHealth, "Running", StringComparison.OrdinalIgnoreCase))
        {
            return "Running";
        }

        if (string.Equals(serviceHealth, "Unavailable", StringComparison.OrdinalIgnoreCase)
            || string.Equals(serviceHealth, "NotRunning", StringComparison.OrdinalIgnoreCase))
        {
            return "Stopped";
        }

        return "Unknown";
    }

    /// <summary>
    /// When the agent is not installed, a warning is shown and the finally block still re-enables
    /// the button. There is no catch, so an IPC exception reaches the caller after the button is
    /// re-enabled.
    /// </summary>
    private async Task RepairPresenceServiceFromUiAsync(Button? sourceButton)
    {
        if (sourceButton != null)
        {
            sourceButton.IsEnabled = false;
        }

        try
        {
            if (!string.Equals(Value("visionAgentInstalled"), "true", StringComparison.OrdinalIgnoreCase))
            {
                SwdMessageDialog.Show(
                    this,
                    Text("PresenceService.Repair.NotInstalled"),
                    Text("PresenceService.Action.Repair"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            var response = await IpcJobAwaiter.SendAndAwaitCompletionAsync(
                _ipcClient,
                new IpcRequest { Command = IpcCommands.EnsureVisionAgentRunning });
            SwdMessageDialog.Show(
                this,
                MessageFromResponse(response),
                Text("PresenceService.Action.Repair"),
                MessageBoxButton.OK,
                response.Success ? MessageBoxImage.Information : MessageBoxImage.Warning);
            // A failed repair forces the health refresh, as the failed service start does.
            if (response.Success)
            {
                await RefreshCurrentPageAfterServiceRecoveryAsync();
            }
            else
            {
                await RefreshServiceHealthAsync(true);
            }
        }
        finally
        {
            if (sourceButton != null)
            {
                sourceButton.IsEnabled = true;
            }
        }
    }

    private void MinimizeButton_OnClick(object sender, RoutedEventArgs e)
    {
        WindowState = WindowState.Minimized;
    }

    /// <summary>
    /// The close button never closes the window; it only hides it to the tray.
    /// </summary>
    private void CloseButton_OnClick(object sender, RoutedEventArgs e)
    {
        HideToTray();
    }

    /// <summary>
    /// The taskbar entry is restored and a minimized window is brought back to normal before
    /// activation. The health timer interval is recomputed after the visibility change.
    /// </summary>
    private void ShowMainWindowFromTray()
    {
        ShowInTaskbar = true;
        Show();
        if (WindowState == WindowState.Minimized)
        {
            WindowState = WindowState.Normal;
        }

        Activate();
        UpdateServiceHealthTimerInterval();
    }

    /// <summary>
    /// The timer interval is recomputed after hiding, and the tray balloon tells the user the app
    /// is still running.
    /// </summary>
    private void HideToTray()
    {
        Hide();
        UpdateServiceHealthTimerInterval();
        _trayIconService.ShowInfo(Text("App.Title"), Text("Tray.HiddenToTray"));
    }

    /// <summary>
    /// Exit is refused while a vault command runs. On Yes, a running shred is stopped first. If
    /// background protection is not Running (Stopped or Unknown), the app exits without contacting
    /// the service. Otherwise the service must stop successfully, or exit is cancelled.
    /// _bExitConfirmed is what lets OnClosing pass the close through.
    /// </summary>
    private async Task<bool> ConfirmExitFromTray()
    {
        if (IsExitBlockedByVaultCommand())
        {
            ShowVaultCommandExitBlockedMessage();
            return false;
        }

        // The policy cached in the UI chooses the wording. A running shred adds a second paragraph
        // to the message.
        var bUserSessionActions = CachedPolicyRequiresTrayUserSessionActions();
        var sMessageKey = bUserSessionActions ? "Tray.ExitConfirm.UserSessionActionMessage" : "Tray.ExitConfirm.Message";
        var page = ContentPanel.Children.OfType<SuperShredPage>().FirstOrDefault();
        var sMessage = Text(sMessageKey);
        if (page?.IsRunning == true)
        {
            sMessage = sMessage + Environment.NewLine + Environment.NewLine + Text("SuperShred.Exit.Message");
        }

        var result = SwdMessageDialog.Show(
            this,
            sMessage,
            Text("Tray.ExitConfirm.Title"),
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);
        if (result == MessageBoxResult.Yes)
        {
            if (page?.IsRunning == true)
            {
                await page.StopAsync();
            }

            if (!string.Equals(TrayBackgroundProtectionStatusCode(), "Running", StringComparison.Ordinal))
            {
                _bExitConfirmed = true;
                return true;
            }

            var response = await _ipcClient.SendAsync(new IpcRequest
            {
                Command = IpcCommands.StopService,
                Payload = new Dictionary<string, string>
                {
                    ["scmConsent"] = "true",
                    ["operatorAcknowledgedRisk"] = "true"
                }
            });
            if (!response.Success)
            {
                SwdMessageDialog.Show(
                    this,
                    MessageFromResponse(response),
                    Text("Tray.ExitConfirm.Title"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                await RefreshServiceHealthAsync(false);
                return false;
            }

            _bExitConfirmed = true;
            return true;
        }

        return false;
    }

    /// <summary>
    /// The checks run in this order. The vault block applies even after exit was confirmed. Then
    /// any close not confirmed, including system close commands, becomes hide-to-tray. A preview
    /// capture bypasses both.
    /// </summary>
    protected override void OnClosing(CancelEventArgs e)
    {
        if (IsExitBlockedByVaultCommand())
        {
            e.Cancel = true;
            // WPF opens no window owned by one that is still closing, so the message waits until
            // the close has been refused.
            Dispatcher.BeginInvoke(ShowVaultCommandExitBlockedMessage);
            return;
        }

        if (!_bExitConfirmed && !IsPreviewCaptureRequested())
        {
            e.Cancel = true;
            HideToTray();
            return;
        }

        base.OnClosing(e);
    }

    /// <summary>
    /// A preview capture overrides the vault block, so capture runs can always close.
    /// </summary>
    private bool IsExitBlockedByVaultCommand() => _bVaultCommandRunning && !IsPreviewCaptureRequested();

    /// <summary>
    /// The window is brought back from the tray first, so the message has a visible owner.
    /// </summary>
    private void ShowVaultCommandExitBlockedMessage()
    {
        ShowMainWindowFromTray();
        SwdMessageDialog.Show(
            this,
            Text("Tray.ExitBlocked.VaultCommandRunning"),
            Text("Tray.ExitConfirm.Title"),
            MessageBoxButton.OK,
            MessageBoxImage.Information);
    }

    /// <summary>
    /// Timers are stopped before the services they drive are disposed, then base.OnClosed runs. The
    /// application is shut down explicitly when the exit was confirmed or a preview capture ran.
    /// </summary>
    protected override void OnClosed(EventArgs e)
    {
        _serviceHealthTimer.Stop();
        _pendingProtectionReconcileTimer.Stop();
        _pendingProtectionNotifyServer.Dispose();
        _pendingProtectionWindow?.Close();
        _userIdleMonitorService.Dispose();
        _presenceMonitorService.Dispose();
        _updateCoordinator.Dispose();
        _trayIconService.Dispose();
        base.OnClosed(e);

        if (_bExitConfirmed || IsPreviewCaptureRequested())
        {
            System.Windows.Application.Current.Shutdown();
        }
    }

    private Task ShowUpdateCenterAsync() => _updateCoordinator.ShowAndCheckAsync();

    /// <summary>
    /// DragMove is called only while the left button is still pressed, because it requires the
    /// button to be down.
    /// </summary>
    private void TitleBar_OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ButtonState == MouseButtonState.Pressed)
        {
            DragMove();
        }
    }

    /// <summary>
    /// Fire-and-forget. A navigation requested while another is pending is dropped, not queued. The
    /// current page is ignored only once content is rendered, so an empty panel can still render
    /// it. The flag is cleared in finally, including when the user cancels.
    /// </summary>
    private async void NavigateTo(AppPage page, bool statusAlreadyRefreshed = false)
    {
        if (_isNavigationPending || (page == _currentPage && ContentPanel.Children.Count > 0))
        {
            return;
        }

        _isNavigationPending = true;
        try
        {
            var allowNavigation = await ConfirmNavigationAwayAsync();
            if (!allowNavigation)
            {
                return;
            }

            await NavigateToCoreAsync(page, statusAlreadyRefreshed);
        }
        finally
        {
            _isNavigationPending = false;
        }
    }

    /// <summary>
    /// A running shred is stopped on Yes; any other answer keeps the user on the page. Unsaved
    /// changes: Yes leaves only if SaveChangesAsync returns true, No discards, and Cancel or
    /// closing the dialog stays. The shred is stopped before the unsaved-changes prompt, so
    /// cancelling there still leaves it stopped.
    /// </summary>
    private async Task<bool> ConfirmNavigationAwayAsync()
    {
        var page = ContentPanel.Children.OfType<SuperShredPage>().FirstOrDefault();
        if (page?.IsRunning == true)
        {
            var result = SwdMessageDialog.Show(
                this,
                Text("SuperShred.Navigation.Message"),
                Text("SuperShred.Navigation.Title"),
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning,
                Text("SuperShred.Navigation.Primary"),
                Text("SuperShred.Navigation.Secondary"));
            if (result != MessageBoxResult.Yes)
            {
                return false;
            }

            await page.StopAsync();
        }

        var unsavedChangesPage = ContentPanel.Children
            .OfType<IUnsavedChangesPage>()
            .FirstOrDefault();
        if (unsavedChangesPage is not { HasUnsavedChanges: true })
        {
            return true;
        }

        var unsavedChangesResult = SwdMessageDialog.Show(
            this,
            Text("Navigation.UnsavedChanges.Message"),
            Text("Navigation.UnsavedChanges.Title"),
            MessageBoxButton.YesNoCancel,
            MessageBoxImage.Warning,
            Text("Navigation.UnsavedChanges.SaveAndLeave"),
            Text("Navigation.UnsavedChanges.Discard"),
            Text("Dialog.Cancel"));
        return unsavedChangesResult switch
        {
            MessageBoxResult.Yes => await unsavedChangesPage.SaveChangesAsync(),
            MessageBoxResult.No => true,
            _ => false
        };
    }

    /// <summary>
    /// _currentPage and the highlight change before any await, so the selection shows while the
    /// refresh runs. For Status and Vault, statusAlreadyRefreshed skips the vault status fetch and
    /// refreshes only the policy snapshot. Presence and Settings refresh service health first.
    /// Other pages render immediately.
    /// </summary>
    private async Task NavigateToCoreAsync(AppPage page, bool statusAlreadyRefreshed)
    {
        _currentPage = page;
        UpdateNavigationState();
        switch (page)
        {
            case AppPage.Status or AppPage.Vault:
                await (statusAlreadyRefreshed
                    ? RefreshProtectionPolicySnapshotAndRenderAsync(page)
                    : RefreshVaultStatusAndPolicySnapshotAndRenderAsync(page));
                break;
            case AppPage.Presence or AppPage.Settings:
                await RefreshServiceStateAndRenderAsync(page);
                break;
            default:
                RenderCurrentPage();
                break;
        }
    }

    /// <summary>
    /// The page is rendered only if _currentPage still matches after the forced health refresh, so
    /// a stale page is not drawn over a newer one.
    /// </summary>
    private async Task RefreshServiceStateAndRenderAsync(AppPage page)
    {
        await RefreshServiceHealthAsync(true);
        if (_currentPage == page)
        {
            RenderCurrentPage();
        }
    }

    private void NavigateToLicenseSettings() => NavigateTo(AppPage.Settings);

    /// <summary>
    /// Requires licenseIsPro "true", then looks the feature up in the comma-separated
    /// licenseFeatures list. Entries are trimmed, empty ones are dropped, and matching is ordinal.
    /// For example, "multiVault, superHide" grants MultiVault and SuperHide but not AdvancedLog. An
    /// unmapped feature maps to an empty string, which never matches because empty entries are
    /// removed.
    /// </summary>
    private bool HasServiceLicenseFeature(LicenseFeature feature)
    {
        if (!string.Equals(Value("licenseIsPro"), "true", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        var featureName = feature switch
        {
            LicenseFeature.MultiVault => "multiVault",
            LicenseFeature.MultiTrustedDevice => "multiTrustedDevice",
            LicenseFeature.BluetoothTrigger => "bluetoothTrigger",
            LicenseFeature.PresenceDetection => "presenceDetection",
            LicenseFeature.GestureTrigger => "gestureTrigger",
            LicenseFeature.AdvancedPolicy => "advancedPolicy",
            LicenseFeature.SuperHide => "superHide",
            LicenseFeature.AdvancedLog => "advancedLog",
            LicenseFeature.ConfigExport => "configExport",
            _ => string.Empty
        };
        return Value("licenseFeatures")
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Contains(featureName, StringComparer.Ordinal);
    }

    /// <summary>
    /// New brushes are created on each call. The selected button gets a light green background,
    /// green text and semibold weight; the others get a transparent background and grey text.
    /// </summary>
    private void UpdateNavigationState()
    {
        foreach (var pair in _navButtons)
        {
            var selected = pair.Key == _currentPage;
            pair.Value.Background = selected
                ? new SolidColorBrush(Color.FromRgb(234, 246, 239))
                : Brushes.Transparent;
            pair.Value.Foreground = selected
                ? new SolidColorBrush(Color.FromRgb(31, 183, 101))
                : new SolidColorBrush(Color.FromRgb(64, 83, 77));
            pair.Value.FontWeight = selected ? FontWeights.SemiBold : FontWeights.Normal;
            UpdateNavContentVisualState(pair.Value.Content, selected);
        }
    }

    /// <summary>
    /// Only StackPanel content is styled, and only its Image and TextBlock children. Unselected
    /// icons are dimmed to 0.82 opacity. Any other content is left unchanged.
    /// </summary>
    private static void UpdateNavContentVisualState(object? content, bool bSelected)
    {
        if (content is not StackPanel panel)
        {
            return;
        }

        foreach (var child in panel.Children)
        {
            if (child is Image image)
            {
                image.Opacity = bSelected ? 1.0 : 0.82;
            }

            if (child is TextBlock text)
            {
                text.Foreground = bSelected
                    ? new SolidColorBrush(Color.FromRgb(31, 183, 101))
                    : new SolidColorBrush(Color.FromRgb(64, 83, 77));
            }
        }
    }

    /// <summary>
    /// The panel is cleared first, so every call rebuilds the page from scratch. The shared header
    /// is hidden only on Status. A page with no case here leaves the panel empty. The text fallback
    /// runs after the page is built.
    /// </summary>
    private void RenderCurrentPage()
    {
        ContentPanel.Children.Clear();
        PageHeaderPanel.Visibility = _currentPage == AppPage.Status
            ? Visibility.Collapsed
            : Visibility.Visible;

        switch (_currentPage)
        {
            case AppPage.Status:
                RenderStatusPage();
                break;
            case AppPage.Vault:
                RenderVaultPage();
                break;
            case AppPage.SuperHide:
                RenderSuperHidePage();
                break;
            case AppPage.SuperShred:
                RenderSuperShredPage();
                break;
            case AppPage.Policy:
                RenderPolicyPage();
                break;
            case AppPage.Presence:
                RenderPresencePage();
                break;
            case AppPage.Recovery:
                RenderSuperRecoveryPage();
                break;
            case AppPage.Logs:
                RenderLogsPage();
                break;
            case AppPage.Settings:
                RenderSettingsPage();
                break;
            case AppPage.About:
                RenderAboutPage();
                break;
        }

        ApplyEnglishVisibleTextFallback();
    }

    private void SetPageHeader(string titleKey, string subtitleKey)
    {
        PageTitleText.Text = Text(titleKey);
        PageSubtitleText.Text = Text(subtitleKey);
    }

    /// <summary>
    /// Every state check in this file goes through Value and compares its raw strings. DisplayValue
    /// returns the formatted form for display.
    /// </summary>
    private string Value(string key) => _appState.Value(key);

    private string DisplayValue(string key) => _appState.DisplayValue(key);

    private string Text(string key) => _i18n.GetString(key);

    /// <summary>
    /// The fallback is applied now and again at ContextIdle priority, so text set after this call,
    /// once pending work finishes, is covered as well.
    /// </summary>
    private void ApplyEnglishVisibleTextFallback()
    {
        LocalizedVisibleText.Apply(this, _i18n);
        Dispatcher.BeginInvoke(
            () => LocalizedVisibleText.Apply(this, _i18n),
            System.Windows.Threading.DispatcherPriority.ContextIdle);
    }
}
