/*
 * Collects files and folders from a multi-file picker, a folder picker or drag and drop into a
 * bound list, then runs a two-phase deletion job through SuperShredService. The run goes
 * StartButton_OnClick, RunTaskAsync, PrepareAsync (a plan or rejected targets), ApplyPlan, a
 * confirmation dialog, ExecuteAsync with progress into ApplyProgress, and finally ApplyResult and
 * WriteCompletionLog. The page's state is m_targets, the task and token-source pair that IsRunning
 * reads, and two flags. m_resultFinalized makes the next add replace a finished list.
 * m_deletionStarted decides whether Cancel must be confirmed. The Start button doubles as Cancel
 * while a run is active.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using SuperWatchDog.UI.Models;
using SuperWatchDog.UI.Services;
using WinFormsDialog = System.Windows.Forms.FolderBrowserDialog;
using WinFormsDialogResult = System.Windows.Forms.DialogResult;

namespace SuperWatchDog.UI.Views;

public partial class SuperShredPage : UserControl
{
    /// <summary>
    /// Status brushes handed to each row through SetState; being static, one set is shared by every
    /// page instance.
    /// </summary>
    private static readonly Brush WaitingBrush = new SolidColorBrush(Color.FromRgb(104, 121, 114));
    private static readonly Brush WorkingBrush = new SolidColorBrush(Color.FromRgb(28, 137, 87));
    private static readonly Brush SuccessBrush = new SolidColorBrush(Color.FromRgb(24, 139, 84));
    private static readonly Brush WarningBrush = new SolidColorBrush(Color.FromRgb(177, 113, 28));
    private static readonly Brush ErrorBrush = new SolidColorBrush(Color.FromRgb(190, 72, 61));

    private readonly SuperWatchDog.UI.Services.I18nService m_i18n;
    /// <summary>
    /// Owned by the page; both the prepare and execute phases go through this one instance.
    /// </summary>
    private readonly SuperShredService m_service = new();
    /// <summary>
    /// Bound to TargetList in the constructor, so every Add, Remove or Clear here is reflected in
    /// the list view.
    /// </summary>
    private readonly System.Collections.ObjectModel.ObservableCollection<SuperShredTargetItem> m_targets = new();
    /// <summary>
    /// Created per run in StartButton_OnClick and disposed and nulled in its finally; null while
    /// idle, which makes the `?.Cancel()` calls no-ops then.
    /// </summary>
    private CancellationTokenSource? m_taskCancellation;
    /// <summary>
    /// IsRunning reads this, and the add, remove, clear and drop handlers refuse to change the list
    /// while it is incomplete.
    /// </summary>
    private Task? m_runningTask;
    /// <summary>
    /// Set by ApplyResult once a run's outcome is shown; Start then stays disabled until Clear
    /// resets it or AddPaths replaces the list.
    /// </summary>
    private bool m_resultFinalized;
    /// <summary>
    /// True only between the user's confirmation and ExecuteAsync returning; while true, Cancel
    /// asks before stopping.
    /// </summary>
    private bool m_deletionStarted;

    public SuperShredPage(SuperWatchDog.UI.Services.I18nService i18n)
    {
        InitializeComponent();
        m_i18n = i18n;
        TargetList.ItemsSource = m_targets;
        ApplyText();
        UpdateSummary();
        ShredVisual.SetState(ShredVisualState.Idle);
        // Leaving the visual tree requests cancellation of the token passed to the service calls
        // of any active run.
        Unloaded += (_, _) => m_taskCancellation?.Cancel();
    }

    /// <summary>
    /// False both when no run was ever started and when the last run has finished.
    /// </summary>
    public bool IsRunning => m_runningTask is { IsCompleted: false };

    public async Task StopAsync()
    {
        // Cancels first, then waits, so a caller knows the run has actually ended; only
        // OperationCanceledException is swallowed, other exceptions reach the caller.
        m_taskCancellation?.Cancel();
        if (m_runningTask is not null)
        {
            try
            {
                await m_runningTask;
            }
            catch (OperationCanceledException)
            {
            }
        }
    }

    /// <summary>
    /// Fills the fixed labels from the localization service; called once, from the constructor.
    /// </summary>
    private void ApplyText()
    {
        HeroTitleText.Text = Text("SuperShred.Hero.Title");
        HeroDetailText.Text = Text("SuperShred.Hero.Detail");
        ListTitleText.Text = Text("SuperShred.List.Title");
        ListHintText.Text = Text("SuperShred.List.Hint");
        AddFilesText.Text = Text("SuperShred.Action.AddFiles");
        AddFolderText.Text = Text("SuperShred.Action.AddFolder");
        NameHeaderText.Text = Text("SuperShred.Column.Name");
        SizeHeaderText.Text = Text("SuperShred.Column.Size");
        StatusHeaderText.Text = Text("SuperShred.Column.Status");
        EmptyTitleText.Text = Text("SuperShred.Empty.Title");
        EmptyDetailText.Text = Text("SuperShred.Empty.Detail");
        ItemCountLabelText.Text = Text("SuperShred.Summary.Items");
        TotalSizeLabelText.Text = Text("SuperShred.Summary.Size");
        ProgressHintText.Text = Text("SuperShred.Progress.ReadyHint");
        ActionNoticeTitleText.Text = Text("SuperShred.Action.NoticeTitle");
        ActionNoticeText.Text = Text("SuperShred.Action.Notice");
        ClearButton.Content = Text("SuperShred.Action.Clear");
        StartButton.Content = Text("SuperShred.Action.Start");
        ResultTitleText.Text = Text("SuperShred.Ready.Title");
        ResultDetailText.Text = Text("SuperShred.Ready.Detail");
        ProgressTitleText.Text = Text("SuperShred.Progress.Ready");
        ProgressValueText.Text = Format("SuperShred.Progress.Percent", ("percent", "0"));
    }

    private void AddFilesButton_OnClick(object sender, RoutedEventArgs e)
    {
        // Only existing files can be picked, several at once; Filter is a localized string that
        // must follow the dialog's filter syntax.
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Multiselect = true,
            CheckFileExists = true,
            CheckPathExists = true,
            Title = Text("SuperShred.Picker.FilesTitle"),
            Filter = Text("SuperShred.Picker.AllFiles")
        };

        if (dialog.ShowDialog(Window.GetWindow(this)) == true)
        {
            AddPaths(dialog.FileNames);
        }
    }

    private void AddFolderButton_OnClick(object sender, RoutedEventArgs e)
    {
        // The WinForms folder dialog is disposable, hence the using; it yields one folder per
        // pick.
        using var dialog = new WinFormsDialog
        {
            Description = Text("SuperShred.Picker.FolderTitle"),
            UseDescriptionForTitle = true,
            ShowNewFolderButton = false
        };

        if (dialog.ShowDialog() == WinFormsDialogResult.OK)
        {
            // Wrapped in an array so a folder goes through the same normalization and dedupe as
            // files and drops.
            AddPaths(new[] { dialog.SelectedPath });
        }
    }

    private void Root_OnDragOver(object sender, System.Windows.DragEventArgs e)
    {
        // Shows the copy cursor only when idle and the data carries file paths; Handled stops
        // further routing of the event.
        e.Effects = !IsRunning && e.Data.GetDataPresent(System.Windows.DataFormats.FileDrop)
            ? System.Windows.DragDropEffects.Copy
            : System.Windows.DragDropEffects.None;
        e.Handled = true;
    }

    private void Root_OnDrop(object sender, System.Windows.DragEventArgs e)
    {
        // Matches the DragOver rule, so a drop during a run changes nothing.
        if (IsRunning || !e.Data.GetDataPresent(System.Windows.DataFormats.FileDrop))
        {
            return;
        }

        if (e.Data.GetData(System.Windows.DataFormats.FileDrop) is string[] paths)
        {
            AddPaths(paths);
        }
    }

    /// <summary>
    /// Each path is normalized, deduplicated, checked for existence and turned into a Ready row;
    /// folder sizes stay unknown until a plan measures them. The result card and summary are reset
    /// even when nothing was added.
    /// </summary>
    private void AddPaths(IEnumerable<string> paths)
    {
        // A finished run's list is replaced rather than extended.
        if (m_resultFinalized)
        {
            m_targets.Clear();
            m_resultFinalized = false;
        }

        foreach (var rawPath in paths)
        {
            string fullPath;
            try
            {
                // Paths are made absolute and lose a trailing separator. That way the same folder
                // dropped as "X\" and "X" is one entry and compares equal to the paths the plan
                // returns; a drive root keeps its separator, as "C:" alone would mean the current
                // folder. Paths that cannot be made absolute are skipped quietly.
                fullPath = Path.TrimEndingDirectorySeparator(Path.GetFullPath(rawPath));
            }
            catch
            {
                continue;
            }

            // Case-insensitive, so "C:\Data\a.txt" and "c:\data\A.TXT" become one entry.
            if (m_targets.Any(item => string.Equals(item.FullPath, fullPath, StringComparison.OrdinalIgnoreCase)))
            {
                continue;
            }

            // A path that is neither a folder nor a file, such as one deleted since it was picked,
            // is skipped.
            var isDirectory = Directory.Exists(fullPath);
            if (!isDirectory && !File.Exists(fullPath))
            {
                continue;
            }

            // Folders get a null size and are left out of the total; a file whose size cannot be
            // read also gets null and is shown as "0 B".
            var size = isDirectory ? null : TryGetFileSize(fullPath);
            m_targets.Add(new SuperShredTargetItem(
                fullPath,
                isDirectory,
                size,
                isDirectory ? Text("SuperShred.Size.Pending") : FormatBytes(size ?? 0),
                Text("SuperShred.Status.Ready"),
                WaitingBrush,
                Text("SuperShred.Action.Remove")));
        }

        ResetResultCard();
        UpdateSummary();
    }

    private void RemoveTargetButton_OnClick(object sender, RoutedEventArgs e)
    {
        // The row item is read from the clicked button's Tag; anything else, or a click during a
        // run, is ignored.
        if (IsRunning || sender is not Button button || button.Tag is not SuperShredTargetItem item)
        {
            return;
        }

        m_targets.Remove(item);
        ResetResultCard();
        UpdateSummary();
    }

    private void ClearButton_OnClick(object sender, RoutedEventArgs e)
    {
        if (IsRunning)
        {
            return;
        }

        m_targets.Clear();
        m_resultFinalized = false;
        ResetResultCard();
        UpdateSummary();
    }

    /// <summary>
    /// When a run is active this acts as Cancel; otherwise it starts a run. Being async void, it
    /// must catch everything the run throws itself.
    /// </summary>
    private async void StartButton_OnClick(object sender, RoutedEventArgs e)
    {
        if (IsRunning)
        {
            // Before deletion starts, during checking or at the confirm dialog, cancelling needs
            // no confirmation.
            if (m_deletionStarted)
            {
                var confirmStop = SwdMessageDialog.Show(Window.GetWindow(this),
                    Text("SuperShred.Stop.Message"), Text("SuperShred.Stop.Title"),
                    MessageBoxButton.YesNo, MessageBoxImage.Warning,
                    Text("SuperShred.Stop.Primary"), Text("SuperShred.Stop.Secondary"));
                // The run may have ended while the dialog was open; then there is nothing to stop.
                if (confirmStop != MessageBoxResult.Yes || !IsRunning) return;
            }

            // Disabled to stop repeated clicks; the finally block of the handler awaiting the run
            // enables it again.
            m_taskCancellation?.Cancel();
            StartButton.IsEnabled = false;
            ProgressTitleText.Text = Text("SuperShred.Progress.Stopping");
            ProgressHintText.Text = Text("SuperShred.Progress.StoppingHint");
            ShredVisual.SetState(ShredVisualState.Stopping);
            return;
        }

        if (m_targets.Count == 0)
        {
            SwdMessageDialog.Show(Window.GetWindow(this), Text("SuperShred.Empty.Message"),
                Text("SuperShred.Title"), MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // A fresh token source per run, as a cancelled one cannot be reused.
        m_taskCancellation = new CancellationTokenSource();
        // Stored so IsRunning, StopAsync and the Cancel branch above can see the run.
        m_runningTask = RunTaskAsync(m_taskCancellation.Token);
        try
        {
            await m_runningTask;
        }
        catch (Exception exception)
        {
            // Any exception escaping the run is turned into a failed-run display instead of
            // leaving this async void handler.
            HandleUnexpectedFailure(exception);
        }
        finally
        {
            // Runs after success, cancellation or failure alike, clearing the run state and
            // restoring the buttons.
            m_runningTask = null;
            m_taskCancellation.Dispose();
            m_taskCancellation = null;
            SetInteractionEnabled(true);
        }
    }

    /// <summary>
    /// Runs one job end to end on the UI thread; returning normally covers success, rejection, a
    /// declined confirmation and cancellation before deletion.
    /// </summary>
    private async Task RunTaskAsync(CancellationToken cancellationToken)
    {
        // Both flags start clear, so a previous run's state cannot leak into this one.
        m_resultFinalized = false;
        m_deletionStarted = false;
        SetInteractionEnabled(false);
        // During checking the same button already offers Cancel, and is re-enabled after
        // SetInteractionEnabled(false) turned it off.
        StartButton.Content = Text("SuperShred.Action.Cancel");
        StartButton.Tag = "\uE71A";
        StartButton.IsEnabled = true;
        TaskProgressBar.Value = 0;
        ProgressTitleText.Text = Text("SuperShred.Progress.Preparing");
        ProgressHintText.Text = Text("SuperShred.Progress.PreparingHint");
        ProgressValueText.Text = Format("SuperShred.Progress.Percent", ("percent", "0"));
        CurrentPathText.Text = Text("SuperShred.Progress.Checking");
        HideAnimationFile();
        ShredVisual.SetProgress(0);
        ShredVisual.SetState(ShredVisualState.Preparing);
        // Every row shows Checking and cannot be removed while the plan is built.
        foreach (var item in m_targets)
        {
            item.SetState(Text("SuperShred.Status.Checking"), WorkingBrush, false);
        }

        SuperShredPlanResult prepared;
        try
        {
            prepared = await m_service.PrepareAsync(m_targets.Select(item => item.FullPath), cancellationToken);
        }
        catch (OperationCanceledException)
        {
            MarkAllCanceled();
            ShowCanceledResult();
            return;
        }

        // With no plan nothing is deleted: rows show their reject reasons and the dialog gives the
        // rejected count, while the list stays for the user to edit and retry.
        if (prepared.Plan is null)
        {
            ApplyRejectedTargets(prepared.RejectedTargets);
            ShredVisual.SetState(ShredVisualState.Idle);
            ProgressTitleText.Text = Text("SuperShred.Progress.Ready");
            ProgressHintText.Text = Text("SuperShred.Progress.ReadyHint");
            CurrentPathText.Text = string.Empty;
            HideAnimationFile();
            SwdMessageDialog.Show(Window.GetWindow(this),
                Format("SuperShred.Validation.Message", ("count", prepared.RejectedTargets.Count.ToString())),
                Text("SuperShred.Validation.Title"), MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Applied before the dialog so the list and total show measured sizes, including folder
        // contents.
        ApplyPlan(prepared.Plan);

        var confirmed = SwdMessageDialog.Show(Window.GetWindow(this),
            Format("SuperShred.Confirm.Message",
                ("items", prepared.Plan.Targets.Count.ToString()),
                ("files", prepared.Plan.Files.Count.ToString()),
                ("size", FormatBytes(prepared.Plan.TotalBytes))),
            Text("SuperShred.Confirm.Title"), MessageBoxButton.YesNo, MessageBoxImage.Warning,
            Text("SuperShred.Confirm.Primary"), Text("SuperShred.Confirm.Secondary"));
        // Declining restores every row to Ready and removable; nothing has been deleted.
        if (confirmed != MessageBoxResult.Yes)
        {
            ShredVisual.SetState(ShredVisualState.Idle);
            ProgressTitleText.Text = Text("SuperShred.Progress.Ready");
            ProgressHintText.Text = Text("SuperShred.Progress.ReadyHint");
            CurrentPathText.Text = string.Empty;
            HideAnimationFile();
            foreach (var item in m_targets)
            {
                item.SetState(Text("SuperShred.Status.Ready"), WaitingBrush, true);
            }
            return;
        }

        StartButton.Content = Text("SuperShred.Action.Cancel");
        StartButton.Tag = "\uE71A";
        StartButton.IsEnabled = true;
        ProgressTitleText.Text = Text("SuperShred.Progress.Running");
        ProgressHintText.Text = Text("SuperShred.Progress.RunningHint");
        ShredVisual.SetState(ShredVisualState.Running);
        // From here on, Cancel asks for confirmation first.
        m_deletionStarted = true;
        // Progress<T> created on the UI thread posts each report back to that thread, so
        // ApplyProgress may touch controls.
        var progress = new Progress<SuperShredProgress>(value => ApplyProgress(prepared.Plan, value));
        // Cancellation during this phase is read from result.Canceled in ApplyResult and
        // WriteCompletionLog.
        var result = await m_service.ExecuteAsync(prepared.Plan, progress, cancellationToken);
        m_deletionStarted = false;
        ApplyResult(prepared.Plan, result);
        // Only runs that reached execution are logged here; rejected, declined or early-cancelled
        // runs are not.
        WriteCompletionLog(result);
    }

    /// <summary>
    /// Each row is matched to its plan target by PathsEqual; a row with no match keeps its old size
    /// and status. The total label shows the plan total, not the sum of row sizes.
    /// </summary>
    private void ApplyPlan(SuperShredPlan plan)
    {
        foreach (var item in m_targets)
        {
            var target = plan.Targets.FirstOrDefault(candidate => PathsEqual(candidate.Path, item.FullPath));
            if (target is null)
            {
                continue;
            }

            item.SizeBytes = target.TotalBytes;
            item.SizeText = FormatBytes(target.TotalBytes);
            item.SetState(Text("SuperShred.Status.Ready"), WaitingBrush, false);
        }

        TotalSizeValueText.Text = FormatBytes(plan.TotalBytes);
    }

    private void ApplyProgress(SuperShredPlan plan, SuperShredProgress progress)
    {
        // Bytes decide the percent when known, else files; with no files at all it is 100. For
        // example, 512 of 2048 bytes gives 25, and with zero bytes 3 of 4 files gives 75.
        var percent = progress.TotalBytes > 0
            ? Math.Clamp(progress.CompletedBytes * 100.0 / progress.TotalBytes, 0, 100)
            : progress.TotalFiles == 0 ? 100 : Math.Clamp(progress.CompletedFiles * 100.0 / progress.TotalFiles, 0, 100);
        TaskProgressBar.Value = percent;
        ShredVisual.SetProgress(percent);
        // Math.Round rounds halves to even by default, so 12.5 is shown as 12 and 13.5 as 14.
        ProgressValueText.Text = Format("SuperShred.Progress.Percent", ("percent", Math.Round(percent).ToString("0")));
        CurrentPathText.Text = progress.CurrentPath;
        ShowAnimationFile(progress.CurrentPath);

        // A row is marked Processing when the current path is the row itself or lies under its
        // folder. Nothing resets it here, so it keeps that status until ApplyResult sets final
        // states.
        foreach (var item in m_targets)
        {
            if (IsTargetForPath(item.FullPath, item.IsDirectory, progress.CurrentPath))
            {
                item.SetState(Text("SuperShred.Status.Processing"), WorkingBrush, false);
            }
        }

    }

    private void ApplyResult(SuperShredPlan plan, SuperShredExecutionResult result)
    {
        m_resultFinalized = true;
        // A cancelled run leaves the bar where it stopped; otherwise it is filled.
        TaskProgressBar.Value = result.Canceled ? TaskProgressBar.Value : 100;
        ProgressTitleText.Text = result.Canceled ? Text("SuperShred.Progress.Canceled") : Text("SuperShred.Progress.Completed");
        ProgressHintText.Text = result.Canceled ? Text("SuperShred.Progress.CanceledHint") : Text("SuperShred.Progress.CompletedHint");
        ShredVisual.SetProgress(TaskProgressBar.Value);
        ShredVisual.SetState(result.Canceled ? ShredVisualState.Stopped : ShredVisualState.Completed);
        // The percent text is replaced by completed and total file counts.
        ProgressValueText.Text = Format("SuperShred.Progress.FileCount",
            ("completed", result.Succeeded.ToString()),
            ("total", result.Files.Count.ToString()));
        CurrentPathText.Text = string.Empty;
        HideAnimationFile();

        foreach (var item in m_targets)
        {
            // Collects the file results that belong to this row, using prefix matching for folder
            // rows.
            var itemResults = result.Files
                .Where(file => IsTargetForPath(item.FullPath, item.IsDirectory, file.Path))
                .ToList();
            var directoryFailed = result.UndeletedDirectories.Any(path => IsTargetForPath(item.FullPath, item.IsDirectory, path));
            var (state, brush) = ResolveTargetState(itemResults, directoryFailed);
            item.SetState(state, brush, true);
        }

        // Cancellation takes precedence, so a cancelled run with failures still shows the
        // cancelled card.
        var hasIssues = result.Failed > 0 || result.Skipped > 0 || result.UndeletedDirectories.Count > 0;
        if (result.Canceled)
        {
            ResultCard.Background = new SolidColorBrush(Color.FromRgb(255, 248, 232));
            ResultCard.BorderBrush = new SolidColorBrush(Color.FromRgb(235, 218, 172));
            ResultTitleText.Text = Text("SuperShred.Result.Canceled.Title");
            ResultDetailText.Text = Format("SuperShred.Result.Canceled.Detail", ("succeeded", result.Succeeded.ToString()));
        }
        else if (hasIssues)
        {
            ResultCard.Background = new SolidColorBrush(Color.FromRgb(255, 247, 235));
            ResultCard.BorderBrush = new SolidColorBrush(Color.FromRgb(239, 214, 177));
            ResultTitleText.Text = Text("SuperShred.Result.Partial.Title");
            ResultDetailText.Text = Format("SuperShred.Result.Partial.Detail", ("succeeded", result.Succeeded.ToString()));
        }
        else
        {
            ResultCard.Background = new SolidColorBrush(Color.FromRgb(237, 248, 242));
            ResultCard.BorderBrush = new SolidColorBrush(Color.FromRgb(200, 230, 214));
            ResultTitleText.Text = Text("SuperShred.Result.Success.Title");
            ResultDetailText.Text = Format("SuperShred.Result.Success.Detail", ("count", result.Succeeded.ToString()));
        }

    }

    /// <summary>
    /// Rules are checked in order and the first match wins. A folder with 3 deleted files and an
    /// undeleted subfolder gives Partial. Results with one Canceled and one Failed give Canceled,
    /// because that check precedes Partial. No results and no folder failure, as for an empty
    /// folder, give Completed.
    /// </summary>
    private (string Text, Brush Brush) ResolveTargetState(IReadOnlyList<SuperShredFileResult> results, bool directoryFailed)
    {
        if (directoryFailed)
        {
            return results.Any(item => item.Outcome == SuperShredFileOutcome.Succeeded)
                ? (Text("SuperShred.Status.Partial"), WarningBrush)
                : (Text("SuperShred.Status.Failed"), ErrorBrush);
        }

        if (results.Count == 0)
        {
            return (Text("SuperShred.Status.Completed"), SuccessBrush);
        }

        if (results.All(item => item.Outcome == SuperShredFileOutcome.Succeeded))
        {
            return (Text("SuperShred.Status.Completed"), SuccessBrush);
        }

        if (results.Any(item => item.Outcome == SuperShredFileOutcome.Canceled))
        {
            return (Text("SuperShred.Status.Canceled"), WarningBrush);
        }

        if (results.Any(item => item.Outcome == SuperShredFileOutcome.Succeeded))
        {
            return (Text("SuperShred.Status.Partial"), WarningBrush);
        }

        // The next three rules apply only when every result shares one outcome and reason; a mix
        // of reasons falls through to Failed.
        if (results.All(item => item.Outcome == SuperShredFileOutcome.Skipped
            && item.FailureReason == SuperShredFailureReason.Changed))
        {
            return (Text("SuperShred.Status.Changed"), WarningBrush);
        }

        if (results.All(item => item.Outcome == SuperShredFileOutcome.Failed
            && item.FailureReason == SuperShredFailureReason.InUse))
        {
            return (Text("SuperShred.Status.InUse"), WarningBrush);
        }

        if (results.All(item => item.Outcome == SuperShredFileOutcome.Failed
            && item.FailureReason == SuperShredFailureReason.AccessDenied))
        {
            return (Text("SuperShred.Status.Unavailable"), ErrorBrush);
        }

        return (Text("SuperShred.Status.Failed"), ErrorBrush);
    }

    /// <summary>
    /// Rows without a reject entry go back to Ready; every row becomes removable again.
    /// </summary>
    private void ApplyRejectedTargets(IReadOnlyList<SuperShredRejectedTarget> rejectedTargets)
    {
        foreach (var item in m_targets)
        {
            var rejected = rejectedTargets.FirstOrDefault(candidate => PathsEqual(candidate.Path, item.FullPath));
            if (rejected is null)
            {
                item.SetState(Text("SuperShred.Status.Ready"), WaitingBrush, true);
                continue;
            }

            item.SetState(Text(RejectReasonKey(rejected.Reason)), ErrorBrush, true);
        }
    }

    /// <summary>
    /// Several reasons share one status key; any value not listed maps to the Invalid key.
    /// </summary>
    private static string RejectReasonKey(SuperShredRejectReason reason) => reason switch
    {
        SuperShredRejectReason.NotFound or SuperShredRejectReason.Changed => "SuperShred.Status.Changed",
        SuperShredRejectReason.CannotAccess => "SuperShred.Status.Unavailable",
        SuperShredRejectReason.ProtectedLocation or SuperShredRejectReason.SystemItem => "SuperShred.Status.Protected",
        SuperShredRejectReason.Vault => "SuperShred.Status.Vault",
        SuperShredRejectReason.ReparsePoint => "SuperShred.Status.Linked",
        SuperShredRejectReason.HardLink => "SuperShred.Status.SharedFile",
        _ => "SuperShred.Status.Invalid"
    };

    private void MarkAllCanceled()
    {
        foreach (var item in m_targets)
        {
            item.SetState(Text("SuperShred.Status.Canceled"), WarningBrush, true);
        }
    }

    private void ShowCanceledResult()
    {
        ProgressTitleText.Text = Text("SuperShred.Progress.Canceled");
        ProgressHintText.Text = Text("SuperShred.Progress.CanceledHint");
        ShredVisual.SetState(ShredVisualState.Stopped);
        HideAnimationFile();
        ResultTitleText.Text = Text("SuperShred.Result.Canceled.Title");
        ResultDetailText.Text = Text("SuperShred.Result.Canceled.BeforeStart");
    }

    /// <summary>
    /// Enabling restores the idle controls. Disabling keeps Start enabled only if it already reads
    /// Cancel, which it detects by comparing its text with the localized string.
    /// </summary>
    private void SetInteractionEnabled(bool enabled)
    {
        AddFilesButton.IsEnabled = enabled;
        AddFolderButton.IsEnabled = enabled;
        ClearButton.IsEnabled = enabled && m_targets.Count > 0;
        // After a finished run Start stays disabled, even with rows present, until the list is
        // cleared or replaced.
        StartButton.IsEnabled = enabled
            ? m_targets.Count > 0 && !m_resultFinalized
            : StartButton.Content?.ToString() == Text("SuperShred.Action.Cancel");
        if (enabled)
        {
            // Enabling also ends any deletion phase, restores the Start label and icon, and makes
            // every row removable.
            m_deletionStarted = false;
            StartButton.Content = Text("SuperShred.Action.Start");
            StartButton.Tag = "\uE768";
            foreach (var item in m_targets)
            {
                item.CanRemove = true;
            }
        }
    }

    private void UpdateSummary()
    {
        EmptyPanel.Visibility = m_targets.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        ItemCountValueText.Text = m_targets.Count.ToString();
        // Rows with null size, folders before a plan measures them, add nothing to the total.
        TotalSizeValueText.Text = FormatBytes(m_targets.Where(item => item.SizeBytes.HasValue).Sum(item => item.SizeBytes!.Value));
        ClearButton.IsEnabled = m_targets.Count > 0 && !IsRunning;
        StartButton.IsEnabled = m_targets.Count > 0 && !IsRunning && !m_resultFinalized;
    }

    /// <summary>
    /// Puts the result card, progress and animation back to their idle look; called after every
    /// list change.
    /// </summary>
    private void ResetResultCard()
    {
        ResultCard.Background = new SolidColorBrush(Color.FromRgb(243, 248, 245));
        ResultCard.BorderBrush = new SolidColorBrush(Color.FromRgb(222, 234, 228));
        ResultTitleText.Text = Text("SuperShred.Ready.Title");
        ResultDetailText.Text = Text("SuperShred.Ready.Detail");
        TaskProgressBar.Value = 0;
        ProgressValueText.Text = Format("SuperShred.Progress.Percent", ("percent", "0"));
        CurrentPathText.Text = string.Empty;
        HideAnimationFile();
        ProgressTitleText.Text = Text("SuperShred.Progress.Ready");
        ProgressHintText.Text = Text("SuperShred.Progress.ReadyHint");
        ShredVisual.SetProgress(0);
        ShredVisual.SetState(ShredVisualState.Idle);
    }

    private void ShowAnimationFile(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            HideAnimationFile();
            return;
        }

        var fileName = Path.GetFileName(path);
        // Shows only the file name; a path ending in a separator has none, so the full path is
        // shown instead. The tooltip always holds the full path.
        AnimationFileNameText.Text = string.IsNullOrWhiteSpace(fileName) ? path : fileName;
        AnimationFileNameText.ToolTip = path;
        AnimationFileCard.Visibility = Visibility.Visible;
    }

    private void HideAnimationFile()
    {
        AnimationFileCard.Visibility = Visibility.Collapsed;
        AnimationFileNameText.Text = string.Empty;
        AnimationFileNameText.ToolTip = null;
    }

    private void WriteCompletionLog(SuperShredExecutionResult result)
    {
        LocalOperationLog.AppendEvent("SuperShred", result.Canceled ? "SuperShredCanceled" : "SuperShredCompleted",
            result.Canceled ? "Logs.EventDetail.SuperShredCanceled" : "Logs.EventDetail.SuperShredCompleted", new Dictionary<string, string>
            {
                ["succeeded"] = result.Succeeded.ToString(),
                ["failed"] = result.Failed.ToString(),
                ["skipped"] = result.Skipped.ToString(),
                ["folders"] = result.UndeletedDirectories.Count.ToString()
            }, level: result.Failed + result.Skipped + result.UndeletedDirectories.Count > 0 ? "Warning" : result.Canceled ? "Info" : "Success");
    }

    /// <summary>
    /// Every row is marked Failed whatever was deleted before the exception. The exception message
    /// goes only to the log; the dialog shows fixed localized text.
    /// </summary>
    private void HandleUnexpectedFailure(Exception exception)
    {
        m_deletionStarted = false;
        ShredVisual.SetState(ShredVisualState.Stopped);
        HideAnimationFile();
        ProgressTitleText.Text = Text("SuperShred.Progress.Failed");
        ProgressHintText.Text = Text("SuperShred.Progress.FailedHint");
        CurrentPathText.Text = string.Empty;
        ResultCard.Background = new SolidColorBrush(Color.FromRgb(255, 247, 235));
        ResultCard.BorderBrush = new SolidColorBrush(Color.FromRgb(239, 214, 177));
        ResultTitleText.Text = Text("SuperShred.Result.Error.Title");
        ResultDetailText.Text = Text("SuperShred.Result.Error.Detail");
        foreach (var item in m_targets)
        {
            item.SetState(Text("SuperShred.Status.Failed"), ErrorBrush, true);
        }

        LocalOperationLog.AppendEvent("SuperShred", "SuperShredFailed", "Logs.EventDetail.SuperShredFailed",
            new Dictionary<string, string>(), level: "Warning", detail: exception.Message);
        SwdMessageDialog.Show(Window.GetWindow(this), Text("SuperShred.Result.Error.Detail"), Text("SuperShred.Result.Error.Title"),
            MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    private string Text(string key) => m_i18n.GetString(key);

    /// <summary>
    /// Builds a dictionary from the pairs; a repeated name makes ToDictionary throw
    /// ArgumentException.
    /// </summary>
    private string Format(string key, params (string Name, string Value)[] values)
        => m_i18n.Format(key, values.ToDictionary(item => item.Name, item => item.Value));

    /// <summary>
    /// Any exception while reading the length yields null.
    /// </summary>
    private static long? TryGetFileSize(string path)
    {
        try
        {
            return new FileInfo(path).Length;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Thresholds are powers of 1024, and "0.##" drops trailing zeros: 1023 gives "1023 B", 1536
    /// gives "1.5 KB", 2048 gives "2 KB". The decimal separator follows the current culture.
    /// </summary>
    private static string FormatBytes(long bytes) => bytes switch
    {
        >= 1024L * 1024 * 1024 => $"{bytes / 1024d / 1024 / 1024:0.##} GB",
        >= 1024L * 1024 => $"{bytes / 1024d / 1024:0.##} MB",
        >= 1024L => $"{bytes / 1024d:0.##} KB",
        _ => $"{bytes} B"
    };

    /// <summary>
    /// Folder rows match themselves and every path beneath them; file rows match only their exact
    /// path.
    /// </summary>
    private static bool IsTargetForPath(string targetPath, bool isDirectory, string filePath)
        => isDirectory ? IsSameOrChild(filePath, targetPath) : PathsEqual(targetPath, filePath);

    /// <summary>
    /// Both sides are made absolute, stripped of trailing separators and compared
    /// case-insensitively, so "C:\Data\" equals "c:\data".
    /// </summary>
    private static bool PathsEqual(string left, string right)
        => string.Equals(Path.GetFullPath(left).TrimEnd(Path.DirectorySeparatorChar),
            Path.GetFullPath(right).TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase);

    private static bool IsSameOrChild(string path, string root)
    {
        // Appending a separator to both sides prevents false prefixes: root "C:\Data" becomes
        // "C:\Data\", which is not a prefix of "C:\Data2\x\", while "C:\Data" itself still
        // matches.
        var normalizedPath = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        var normalizedRoot = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        return normalizedPath.StartsWith(normalizedRoot, StringComparison.OrdinalIgnoreCase);
    }
}
