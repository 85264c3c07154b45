/*
 * Shows whether SuperRecovery is installed and drives one action button that can launch it,
 * download and install it, update it, or cancel a download in progress. On Loaded the page reads
 * the installation through the distribution service. If the program is installed, it then fetches
 * the latest release and switches to update mode when that release is newer. A lifetime token is
 * cancelled on Unloaded and linked into the download and the wait for the installer, so navigating
 * away stops both. The owner window's Activated event re-reads the installation unless a download
 * is running.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using SuperWatchDog.UI.Services;

namespace SuperWatchDog.UI.Views;

public partial class SuperRecoveryPage : UserControl
{
    /// <summary>
    /// Every lookup, launch, download and installer start goes through this single service
    /// instance.
    /// </summary>
    private readonly SuperRecoveryDistributionService m_distribution = new();
    /// <summary>
    /// Localization lookup from a key to display text. Every label and status message on the page
    /// passes through it.
    /// </summary>
    private readonly Func<string, string> m_text;
    /// <summary>
    /// Cancelled on Unload, so every await through it ends at once, and made anew when the page
    /// loads again.
    /// </summary>
    private CancellationTokenSource m_lifetime = new();
    /// <summary>
    /// Set only by the version check in Loaded and cleared by refreshInstallation. It decides
    /// whether the button means Launch or Update, and it is passed to LaunchInstaller.
    /// </summary>
    private bool m_updateAvailable;
    /// <summary>
    /// True while a download is running. During that time a button click cancels the download, and
    /// window activation does not refresh the installation.
    /// </summary>
    private bool m_busy;
    /// <summary>
    /// Exists only during a download. It is linked to m_lifetime, so either a user cancel or
    /// Unloaded stops the download.
    /// </summary>
    private CancellationTokenSource? m_downloadCancellation;
    private Window? m_ownerWindow;
    /// <summary>
    /// A not-installed placeholder until the first refreshInstallation replaces it.
    /// </summary>
    private SuperRecoveryInstallation m_installation = new(false, string.Empty, string.Empty);

    public SuperRecoveryPage(Func<string, string> text)
    {
        InitializeComponent();
        m_text = text;

        ProductLabelText.Text = text("SuperRecovery.ProductLabel");
        AnalysisLabelText.Text = text("SuperRecovery.AnalysisLabel");
        HeadingText.Text = text("SuperRecovery.Heading");
        DescriptionText.Text = text("SuperRecovery.Description");
        DeepScanTitleText.Text = text("SuperRecovery.Capability.DeepScan.Title");
        DeepScanDetailText.Text = text("SuperRecovery.Capability.DeepScan.Detail");
        PreviewTitleText.Text = text("SuperRecovery.Capability.Preview.Title");
        PreviewDetailText.Text = text("SuperRecovery.Capability.Preview.Detail");
        RepairTitleText.Text = text("SuperRecovery.Capability.Repair.Title");
        RepairDetailText.Text = text("SuperRecovery.Capability.Repair.Detail");
        QualityTitleText.Text = text("SuperRecovery.Capability.Quality.Title");
        QualityDetailText.Text = text("SuperRecovery.Capability.Quality.Detail");
        SafetyTitleRun.Text = text("SuperRecovery.Safety.Title");
        SafetyDetailRun.Text = text("SuperRecovery.Safety.Detail");

        Loaded += SuperRecoveryPage_Loaded;
        Unloaded += SuperRecoveryPage_Unloaded;
    }

    private async void SuperRecoveryPage_Loaded(object sender, RoutedEventArgs e)
    {
        // The previous Unloaded cancelled the old source, and a cancelled source cannot be reused,
        // so a new one is made.
        if (m_lifetime.IsCancellationRequested)
        {
            m_lifetime = new CancellationTokenSource();
        }

        m_ownerWindow = Window.GetWindow(this);
        if (m_ownerWindow is not null)
        {
            // Removing the handler before adding it keeps a repeated Loaded from subscribing
            // twice.
            m_ownerWindow.Activated -= OwnerWindow_Activated;
            m_ownerWindow.Activated += OwnerWindow_Activated;
        }

        refreshInstallation();
        // With nothing installed there is no version to compare, so the update check is skipped.
        if (!m_installation.IsInstalled)
        {
            return;
        }

        SuperRecoveryRelease? latest;
        try
        {
            latest = await m_distribution.GetLatestAsync(m_lifetime.Token);
        }
        catch (OperationCanceledException) when (m_lifetime.IsCancellationRequested)
        {
            return;
        }

        // An update is offered only when the installed version string parses and the latest
        // release is strictly higher. For example, installed "2.1.0" and latest 2.2.0 switch to
        // update mode. An unparsable version, an equal version or a null release leaves the page
        // unchanged. The second cancellation check covers an Unload that happens after the fetch
        // completes.
        if (latest is null || m_lifetime.IsCancellationRequested ||
            !Version.TryParse(m_installation.Version, out Version? installedVersion) ||
            latest.Version <= installedVersion)
        {
            return;
        }

        m_updateAvailable = true;
        StateTitleText.Text = m_text("SuperRecovery.State.UpdateAvailable");
        StateDetailText.Text = string.Format(m_text("SuperRecovery.State.VersionPair"), installedVersion, latest.Version);
        ActionButton.Content = m_text("SuperRecovery.Action.Update");
    }

    /// <summary>
    /// Loaded makes a fresh lifetime token, so a page shown again after Unload can check and
    /// download once more.
    /// </summary>
    private void SuperRecoveryPage_Unloaded(object sender, RoutedEventArgs e)
    {
        if (m_ownerWindow is not null)
        {
            m_ownerWindow.Activated -= OwnerWindow_Activated;
            m_ownerWindow = null;
        }

        // Ends the version check, any download and the installer wait, all of which listen to this
        // token.
        m_lifetime.Cancel();
    }

    private void OwnerWindow_Activated(object? sender, EventArgs e)
    {
        // Refresh after the user returns, e.g. from SuperSetup.
        if (!m_busy)
        {
            // Re-reading the installation picks up changes made outside the app. Skipping it while
            // busy keeps the download status text from being overwritten.
            refreshInstallation();
        }
    }

    private void refreshInstallation()
    {
        // Cleared here because only the Loaded version check sets it again.
        m_updateAvailable = false;
        m_installation = m_distribution.FindInstallation();
        if (m_installation.IsInstalled)
        {
            StateTitleText.Text = m_text("SuperRecovery.State.Installed");
            // A blank version string shows the generic ready text instead of a formatted version.
            StateDetailText.Text = string.IsNullOrWhiteSpace(m_installation.Version)
                ? m_text("SuperRecovery.State.Ready")
                : string.Format(m_text("SuperRecovery.State.Version"), m_installation.Version);
            ActionButton.Content = m_text("SuperRecovery.Action.Launch");
        }
        else
        {
            StateTitleText.Text = m_text("SuperRecovery.State.NotInstalled");
            StateDetailText.Text = m_text("SuperRecovery.State.DownloadHint");
            ActionButton.Content = m_text("SuperRecovery.Action.Download");
        }
    }

    private async void ActionButton_OnClick(object sender, RoutedEventArgs e)
    {
        // A click during a download only requests cancellation. The button stays disabled until
        // the finally block of the running click re-enables it.
        if (m_busy)
        {
            m_downloadCancellation?.Cancel();
            ActionButton.IsEnabled = false;
            return;
        }

        if (m_installation.IsInstalled && !m_updateAvailable)
        {
            if (!m_distribution.Launch(m_installation.ExecutablePath))
            {
                showLaunchFailure();
            }
            return;
        }

        m_busy = true;
        // The linked source also observes m_lifetime, so leaving the page cancels the download as
        // well.
        m_downloadCancellation = CancellationTokenSource.CreateLinkedTokenSource(m_lifetime.Token);
        ActionButton.Content = m_text("SuperRecovery.Action.CancelDownload");
        DownloadProgress.Visibility = Visibility.Visible;
        // Progress<int> created on the UI thread posts each report back to it, which lets the
        // callback update controls directly.
        var progress = new Progress<int>(value =>
        {
            DownloadProgress.Value = value;
            StateDetailText.Text = string.Format(m_text("SuperRecovery.State.Downloading"), value);
        });

        try
        {
            StateTitleText.Text = m_text("SuperRecovery.State.Preparing");
            SuperRecoveryDownloadResult result = await m_distribution.DownloadAsync(progress, m_downloadCancellation.Token);
            if (!result.Success)
            {
                StateTitleText.Text = m_text("SuperRecovery.State.DownloadFailed");
                StateDetailText.Text = m_text("SuperRecovery.State.TryAgain");
                return;
            }

            StateTitleText.Text = m_text("SuperRecovery.State.ReadyToInstall");
            StateDetailText.Text = m_text("SuperRecovery.State.Verified");
            // The downloaded file's path and hash are handed to the service together with the
            // update flag. A null result means no process was started.
            Process? installerProcess = m_distribution.LaunchInstaller(result.SetupPath, result.Sha256, m_updateAvailable);
            if (installerProcess is null)
            {
                showLaunchFailure();
                return;
            }

            // Not awaited: the click finishes and the finally block re-enables the button while
            // the installer still runs. The helper handles its own cancellation and disposes the
            // process.
            _ = refreshAfterInstallerExitAsync(installerProcess);
        }
        catch (OperationCanceledException) when (m_lifetime.IsCancellationRequested)
        {
            // The user navigated away; no UI work or file operation may continue.
        }
        catch (OperationCanceledException)
        {
            // A user cancel restores the title that matched the state before the download started.
            StateTitleText.Text = m_installation.IsInstalled
                ? m_text(m_updateAvailable ? "SuperRecovery.State.UpdateAvailable" : "SuperRecovery.State.Installed")
                : m_text("SuperRecovery.State.NotInstalled");
            StateDetailText.Text = m_text("SuperRecovery.State.DownloadCanceled");
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or HttpRequestException)
        {
            // Network and local-file failures share one stable message.
            StateTitleText.Text = m_text("SuperRecovery.State.DownloadFailed");
            StateDetailText.Text = m_text("SuperRecovery.State.TryAgain");
        }
        finally
        {
            // This runs on every path, including success, failure and cancel. It restores the
            // button to the label that fits the current installation state and update flag.
            DownloadProgress.Visibility = Visibility.Collapsed;
            m_downloadCancellation?.Dispose();
            m_downloadCancellation = null;
            // Re-enabled here because a cancel click disabled the button.
            ActionButton.IsEnabled = true;
            m_busy = false;
            ActionButton.Content = m_installation.IsInstalled
                ? m_text(m_updateAvailable ? "SuperRecovery.Action.Update" : "SuperRecovery.Action.Launch")
                : m_text("SuperRecovery.Action.Download");
        }
    }

    private void showLaunchFailure()
    {
        StateTitleText.Text = m_text("SuperRecovery.State.LaunchFailed");
        StateDetailText.Text = m_text("SuperRecovery.State.TryAgain");
    }

    /// <summary>
    /// Waits for the installer to exit, then re-reads the installation so the button reflects what
    /// was installed. The wait stops early if the page unloads.
    /// </summary>
    private async Task refreshAfterInstallerExitAsync(Process installerProcess)
    {
        try
        {
            await installerProcess.WaitForExitAsync(m_lifetime.Token);
            if (!m_lifetime.IsCancellationRequested)
            {
                refreshInstallation();
            }
        }
        catch (OperationCanceledException) when (m_lifetime.IsCancellationRequested)
        {
            // SuperWatchDog was closed while SuperSetup was active.
        }
        catch (InvalidOperationException)
        {
            // The process has already disappeared or exposed no exit event.
        }
        finally
        {
            // The process object is released whether the wait completed, was cancelled or failed.
            installerProcess.Dispose();
        }
    }
}
