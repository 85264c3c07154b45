/*
 * Keeps the main window's service status, tray warnings and pending protection events current, and
 * can swap in fixed sample state for preview captures. A health timer drives
 * RefreshServiceHealthAsync, which queries status over IPC, copies fields into _appState,
 * re-renders the page only when values it shows change, and raises tray warnings that are
 * deduplicated through remembered issue keys. A notify server event and a reconcile timer both run
 * ReconcilePendingProtectionAsync, which closes, refreshes or opens a countdown window, or
 * executes protection at once. Cancel and execute share _pendingProtectionActionEventId and
 * _pendingProtectionPayload with that window. Setting the preview environment variables replaces
 * real state with samples and makes polling, reconciling and the tray notifications return early.
 */
using Microsoft.Win32;
using SuperWatchDog.Shared.Ipc;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Markup;
using System.Windows.Threading;

namespace SuperWatchDog.UI.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// A null targetPage re-renders the current page without navigating, while the default
    /// navigates to Status; a preview capture overrides either choice with the page named by
    /// SWD_UI_PREVIEW_PAGE.
    /// </summary>
    private async Task LoadStatusAsync(AppPage? targetPage = AppPage.Status)
    {
        // The vault result is applied only when the query service reports it as current, so a
        // result it rejects leaves _appState.Payload and _vaultStatusAvailable as they were.
        var vaultStatus = await _vaultStatusQueryService.QueryAsync(CancellationToken.None);
        if (_vaultStatusQueryService.IsCurrent(vaultStatus))
        {
            _appState.Payload = vaultStatus.Payload;
            _vaultStatusAvailable = vaultStatus.IsAvailable;
            NotifyVaultProtectionLimitIfNeeded();
        }
        // Preview sample values are written after the real payload so they override it, and the
        // localized text is derived afterwards from the final state.
        ApplyPreviewStateForScreenshot();
        ApplyLocalizedStateText();
        if (IsPreviewCaptureRequested())
        {
            targetPage = PreviewCapturePage();
        }
        if (targetPage.HasValue)
        {
            NavigateTo(targetPage.Value, true);
        }
        else
        {
            RenderCurrentPage();
        }
        // The unconfirmed create prompt and the preview capture both wait until the page has been
        // rendered, so the capture includes the navigated page.
        await ShowUnconfirmedCreatePromptIfNeededAsync();
        await CapturePreviewWindowIfRequestedAsync();
    }

    /// <summary>
    /// Each call attaches new handlers to the timer and window events, so calling it twice would
    /// refresh and re-evaluate the interval twice per event.
    /// </summary>
    private void ConfigureServiceHealthMonitor()
    {

        _serviceHealthTimer.Interval = ServiceHealthActiveInterval;
        _serviceHealthTimer.Tick += async (_, _) =>
        {
            await RefreshServiceHealthAsync();
        };
        // Focus, minimize and visibility changes all move the window between foreground and
        // background polling intervals; activation also starts a vault status refresh without
        // awaiting it.
        Activated += (_, _) =>
        {
            UpdateServiceHealthTimerInterval();
            _ = RefreshVaultStatusSnapshotAndRenderAsync();
        };
        Deactivated += (_, _) => UpdateServiceHealthTimerInterval();
        StateChanged += (_, _) => UpdateServiceHealthTimerInterval();
        IsVisibleChanged += (_, _) => UpdateServiceHealthTimerInterval();
        _serviceHealthTimer.Start();
    }
    /// <summary>
    /// The notify server event is marshalled onto the window's dispatcher at Send priority, so
    /// reconciliation runs on the UI thread whichever thread raises the event; the reconcile timer
    /// also polls, so a change that raises no event is picked up at the next tick.
    /// </summary>
    private void ConfigurePendingProtectionMonitor()
    {
        _pendingProtectionNotifyServer.PendingProtectionChanged += (_, _) =>
            Dispatcher.BeginInvoke(
                new Func<Task>(async () => await ReconcilePendingProtectionAsync()),
                DispatcherPriority.Send);
        _pendingProtectionNotifyServer.Start();
        _pendingProtectionReconcileTimer.Interval = PendingProtectionReconcileInterval;
        _pendingProtectionReconcileTimer.Tick += async (_, _) => await ReconcilePendingProtectionAsync();
        _pendingProtectionReconcileTimer.Start();
    }
    /// <summary>
    /// Asks the coordinator for the current pending event and maps its state to UI actions: Busy or
    /// Unavailable change nothing, None closes the window, Existing refreshes a visible window for
    /// the same event, and any other state replaces the window or executes at once.
    /// </summary>
    private async Task ReconcilePendingProtectionAsync()
    {
        if (IsPreviewCaptureRequested())
        {
            return;
        }
        // The id of the visible window's event, or of the event being cancelled or executed, is
        // passed as the exclusion id.
        var excludeEventId = _pendingProtectionWindow is { IsVisible: true }
            ? _pendingProtectionWindow.TriggerEventId
            : _pendingProtectionActionEventId;
        var result = await _pendingProtectionEventCoordinator.ReconcileAsync(excludeEventId, CancellationToken.None);
        // A busy or unreachable service leaves any open countdown window untouched; only an
        // explicit None result closes it.
        if (result.State is Services.PendingProtectionReconcileState.Busy
            or Services.PendingProtectionReconcileState.Unavailable)
        {
            return;
        }
        if (result.State == Services.PendingProtectionReconcileState.None)
        {
            ClosePendingProtectionWindow();
            return;
        }
        var payload = result.Payload;
        var triggerEventId = Value(payload, "triggerEventId", "");
        // An event already being cancelled or executed is skipped, so a poll during the IPC await
        // doesn't reopen a window for it.
        if (string.IsNullOrWhiteSpace(triggerEventId)
            || string.Equals(_pendingProtectionActionEventId, triggerEventId, StringComparison.Ordinal))
        {
            return;
        }
        var triggerSource = Value(payload, "triggerSource", "manual");
        var eventCount = IntValue(payload, "eventCount", 1, int.MaxValue);
        var displaySource = PendingProtectionDisplaySource(triggerSource, payload, eventCount);
        // The payload is copied into a case-insensitive dictionary held in
        // _pendingProtectionPayload, which the window handlers and
        // ExecutePendingProtectionNowAsync read later.
        _pendingProtectionPayload = new Dictionary<string, string>(payload, StringComparer.OrdinalIgnoreCase);
        if (result.State == Services.PendingProtectionReconcileState.Existing)
        {
            // A visible window for a different event is left alone here, and nothing is reopened
            // when no window is visible.
            if (_pendingProtectionWindow is { IsVisible: true }
                && _pendingProtectionWindow.TriggerEventId == triggerEventId)
            {
                _pendingProtectionWindow.RefreshDetail(displaySource);
            }
            return;
        }
        // A new event replaces any open countdown, so at most one countdown window is tracked at a
        // time.
        if (_pendingProtectionWindow is { IsVisible: true })
        {
            ClosePendingProtectionWindow();
        }
        eventCount = IntValue(payload, "eventCount", eventCount, int.MaxValue);
        triggerSource = Value(payload, "triggerSource", triggerSource);
        displaySource = PendingProtectionDisplaySource(triggerSource, payload, eventCount);
        // Countdown seconds are read with an upper bound of 60; a disabled countdown or a value of
        // zero or less skips the window and executes right away.
        var hasCountdown = Flag(payload, "execution.countdownEnabled", false);
        var countdownSeconds = IntValue(payload, "execution.countdownSeconds", 0, 60);
        if (!hasCountdown || countdownSeconds <= 0)
        {
            await ExecutePendingProtectionNowAsync(triggerEventId, triggerSource, _pendingProtectionPayload);
            return;
        }
        var countdown = NormalizePendingProtectionCountdown(countdownSeconds);
        // With eventCount 3 the action items are built for "multiple", while the handlers still
        // pass the original triggerSource to execution.
        var effectiveTrigger = eventCount > 1 ? "multiple" : triggerSource;
        var actionItems = BuildPendingProtectionActionItems(payload, effectiveTrigger);
        var window = new PendingProtectionCountdownWindow(
            Text,
            triggerEventId,
            displaySource,
            countdown,
            actionItems);
        _pendingProtectionWindow = window;
        // The handlers read _pendingProtectionPayload when they fire, not when they are attached,
        // so they see the field's value at that moment.
        window.CancelRequested += async (_, _) =>
            await CancelPendingProtectionAsync(triggerEventId, displaySource, eventCount);
        window.ExecuteNowRequested += async (_, id) =>
            await ExecutePendingProtectionNowAsync(id, triggerSource, _pendingProtectionPayload);
        window.DisableCountdownRequested += async (sender, _) =>
            await DisableFuturePreExecuteCountdownAsync(sender as PendingProtectionCountdownWindow);
        window.CountdownFinished += async (_, id) =>
            await ExecutePendingProtectionNowAsync(id, triggerSource, _pendingProtectionPayload);
        // Fields are cleared only while they still belong to this event, so a closed older window
        // doesn't wipe the state of a newer one.
        window.Closed += (_, _) =>
        {
            if (_pendingProtectionWindow?.TriggerEventId == triggerEventId)
            {
                _pendingProtectionWindow = null;
                _pendingProtectionPayload = null;
            }
        };
        // Notification and the "triggered" log entry happen before the window is shown, using the
        // display source built from the payload.
        NotifyPendingProtectionCountdown(displaySource, eventCount);
        AppendPendingProtectionUserLog(
            displaySource,
            eventCount,
            payload,
            "Logs.Event.PendingProtectionTriggered",
            "Logs.EventDetail.PendingProtectionTriggered",
            "Info");
        PresentPendingProtectionWindow(window);
    }
    /// <summary>
    /// The payload is cleared even when no window is tracked, so a None result or an immediate
    /// execution also drops stale payload.
    /// </summary>
    private void ClosePendingProtectionWindow()
    {
        if (_pendingProtectionWindow is null)
        {
            _pendingProtectionPayload = null;
            return;
        }
        _pendingProtectionWindow.CloseAfterResolution();
        _pendingProtectionWindow = null;
        _pendingProtectionPayload = null;
    }
    /// <summary>
    /// Sends a cancel request for one trigger event and logs whether the service cancelled
    /// anything.
    /// </summary>
    private async Task CancelPendingProtectionAsync(string triggerEventId, string displaySource, int eventCount)
    {
        // Marking the event as in action before the IPC await makes
        // ReconcilePendingProtectionAsync skip it meanwhile.
        _pendingProtectionActionEventId = triggerEventId;
        // The payload is captured before ClosePendingProtectionWindow sets the field to null, so
        // the log entry still has the event details.
        var logPayload = _pendingProtectionPayload;
        ClosePendingProtectionWindow();
        try
        {
            var response = await _ipcClient.SendAsync(new IpcRequest
            {
                Command = IpcCommands.CancelPendingTriggerEvent,
                Payload = new Dictionary<string, string> { ["triggerEventId"] = triggerEventId }
            });
            // The cancel counts as successful only when the response succeeds and cancelledCount
            // parses to more than zero; a "0" or a missing or unparsable count logs CancelFailed
            // with Warning level.
            var cancelled = response.Success
                            && response.Payload.TryGetValue("cancelledCount", out var cancelledRaw)
                            && int.TryParse(cancelledRaw, out var cancelledCount)
                            && cancelledCount > 0;
            AppendPendingProtectionUserLog(
                displaySource,
                eventCount,
                logPayload,
                cancelled ? "Logs.Event.PendingProtectionCancelled" : "Logs.Event.PendingProtectionCancelFailed",
                cancelled ? "Logs.EventDetail.PendingProtectionCancelled" : "Logs.EventDetail.PendingProtectionCancelFailed",
                cancelled ? "Info" : "Warning",
                response.Code,
                response.TechnicalDetail);
        }
        finally
        {
            // The marker is cleared only if no later action has replaced it with another event id.
            if (string.Equals(_pendingProtectionActionEventId, triggerEventId, StringComparison.Ordinal))
            {
                _pendingProtectionActionEventId = string.Empty;
            }
        }
    }
    /// <summary>
    /// Runs protection for one trigger event: starts user-session actions, asks the service to
    /// execute and awaits job completion, applies UI requests from the response, then runs any
    /// terminal power action and logs the overall result.
    /// </summary>
    private async Task ExecutePendingProtectionNowAsync(
        string triggerEventId,
        string triggerSource,
        IReadOnlyDictionary<string, string>? claimedPayload = null)
    {
        // A second call while one is running returns without doing anything, so a countdown
        // finishing and an "execute now" click for the same window trigger only one execution.
        if (_bPendingProtectionExecuting)
        {
            return;
        }
        _bPendingProtectionExecuting = true;
        _pendingProtectionActionEventId = triggerEventId;
        try
        {
            var effectiveTrigger = string.IsNullOrWhiteSpace(triggerSource)
                                       ? "manual"
                                       : triggerSource;
            var userSessionPayload = new Dictionary<string, string>(
                StringComparer.OrdinalIgnoreCase);
            // Payload precedence is the claimed payload, then the current pending payload, then an
            // empty dictionary; keys are copied case-insensitively.
            foreach (var item in claimedPayload ?? _pendingProtectionPayload ?? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase))
            {
                userSessionPayload[item.Key] = item.Value;
            }
            // vaultListJson is always replaced with the window's current app state value,
            // overriding any value in the pending payload.
            userSessionPayload["vaultListJson"] = Value("vaultListJson");
            var logEventCount = IntValue(userSessionPayload, "eventCount", 1, int.MaxValue);
            var logDisplaySource = PendingProtectionDisplaySource(effectiveTrigger, userSessionPayload, logEventCount);
            // The user-session task is started here but awaited only after the service responds,
            // so both run concurrently.
            var userSessionActions = _userSessionProtectionActionService.ExecuteBeforeServiceProtection(
                userSessionPayload,
                effectiveTrigger);
            // A missing actions.powerAction counts as "none"; any other value tells the service to
            // defer the power action, which this method then runs itself after the user-session
            // actions finish.
            var powerAction = userSessionPayload.TryGetValue("actions.powerAction", out var powerActionRaw)
                                  ? powerActionRaw
                                  : "none";
            var response = await Services.IpcJobAwaiter.SendAndAwaitCompletionAsync(_ipcClient, new IpcRequest
            {
                Command = IpcCommands.ExecuteProtection,
                Payload = new Dictionary<string, string>
                {
                    ["triggerEventId"] = triggerEventId,
                    ["triggerSource"] = effectiveTrigger,
                    ["deferPowerAction"] = powerAction == "none" ? "false" : "true"
                }
            });
            await _protectionCommandService.ApplyProtectionUiRequestsFromResponseAsync(response);
            await userSessionActions;
            if (powerAction != "none")
            {
                var terminalPower = await _protectionCommandService.ExecuteTerminalPowerActionAsync(
                    userSessionPayload,
                    effectiveTrigger);
                // A failed terminal power action replaces the response only when the service
                // succeeded, so an earlier service failure stays the one that is logged.
                if (response.Success && !terminalPower.Success)
                {
                    response = terminalPower;
                }
            }
            AppendPendingProtectionUserLog(
                logDisplaySource,
                logEventCount,
                userSessionPayload,
                response.Success
                    ? "Logs.Event.ProtectionExecuted"
                    : "Logs.Event.ProtectionFailed",
                response.Success
                    ? "Logs.EventDetail.ProtectionExecuted"
                    : "Logs.EventDetail.ProtectionFailed",
                response.Success ? "Info" : "Warning",
                response.Code,
                response.TechnicalDetail);
            // The window is closed only after the result is logged; if an exception escapes before
            // this point it stays open, though the finally block still resets the execution guard.
            ClosePendingProtectionWindow();
        }
        finally
        {
            _bPendingProtectionExecuting = false;
            if (string.Equals(_pendingProtectionActionEventId, triggerEventId, StringComparison.Ordinal))
            {
                _pendingProtectionActionEventId = string.Empty;
            }
        }
    }

    /// <summary>
    /// Raises at most one tray warning per distinct issue: a service needing to be started takes
    /// precedence over a vision protection issue, and the issue key records which one was last
    /// shown.
    /// </summary>
    private void NotifyImportantBackgroundIssueIfNeeded(string serviceHealth)
    {
        // Notifications are shown only while the window is hidden, minimized or inactive, and
        // never during preview capture.
        if (IsPreviewCaptureRequested()
            || !ShouldShowTrayEventNotification())
        {
            return;
        }
        var issueKey = string.Empty;
        var messageKey = string.Empty;
        if (IsServiceStartRequired(serviceHealth))
        {
            issueKey = $"service:{serviceHealth}";
            messageKey = "Tray.Notify.ServiceUnavailable";
        }
        else if (IsVisionProtectionAttentionRequired())
        {
            // The vision key combines state and reason, so a change in either counts as a new
            // issue; only a CameraUnavailable state gets the camera message, every other vision
            // state gets the agent message.
            issueKey = $"vision:{Value("visionProtectionState")}:{Value("visionProtectionReason")}";
            messageKey = string.Equals(Value("visionProtectionState"), "CameraUnavailable", StringComparison.OrdinalIgnoreCase)
                             ? "Tray.Notify.CameraUnavailable"
                             : "Tray.Notify.AgentUnavailable";
        }
        // An empty key means there is no issue, and a key equal to the last notified one is a
        // repeat; both return without a warning.
        if (string.IsNullOrWhiteSpace(issueKey) || string.Equals(_lastNotifiedServiceIssue, issueKey, StringComparison.Ordinal))
        {
            return;
        }
        _lastNotifiedServiceIssue = issueKey;
        _trayIconService.ShowWarning(
            Text("App.Title"),
            Text(messageKey));
    }
    /// <summary>
    /// Warns once when any vault is not eligible for free protection; a Pro service reports no
    /// ineligible vaults.
    /// </summary>
    private void NotifyVaultProtectionLimitIfNeeded()
    {
        var ineligibleVaultIds = IsServicePro()
                                     ? Array.Empty<string>()
                                     : VaultListParser.Parse(Value("vaultListJson"))
                                        .Where(item => !item.FreeProtectionEligible)
                                        .Select(item => item.Id)
                                        .OrderBy(item => item, StringComparer.Ordinal)
                                        .ToArray();
        // Ids are sorted ordinally before joining with ";", so the same set in a different list
        // order gives the same key, for example ids b and a both give "a;b".
        var issueKey = string.Join(";", ineligibleVaultIds);
        // With no ineligible vaults the remembered key is reset, so the same set appearing again
        // later produces a new warning.
        if (string.IsNullOrWhiteSpace(issueKey))
        {
            _lastNotifiedVaultProtectionIssue = string.Empty;
            return;
        }
        // When the window is in the foreground the key is not recorded, so the warning is still
        // shown on a later refresh once the window goes to the background.
        if (IsPreviewCaptureRequested()
            || !ShouldShowTrayEventNotification()
            || string.Equals(_lastNotifiedVaultProtectionIssue, issueKey, StringComparison.Ordinal))
        {
            return;
        }
        _lastNotifiedVaultProtectionIssue = issueKey;
        _trayIconService.ShowWarning(
            Text("Tray.Notify.VaultProtectionLimited.Title"),
            Text("Tray.Notify.VaultProtectionLimited.Message"));
    }
    /// <summary>
    /// Warns about expired, time-unverified or soon-expiring timed licenses; unlike the other tray
    /// warnings it is not limited to a background window.
    /// </summary>
    private void NotifyTimedLicenseIfNeeded()
    {
        if (IsPreviewCaptureRequested()
            || string.IsNullOrWhiteSpace(Value("licenseExpiresAt")))
        {
            return;
        }
        var state = Value("licenseState");
        // An unparsable or missing day count leaves days at 0, which can still yield the expired
        // or time-required warning but never the expiring one.
        int.TryParse(Value("licenseDaysRemaining"), out var days);
        // Expired wins over TimeVerificationRequired, which wins over a count of 1 to 7 days; 8
        // days or 0 days give no warning.
        var key = string.Equals(state, "Expired", StringComparison.OrdinalIgnoreCase)
                      ? "Tray.Notify.LicenseExpired"
                      : string.Equals(state, "TimeVerificationRequired", StringComparison.OrdinalIgnoreCase)
                          ? "Tray.Notify.LicenseTimeRequired"
                          : days > 0 && days <= 7
                              ? "Tray.Notify.LicenseExpiring"
                              : string.Empty;
        if (string.IsNullOrWhiteSpace(key))
        {
            return;
        }
        // The key includes the day count and today's date in yyyyMMdd form, so each warning
        // repeats at most once per day and again whenever the day count changes.
        var issueKey = $"{key}:{days}:{DateTime.Today:yyyyMMdd}";
        if (string.Equals(_lastNotifiedLicenseIssue, issueKey, StringComparison.Ordinal))
        {
            return;
        }
        _lastNotifiedLicenseIssue = issueKey;
        // Only the expiring text is used as a format string, with days supplied as the first
        // argument.
        var message = key == "Tray.Notify.LicenseExpiring"
                          ? string.Format(Text(key), days)
                          : Text(key);
        _trayIconService.ShowWarning(Text("App.Title"), message);
    }

    /// <summary>
    /// True whenever the window is hidden, minimized or not the active window; the timer interval
    /// selection and the tray warnings both rely on it.
    /// </summary>
    private bool ShouldShowTrayEventNotification()
    {
        return !IsVisible || WindowState == WindowState.Minimized || !IsActive;
    }

    /// <summary>
    /// A background window always uses the background interval; a foreground window polls at the
    /// degraded interval while the service needs starting or presence repair, otherwise at the
    /// active interval.
    /// </summary>
    private void UpdateServiceHealthTimerInterval()
    {
        var interval = ShouldShowTrayEventNotification()
                           ? ServiceHealthBackgroundInterval
                           : IsServiceStartRequired(Value("serviceHealth")) || IsPresenceServiceRepairRequired()
                               ? ServiceHealthDegradedInterval
                               : ServiceHealthActiveInterval;

        // The interval is assigned only when it differs, so frequent window events leave an
        // unchanged timer as it is.
        if (_serviceHealthTimer.Interval != interval)
        {
            _serviceHealthTimer.Interval = interval;
        }
    }

    /// <summary>
    /// Queries service status over IPC, copies the reported fields into app state, re-renders the
    /// page when values it shows have changed and raises tray warnings; failures mark the service
    /// Unavailable.
    /// </summary>
    private async Task RefreshServiceHealthAsync(bool force = false)
    {
        // A timer tick that finds a check running just skips it; a forced call waits up to 20 ×
        // 100 ms, about two seconds, and gives up if the check is still running.
        if (_bServiceHealthCheckRunning)
        {
            if (!force)
            {
                return;
            }
            for (var attempt = 0; attempt < 20 && _bServiceHealthCheckRunning; attempt++)
            {
                await Task.Delay(100);
            }
            if (_bServiceHealthCheckRunning)
            {
                return;
            }
        }
        // Checks are skipped while a vault command runs or during preview capture, so sample state
        // is not overwritten.
        if (_bVaultCommandRunning || IsPreviewCaptureRequested())
        {
            return;
        }
        _bServiceHealthCheckRunning = true;
        try
        {
            // Previous values are captured before the update so only relevant changes trigger a
            // re-render.
            var previousHealth = Value("serviceHealth");
            var previousLicenseState = Value("licenseState");
            var previousLicenseDaysRemaining = Value("licenseDaysRemaining");
            var previousPresenceServiceRequired = IsPresenceServiceRepairRequired();
            var previousVisionProtectionState = Value("visionProtectionState");
            try
            {
                var response = await _ipcClient.SendAsync(new IpcRequest { Command = IpcCommands.QueryStatus });
                // When the payload has no serviceHealth, a successful response counts as Running
                // and a failed one as Unavailable.
                var health = response.Payload.TryGetValue("serviceHealth", out var healthValue)
                                 ? healthValue
                                 : response.Success ? "Running" : "Unavailable";
                _appState.Set("serviceHealth", health);
                // Each listed key is passed to TrySetFromPayload with the same name for payload
                // and state.
                _appState.TrySetFromPayload(response.Payload, "serviceAdvice", "serviceAdvice");
                _appState.TrySetFromPayload(response.Payload, "visionAgentRequired", "visionAgentRequired");
                _appState.TrySetFromPayload(response.Payload, "visionAgentRunning", "visionAgentRunning");
                _appState.TrySetFromPayload(response.Payload, "visionAgentStatus", "visionAgentStatus");
                _appState.TrySetFromPayload(response.Payload, "visionAgentInstalled", "visionAgentInstalled");
                _appState.TrySetFromPayload(response.Payload, "visionAgentRuntimeReady", "visionAgentRuntimeReady");
                _appState.TrySetFromPayload(response.Payload, "visionAgentProcessAlive", "visionAgentProcessAlive");
                _appState.TrySetFromPayload(response.Payload, "visionAgentPipeResponsive", "visionAgentPipeResponsive");
                _appState.TrySetFromPayload(response.Payload, "visionProtectionState", "visionProtectionState");
                _appState.TrySetFromPayload(response.Payload, "visionProtectionReason", "visionProtectionReason");
                _appState.TrySetFromPayload(response.Payload, "visionCameraState", "visionCameraState");
                _appState.TrySetFromPayload(response.Payload, "visionCaptureSources", "visionCaptureSources");
                _appState.TrySetFromPayload(response.Payload, "licenseEdition", "licenseEdition");
                _appState.TrySetFromPayload(response.Payload, "licenseState", "licenseState");
                _appState.TrySetFromPayload(response.Payload, "licenseIsPro", "licenseIsPro");
                _appState.TrySetFromPayload(response.Payload, "licenseId", "licenseId");
                _appState.TrySetFromPayload(response.Payload, "licenseExpiresAt", "licenseExpiresAt");
                _appState.TrySetFromPayload(response.Payload, "licenseTimeState", "licenseTimeState");
                _appState.TrySetFromPayload(response.Payload, "licenseDaysRemaining", "licenseDaysRemaining");
                _appState.TrySetFromPayload(response.Payload, "licenseFeatures", "licenseFeatures");
                _appState.TrySetFromPayload(response.Payload, "machineHash", "machineHash");
                _appState.TrySetFromPayload(response.Payload, "licenseFileImported", "licenseFileImported");
                _appState.TrySetFromPayload(response.Payload, "licensePromotion", "licensePromotion");
                _appState.TrySetFromPayload(response.Payload, "licensePromotionExpiresAt", "licensePromotionExpiresAt");
                _appState.TrySetFromPayload(response.Payload, "vaultListJson", "vaultListJson");
                _appState.TrySetFromPayload(response.Payload, "vaultCount", "vaultCount");
                ApplyLocalizedStateText();
                // The Status page re-renders only on a change of health, presence repair need or
                // vision protection state, and the Settings page only on a change of license state
                // or remaining days; other pages keep their content.
                if (_currentPage == AppPage.Status
                    && (!string.Equals(previousHealth, health, StringComparison.OrdinalIgnoreCase)
                        || previousPresenceServiceRequired != IsPresenceServiceRepairRequired()
                        || !string.Equals(previousVisionProtectionState, Value("visionProtectionState"), StringComparison.OrdinalIgnoreCase)))
                {
                    RenderCurrentPage();
                }
                else if (_currentPage == AppPage.Settings
                         && (!string.Equals(previousLicenseState, Value("licenseState"), StringComparison.OrdinalIgnoreCase)
                             || !string.Equals(previousLicenseDaysRemaining, Value("licenseDaysRemaining"), StringComparison.Ordinal)))
                {
                    RenderCurrentPage();
                }
                NotifyImportantBackgroundIssueIfNeeded(health);
                NotifyVaultProtectionLimitIfNeeded();
                NotifyTimedLicenseIfNeeded();
            }
            catch
            {
                _appState.Set("serviceHealth", "Unavailable");
                ApplyLocalizedStateText();
                if (_currentPage == AppPage.Status
                    && !string.Equals(previousHealth, "Unavailable", StringComparison.OrdinalIgnoreCase))
                {
                    RenderCurrentPage();
                }
                NotifyImportantBackgroundIssueIfNeeded("Unavailable");
            }
        }
        finally
        {
            // The interval is recalculated after every check because the new health can switch
            // between degraded and active polling.
            _bServiceHealthCheckRunning = false;
            UpdateServiceHealthTimerInterval();
        }
    }

    /// <summary>
    /// During preview capture, replaces app state with a fixed sample: a running service, a
    /// configured active vault and a three-entry vault list, adjusted by SWD_UI_PREVIEW_
    /// environment variables.
    /// </summary>
    private void ApplyPreviewStateForScreenshot()
    {
        if (!IsPreviewCaptureRequested())
        {
            return;
        }
        _appState.Set("serviceHealth", "Running");
        _appState.Set("appStatus", "VaultConfigured");
        _appState.Set("activeVaultId", "preview-work");
        _appState.Set("vaultId", "preview-work");
        _appState.Set("vaultName", Text("Vault.Preview.WorkName"));
        _appState.Set("vaultPath", "C:/Users/You/Documents/SuperWatchDog/Vaults/work.dogvault");
        _appState.Set("vaultStatus", "Ready");
        _appState.Set("vaultSize", "536870912");
        _appState.Set("mountLetter", "S");
        // SWD_UI_PREVIEW_PRO must be exactly "1" to mark the license as Pro; any other value gives
        // "false".
        _appState.Set("licenseIsPro", Environment.GetEnvironmentVariable("SWD_UI_PREVIEW_PRO") == "1" ? "true" : "false");
        // A positive SWD_UI_PREVIEW_TIMED_LICENSE_DAYS simulates a timed Pro license whose expiry
        // is now plus that many days in round-trip "O" format, with the same count as days
        // remaining; with 5 it sets licenseDaysRemaining to "5".
        if (int.TryParse(
                Environment.GetEnvironmentVariable("SWD_UI_PREVIEW_TIMED_LICENSE_DAYS"),
                out var previewTimedLicenseDays)
            && previewTimedLicenseDays > 0)
        {
            _appState.Set("licenseEdition", "Pro");
            _appState.Set("licenseState", "ProActivated");
            _appState.Set("licenseIsPro", "true");
            _appState.Set("licenseId", "SWD-PRO-PREVIEW-2026");
            _appState.Set("licenseExpiresAt", DateTimeOffset.UtcNow.AddDays(previewTimedLicenseDays).ToString("O"));
            _appState.Set("licenseTimeState", "Verified");
            _appState.Set("licenseDaysRemaining", previewTimedLicenseDays.ToString());
            _appState.Set("licenseFileImported", "true");
        }
        // The sample list has one eligible entry and two ineligible entries with different quota
        // states, so when the license is not Pro NotifyVaultProtectionLimitIfNeeded finds
        // ineligible vaults.
        _appState.Set(
            "vaultListJson",
            JsonSerializer.Serialize(
                new[]
                {
                    new
                    {
                        id = "preview-work",
                        name = Text("Vault.Preview.WorkName"),
                        path = "C:/Users/You/Documents/SuperWatchDog/Vaults/work.dogvault",
                        status = "Ready",
                        size = 536870912L,
                        mountLetter = "S",
                        eligible = true,
                        quotaState = "Eligible"
                    },
                    new
                    {
                        id = "preview-private",
                        name = Text("Vault.Preview.PrivateName"),
                        path = "D:/PrivateVaults/private.dogvault",
                        status = "Ready",
                        size = 1073741824L,
                        mountLetter = "T",
                        eligible = false,
                        quotaState = "AdditionalVault"
                    },
                    new
                    {
                        id = "preview-backup",
                        name = Text("Vault.Preview.BackupName"),
                        path = "E:/Backup/backup.dogvault",
                        status = "Unconfigured",
                        size = 2147483648L,
                        mountLetter = "-",
                        eligible = false,
                        quotaState = "CapacityExceeded"
                    }
                }));
        if (Environment.GetEnvironmentVariable("SWD_UI_PREVIEW_UNPROTECTED_VAULT") == "1")
        {
            _selectedVaultId = "preview-private";
        }
        // Vault status counts as available unless SWD_UI_PREVIEW_VAULT_STATUS_UNAVAILABLE is
        // exactly "1".
        _vaultStatusAvailable = Environment.GetEnvironmentVariable("SWD_UI_PREVIEW_VAULT_STATUS_UNAVAILABLE") != "1";
        ApplyStatusCardPreviewScenario();
        // A non-blank busy command marks a vault command as running, which also makes
        // RefreshServiceHealthAsync skip its checks.
        var previewVaultBusyCommand = Environment.GetEnvironmentVariable("SWD_UI_PREVIEW_VAULT_BUSY_COMMAND");
        if (!string.IsNullOrWhiteSpace(previewVaultBusyCommand))
        {
            _bVaultCommandRunning = true;
            _vaultRunningCommand = previewVaultBusyCommand;
        }
    }

    /// <summary>
    /// Applies the status card scenario only when the preview page resolves to Status; with a
    /// scenario set but SWD_UI_PREVIEW_PAGE unset the page is Vault and the scenario is ignored.
    /// </summary>
    private void ApplyStatusCardPreviewScenario()
    {
        if (PreviewCapturePage() != AppPage.Status)
        {
            return;
        }

        // The scenario name is lowercased, so "Ready" and "ready" match; an unknown or missing
        // name keeps the base sample state but still applies the policy snapshot.
        var scenario = Environment.GetEnvironmentVariable("SWD_UI_PREVIEW_STATUS_SCENARIO")?.ToLowerInvariant();
        switch (scenario)
        {
            case "empty":
                _appState.Set("appStatus", "NoVaultConfigured");
                _appState.Set("activeVaultId", "");
                _appState.Set("vaultId", "");
                _appState.Set("vaultName", "");
                _appState.Set("vaultStatus", "Unconfigured");
                _appState.Set("vaultListJson", "[]");
                _appState.Set("vaultUsagePercent", "0");
                _appState.Set("trustedDeviceConnected", "Pending");
                break;
            case "setup":
                _appState.Set("vaultStatus", "Created");
                _appState.Set("vaultUsagePercent", "8");
                _appState.Set("trustedDeviceConnected", "Pending");
                break;
            case "unavailable":
                _appState.Set("vaultName", "Quarterly privacy archive with a deliberately long display name");
                _appState.Set("vaultStatus", "Missing");
                _appState.Set("vaultUsagePercent", "92");
                _appState.Set("trustedDeviceConnected", "Pending");
                _appState.Set(
                    "vaultListJson",
                    JsonSerializer.Serialize(new[]
                    {
                        new
                        {
                            id = "preview-work",
                            name = "Quarterly privacy archive with a deliberately long display name",
                            path = "C:/Preview/Vaults/archive.dogvault",
                            status = "Missing",
                            size = 536870912L,
                            mountLetter = "-"
                        },
                        new
                        {
                            id = "preview-private",
                            name = Text("Vault.Preview.PrivateName"),
                            path = "C:/Preview/Vaults/private.dogvault",
                            status = "Locked",
                            size = 1073741824L,
                            mountLetter = "-"
                        }
                    }));
                break;
            case "ready":
                _appState.Set("vaultStatus", "Locked");
                _appState.Set("vaultUsagePercent", "28");
                _appState.Set("trustedDeviceConnected", "Connected");
                break;
        }
        TryApplyStatusPreviewPolicySnapshot();
    }

    /// <summary>
    /// The environment is read on every call, so nothing is cached; either a capture output path or
    /// a status scenario turns preview mode on.
    /// </summary>
    private static bool IsPreviewCaptureRequested()
    {
        return !string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("SWD_UI_CAPTURE_OUTPUT"))
               || !string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("SWD_UI_PREVIEW_STATUS_SCENARIO"));
    }

    /// <summary>
    /// Page names match case-insensitively, and an unset or unrecognized value falls back to the
    /// Vault page.
    /// </summary>
    private static AppPage PreviewCapturePage()
    {
        var requestedPage = Environment.GetEnvironmentVariable("SWD_UI_PREVIEW_PAGE");
        if (string.Equals(requestedPage, "Status", StringComparison.OrdinalIgnoreCase))
        {
            return AppPage.Status;
        }
        if (string.Equals(requestedPage, "Policy", StringComparison.OrdinalIgnoreCase))
        {
            return AppPage.Policy;
        }
        if (string.Equals(requestedPage, "Presence", StringComparison.OrdinalIgnoreCase))
        {
            return AppPage.Presence;
        }
        if (string.Equals(requestedPage, "SuperHide", StringComparison.OrdinalIgnoreCase))
        {
            return AppPage.SuperHide;
        }
        if (string.Equals(requestedPage, "SuperShred", StringComparison.OrdinalIgnoreCase))
        {
            return AppPage.SuperShred;
        }
        if (string.Equals(requestedPage, "Logs", StringComparison.OrdinalIgnoreCase))
        {
            return AppPage.Logs;
        }
        if (string.Equals(requestedPage, "Settings", StringComparison.OrdinalIgnoreCase))
        {
            return AppPage.Settings;
        }
        return AppPage.Vault;
    }

    /// <summary>
    /// Creating the native handle through EnsureHandle gives the window an HWND without showing it,
    /// and it is then hidden and kept off the taskbar.
    /// </summary>
    internal void InitializeHiddenStartup()
    {
        ShowInTaskbar = false;
        _ = new WindowInteropHelper(this).EnsureHandle();
        Hide();
    }
}
