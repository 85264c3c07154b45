/*
 * Builds the main window's individual content pages and keeps the license values that the About
 * and Settings pages read. Each Render method sets the localized page header and then appends a
 * newly built page to ContentPanel. Pages receive the window's shared IPC client, localization and
 * services, plus delegates back into the window, so they can read state and trigger reloads
 * without holding a window reference. License fields arrive as a string payload and are copied
 * into _appState, where Value reads them back for the edition text and the Pro check.
 */
using System.Collections.Concurrent;
using System.Net.Http;
using System.Text.Json;
using System.Windows.Threading;
using SuperWatchDog.Licensing;
using SuperWatchDog.Shared.Ipc;
using SuperWatchDog.UI.Services;
using SuperWatchDog.UI.Services.Licensing;
using SuperWatchDog.UI.Views;
using SuperWatchDog.UI.Views.Pages;

namespace SuperWatchDog.UI.Views;

public partial class MainWindow
{
    /// <summary>
    /// Protection-center navigation goes to the Policy page.
    /// </summary>
    internal void NavigateToProtectionCenterPage()
    {
        NavigateTo(AppPage.Policy);
    }

    /// <summary>
    /// Smart-detection navigation goes to the Presence page.
    /// </summary>
    internal void NavigateToSmartDetectionPage()
    {
        NavigateTo(AppPage.Presence);
    }

    private void RenderPresencePage()
    {
        SetPageHeader("Presence.Title", "Presence.Subtitle");
        ContentPanel.Children.Add(new PresencePage(_ipcClient, _i18n, _presenceMonitorService, _featureGate));
    }

    private void RenderPolicyPage()
    {
        SetPageHeader("Policy.Title", "Policy.Subtitle");
        ContentPanel.Children.Add(new PolicyPage(_ipcClient, _i18n, _featureGate));
    }

    private void RenderSuperHidePage()
    {
        SetPageHeader("SuperHide.Title", "SuperHide.Subtitle");
        var page = new SuperHidePage(_ipcClient, _i18n, _superHideWindowService, _featureGate);
        // The Disguise tab is preselected only during preview capture and only when the tab
        // variable equals "Disguise", ignoring case; any other value leaves the page's default
        // tab.
        if (IsPreviewCaptureRequested() &&
            string.Equals(Environment.GetEnvironmentVariable("SWD_UI_PREVIEW_SUPERHIDE_TAB"), "Disguise", StringComparison.OrdinalIgnoreCase))
        {
            page.SelectDisguiseTabForPreview();
        }
        if (IsPreviewCaptureRequested())
        {
            // Only "Enabled" or "Disabled" override the automatic protection status shown; an
            // unset or unrecognized value leaves whatever the page itself reports.
            var automationState = Environment.GetEnvironmentVariable("SWD_UI_PREVIEW_SUPERHIDE_AUTOMATION");
            if (string.Equals(automationState, "Enabled", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(automationState, "Disabled", StringComparison.OrdinalIgnoreCase))
            {
                page.SetAutomaticProtectionStatusForPreview(string.Equals(automationState, "Enabled", StringComparison.OrdinalIgnoreCase));
            }
        }
        ContentPanel.Children.Add(page);
    }

    private void RenderSuperShredPage()
    {
        SetPageHeader("SuperShred.Title", "SuperShred.Subtitle");
        ContentPanel.Children.Add(new SuperShredPage(_i18n));
    }

    private void RenderLogsPage()
    {
        SetPageHeader("Logs.Title", "Logs.Subtitle");
        ContentPanel.Children.Add(new LogsPage(_ipcClient, Text, MessageFromResponse, IsPreviewCaptureRequested()));
    }

    private void RenderSuperRecoveryPage()
    {
        SetPageHeader("SuperRecovery.Title", "SuperRecovery.Subtitle");
        ContentPanel.Children.Add(new SuperRecoveryPage(Text));
    }

    private void RenderSettingsPage()
    {
        SetPageHeader("Settings.Title", "Settings.Subtitle");
        // Settings gets callbacks instead of direct state: it reads values through Value, pushes
        // license responses through ApplyLicensePayload, reloads status through LoadStatusAsync,
        // and calls RenderCurrentPage so a language change rebuilds the visible page.
        var settingsPage = new SettingsPage(
            _ipcClient,
            _i18n,
            Value,
            ApplyLicensePayload,
            MessageFromResponse,
            async () => await LoadStatusAsync(),
            RepairSettingsComponentsAsync,
            _autoStartSettingsService,
            ApplyAutoStartSettingAsync,
            CurrentLanguageSetting,
            ApplyLanguageSetting,
            RenderCurrentPage);
        // The upgrade request is handled by the window, so the dialog opens from the main window
        // rather than from inside the page.
        settingsPage.ProUpgradeRequested += (_, _) => ShowProUpgradeDialog();
        ContentPanel.Children.Add(settingsPage);
    }

    private void RenderAboutPage()
    {
        SetPageHeader("About.Title", "About.Subtitle");
        ContentPanel.Children.Add(new AboutPage(_i18n, LicenseEditionText(), _updateCoordinator));
    }

    /// <summary>
    /// Only the string "true", ignoring case, counts as Pro; a missing, empty or any other value
    /// gives Free.
    /// </summary>
    private bool IsServicePro()
        => string.Equals(Value("licenseIsPro"), "true", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Each listed license field is copied under the same key name it has in the payload, so any
    /// license response can be applied through this one method.
    /// </summary>
    private void ApplyLicensePayload(Dictionary<string, string> payload)
    {
        _appState.TrySetFromPayload(payload, "licenseEdition", "licenseEdition");
        _appState.TrySetFromPayload(payload, "licenseState", "licenseState");
        _appState.TrySetFromPayload(payload, "licenseIsPro", "licenseIsPro");
        _appState.TrySetFromPayload(payload, "licenseId", "licenseId");
        _appState.TrySetFromPayload(payload, "licenseExpiresAt", "licenseExpiresAt");
        _appState.TrySetFromPayload(payload, "licenseTimeState", "licenseTimeState");
        _appState.TrySetFromPayload(payload, "licenseDaysRemaining", "licenseDaysRemaining");
        _appState.TrySetFromPayload(payload, "licenseFeatures", "licenseFeatures");
        _appState.TrySetFromPayload(payload, "machineHash", "machineHash");
        _appState.TrySetFromPayload(payload, "licenseFileImported", "licenseFileImported");
        _appState.TrySetFromPayload(payload, "licensePromotion", "licensePromotion");
        _appState.TrySetFromPayload(payload, "licensePromotionExpiresAt", "licensePromotionExpiresAt");
    }

    private string LicenseEditionText()
    {
        // A matching promotion value wins over the Pro flag, so a promotional edition shows the
        // promo label even when licenseIsPro is "true".
        if (string.Equals(Value("licensePromotion"), "1.0.1-free-pro", StringComparison.OrdinalIgnoreCase))
        {
            return Text("About.Edition.PromoPro");
        }

        return IsServicePro() ? Text("About.Edition.Pro") : Text("About.Edition.Free");
    }
}
