/*
 * Drives the vault area of the main window and the tray's vault menu. The tray handlers first
 * bring the window forward, reload status and select the target vault, then send a service
 * command. The vault page is rebuilt by each render from shared fields: `_selectedVaultId`,
 * `_isCreatingVault`, `_vaultCreatePage`, `_bVaultCommandRunning` and `_vaultStatusAvailable`. The
 * page is the empty page, the create form or the filled list, chosen by those fields and the vault
 * count. The file also derives free mount letters, the default vault file name and the text for
 * status, hints and events.
 */
using Microsoft.Win32;
using SuperWatchDog.Licensing;
using SuperWatchDog.UI.Services;
using SuperWatchDog.UI.Services.Licensing;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;

namespace SuperWatchDog.UI.Views;

public partial class MainWindow
{
    /// <summary>
    /// Builds the tray menu from the raw `vaultListJson` value rather than `CurrentVaults()`. Blank
    /// names fall back to the localized default name. Each entry's state comes from
    /// `TrayVaultState`, so the menu is a snapshot and must be rebuilt after any status change.
    /// </summary>
    private IReadOnlyList<TrayVaultMenuEntry> TrayVaultMenuSnapshot()
    {
        return VaultListParser.Parse(Value("vaultListJson"))
            .Select(item => new TrayVaultMenuEntry(
                item.Id,
                string.IsNullOrWhiteSpace(item.Name) ? Text("Vault.DefaultName") : item.Name,
                TrayVaultState(item)))
            .ToList();
    }

    /// <summary>
    /// The order of checks is the priority. A running command marks every vault Busy, even a
    /// missing one. Then status problems, pending recovery work and an "Unconfigured" status (any
    /// case) give Unavailable, ahead of Missing, Opened and Locked. Closed is the fallback when
    /// none apply.
    /// </summary>
    private TrayVaultMenuState TrayVaultState(VaultItem item)
    {
        if (_bVaultCommandRunning)
        {
            return TrayVaultMenuState.Busy;
        }
        if (!_vaultStatusAvailable || item.RecoveryKeySavePending || item.RecoveryPasswordResetPending ||
            string.Equals(item.Status, "Unconfigured", System.StringComparison.OrdinalIgnoreCase))
        {
            return TrayVaultMenuState.Unavailable;
        }
        if (VaultUiFormatter.IsVaultMissing(item))
        {
            return TrayVaultMenuState.Missing;
        }
        if (VaultUiFormatter.IsVaultOpened(item))
        {
            return TrayVaultMenuState.Opened;
        }
        return VaultUiFormatter.IsVaultLocked(item)
            ? TrayVaultMenuState.Locked
            : TrayVaultMenuState.Closed;
    }

    /// <summary>
    /// Only shows and selects the vault, so it passes `requireIdle: false`: managing is allowed
    /// while a command is still running.
    /// </summary>
    private async Task ManageVaultFromTrayAsync(string vaultId)
    {
        await PrepareVaultFromTrayAsync(vaultId, requireIdle: false);
    }

    private async Task OpenVaultFromTrayAsync(string vaultId)
    {
        if (await PrepareVaultFromTrayAsync(vaultId, requireIdle: true) is not null)
        {
            // The command is sent without a vault id, so it relies on `PrepareVaultFromTrayAsync`
            // having just made this vault the selection.
            await SendVaultCommandAsync("OpenVault", bRequiresPassword: true);
        }
    }

    private async Task EnterVaultFromTrayAsync(string vaultId)
    {
        // A null result covers a blank id, an unknown id and a running command alike; each of them
        // just returns silently.
        var vault = await PrepareVaultFromTrayAsync(vaultId, requireIdle: true);
        if (vault is null)
        {
            return;
        }

        // Entering needs a mounted vault. A closed or locked vault gets an information dialog
        // instead of a shell window.
        if (!VaultUiFormatter.IsVaultOpened(vault))
        {
            SwdMessageDialog.Show(this, Text("Vault.Enter.NotOpened"), Text("Vault.Title"), image: System.Windows.MessageBoxImage.Information);
            return;
        }

        VaultShellOpenService.OpenMountedVaultRoot(vault.MountLetter);
    }

    private async Task CloseVaultFromTrayAsync(string vaultId)
    {
        if (await PrepareVaultFromTrayAsync(vaultId, requireIdle: true) is not null)
        {
            await SendVaultCommandAsync("LockVault", bRequiresPassword: false);
        }
    }

    private async Task DismountVaultFromTrayAsync(string vaultId)
    {
        if (await PrepareVaultFromTrayAsync(vaultId, requireIdle: true) is not null)
        {
            await SendVaultCommandAsync("DismountVault", bRequiresPassword: false);
        }
    }

    /// <summary>
    /// Brings the main window forward and reloads status for the Vault page before looking up the
    /// id. The lookup therefore runs against fresh data and uses an ordinal, case-sensitive
    /// comparison.
    /// </summary>
    private async Task<VaultItem?> PrepareVaultFromTrayAsync(string vaultId, bool requireIdle)
    {
        ShowMainWindowFromTray();
        await LoadStatusAsync(AppPage.Vault);
        if (string.IsNullOrWhiteSpace(vaultId))
        {
            return null;
        }

        var vault = CurrentVaults().FirstOrDefault(item => string.Equals(item.Id, vaultId, System.StringComparison.Ordinal));
        if (vault is null)
        {
            return null;
        }

        // Leaving create mode here discards any half-filled create form, so the tray target can be
        // shown as the selection.
        _isCreatingVault = false;
        _vaultCreatePage = null;
        _selectedVaultId = vault.Id;
        RenderCurrentPage();
        // Selection and rendering happen even when the result is null because of a running
        // command. The window therefore still shows the vault while the action itself is refused.
        return requireIdle && _bVaultCommandRunning ? null : vault;
    }

    /// <summary>
    /// Keeps `_selectedVaultId` pointing at an existing vault. A valid selection is kept; an empty
    /// list clears it; a missing or stale id falls back to the first vault. In create mode it is
    /// left untouched, because create mode keeps the selection empty on purpose.
    /// </summary>
    private void EnsureSelectedVault(IReadOnlyCollection<VaultItem> vaults)
    {
        if (_isCreatingVault)
        {
            return;
        }

        if (vaults.Count == 0)
        {
            _selectedVaultId = string.Empty;
            return;
        }

        if (!string.IsNullOrWhiteSpace(_selectedVaultId) && vaults.Any(item => item.Id == _selectedVaultId))
        {
            return;
        }

        _selectedVaultId = vaults.First().Id;
    }

    private VaultItem? SelectedVault()
    {
        if (_isCreatingVault)
        {
            return null;
        }

        var vaults = CurrentVaults();
        // A stale id falls back to the first vault, so this returns null only in create mode or
        // when there are no vaults.
        return vaults.FirstOrDefault(item => item.Id == _selectedVaultId) ?? vaults.FirstOrDefault();
    }

    /// <summary>
    /// Moves the selection one step in a ring of vaults. An unknown current id is treated as index
    /// 0, so the first step from no selection lands on index 1 or the last index.
    /// </summary>
    private void SelectAdjacentVault(int nDirection)
    {
        var vaults = CurrentVaults();
        if (vaults.Count == 0)
        {
            return;
        }

        _isCreatingVault = false;
        _vaultCreatePage = null;
        var currentIndex = vaults.FindIndex(item => item.Id == _selectedVaultId);
        if (currentIndex < 0)
        {
            currentIndex = 0;
        }

        // Adding `Count` keeps the left operand non-negative for the ±1 steps used by the
        // carousel. With 3 vaults at index 0 and direction -1, (0 - 1 + 3) % 3 = 2, the last
        // vault; at index 2 with +1, (2 + 1 + 3) % 3 = 0.
        var nextIndex = (currentIndex + nDirection + vaults.Count) % vaults.Count;
        _selectedVaultId = vaults[nextIndex].Id;
    }

    /// <summary>
    /// Turns a semicolon-separated event list into one localized line per event. Blank pieces and
    /// "ServiceReady" (any case) are dropped. Each remaining name is looked up as "Event." plus the
    /// name, falling back to the raw name. For example, "ServiceReady;VaultOpened;" gives one line
    /// for "Event.VaultOpened".
    /// </summary>
    private string FormatEvents(string value)
    {
        var items = value.Split(';')
            .Where(item => !string.IsNullOrWhiteSpace(item))
            .Where(item => !string.Equals(item, "ServiceReady", System.StringComparison.OrdinalIgnoreCase))
            .Select(item => _i18n.GetString("Event." + item, item));
        return string.Join("\n", items);
    }

    /// <summary>
    /// Unknown states display as their raw value, because the raw value is the lookup fallback.
    /// </summary>
    private string DisplayState(string value)
    {
        return _i18n.GetString("State." + value, value);
    }

    private IReadOnlyList<string> RecentGlobalEvents()
    {
        // Reads one page of today's local operation log. Only user timeline entries are kept, at
        // most three, formatted as single lines. The order of those three is then reversed.
        var page = LocalOperationLog.Query(new LocalOperationLogQuery(System.DateTime.Today, string.Empty, 0, 20));
        return page.Items
            .Where(OperationLogDisplayFormatter.IsUserTimelineEntry)
            .Take(3)
            .Select(item => OperationLogDisplayFormatter.CreateSingleLine(item, Text))
            .Reverse()
            .ToList();
    }

    /// <summary>
    /// Prefers the first free letter from S to Z, then any free letter from C up, and only then
    /// "S". Example: vaults on S and drives C and D leave E–R and T–Z free, so T is chosen. If
    /// every letter is taken, "S" is returned even though it is in use.
    /// </summary>
    private string NextDefaultMountLetter()
    {
        var letters = AvailableMountLetters().ToList();
        return letters.FirstOrDefault(item => item.Length == 1 && item[0] >= 'S' && item[0] <= 'Z')
            ?? letters.FirstOrDefault()
            ?? "S";
    }

    /// <summary>
    /// Free letters are C to Z minus two groups: letters claimed by known vaults (first character
    /// uppercased, with blank and "-" ignored) and letters of current logical drives. A and B are
    /// never offered.
    /// </summary>
    private IReadOnlyList<string> AvailableMountLetters()
    {
        var unavailable = CurrentVaults()
            .Select(item => item.MountLetter)
            .Where(item => !string.IsNullOrWhiteSpace(item) && item != "-")
            .Select(item => char.ToUpperInvariant(item[0]))
            .ToHashSet();
        foreach (var drive in Directory.GetLogicalDrives())
        {
            if (string.IsNullOrWhiteSpace(drive) || !char.IsLetter(drive[0]))
            {
                continue;
            }
            // Drive roots such as "C:\" contribute only their uppercased first letter; entries not
            // starting with a letter are skipped.
            unavailable.Add(char.ToUpperInvariant(drive[0]));
        }

        var available = new List<string>();
        for (var letter = 'C'; letter <= 'Z'; letter++)
        {
            if (!unavailable.Contains(letter))
            {
                available.Add(letter.ToString());
            }
        }

        return available;
    }

    private System.Windows.Controls.Grid CreateVaultWorkspace()
    {
        var vaults = CurrentVaults();
        // Height follows the mode: the create form, the empty page and the filled page each have
        // their own height, and create mode wins even when vaults exist.
        var grid = new System.Windows.Controls.Grid
        {
            Height = _isCreatingVault ? CreateVaultWorkspaceHeight() : vaults.Count == 0 ? EmptyVaultWorkspaceHeight() : FilledVaultWorkspaceHeight()
        };
        // Create mode and the empty state share the detail panel, which itself chooses between the
        // create form and the empty page.
        if (vaults.Count == 0 || _isCreatingVault)
        {
            grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition());
            var detailPanel = CreateVaultDetailPanel();
            System.Windows.Controls.Grid.SetColumn(detailPanel, 0);
            grid.Children.Add(detailPanel);
            return grid;
        }

        grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition());
        var filled = CreateVaultFilledPage(vaults);
        System.Windows.Controls.Grid.SetColumn(filled, 0);
        grid.Children.Add(filled);
        return grid;
    }

    /// <summary>
    /// Builds a fresh filled page on every render, wiring each page event to a handler in this
    /// window. The old page and its subscriptions are dropped with it. Items are projected from
    /// `VaultItem`, and `_selectedVaultId` tells the page which one to show.
    /// </summary>
    private VaultFilledPage CreateVaultFilledPage(IReadOnlyList<VaultItem> vaults)
    {
        var filledPage = new VaultFilledPage(Text)
        {
            Height = FilledVaultWorkspaceHeight(),
            IsCommandRunning = _bVaultCommandRunning,
            RunningCommand = _vaultRunningCommand,
            IsPro = IsServicePro()
        };
        filledPage.CreateRequested += NewVaultButton_OnClick;
        filledPage.AddExistingRequested += AddExistingVaultButton_OnClick;
        filledPage.OpenRequested += VaultOpenButton_OnClick;
        filledPage.HideRequested += VaultDismountButton_OnClick;
        filledPage.LockRequested += VaultLockButton_OnClick;
        filledPage.EnterRequested += VaultEnterButton_OnClick;
        filledPage.RemoveRequested += async (_, vaultId) => await RemoveVaultAsync(vaultId);
        filledPage.ChangePasswordRequested += async (_, vaultId) => await ChangeVaultPasswordAsync(vaultId, false);
        filledPage.RecoveryUnlockRequested += async (_, vaultId) => await OpenVaultWithRecoveryKeyAsync(vaultId);
        filledPage.RenameRequested += async (_, vaultId) => await RenameVaultAsync(vaultId);
        filledPage.ChangeMountLetterRequested += async (_, vaultId) => await ChangeVaultMountLetterAsync(vaultId);
        filledPage.CopyPathRequested += CopyVaultPathRequested;
        filledPage.VaultFileDropped += async (_, path) => await AddExistingVaultAsync(path, showCompletion: true);
        filledPage.ViewAllEventsRequested += (_, _) => NavigateTo(AppPage.Logs);
        filledPage.ProUpgradeRequested += (_, _) => ShowProUpgradeDialog();
        filledPage.ProtectionSettingsRequested += (_, _) => NavigateTo(AppPage.Policy);
        filledPage.TriggerSettingsRequested += (_, _) => NavigateTo(AppPage.Presence);
        // Picking a vault in the list leaves create mode and re-renders, which rebuilds this page
        // with the new selection.
        filledPage.VaultSelected += (_, vaultId) =>
        {
            _isCreatingVault = false;
            _selectedVaultId = vaultId;
            RenderCurrentPage();
        };
        filledPage.ApplyVaults(vaults.Select(item => new VaultFilledItem
        {
            Id = item.Id,
            Name = string.IsNullOrWhiteSpace(item.Name) ? Text("Vault.DefaultName") : item.Name,
            Path = string.IsNullOrWhiteSpace(item.Path) || item.Path == "-" ? Text("Vault.Filled.PathUnavailable") : item.Path,
            StatusText = VaultStatusText(item),
            CompactStatusText = _vaultStatusAvailable ? VaultStatusText(item) : Text("Vault.Filled.Status.Unavailable.Short"),
            SizeText = VaultUiFormatter.FormatVaultSize(item.SizeBytes),
            MountText = _vaultStatusAvailable ? VaultUiFormatter.DisplayMountLetter(item, Text("Vault.Status.NotMounted")) : Text("Vault.Status.NotMounted"),
            ActionHintText = VaultListActionHint(item),
            ProtectionActionSummary = SelectedProtectionActionSummary(),
            TriggerSummary = SelectedTriggerSummary(),
            CountdownSummary = SelectedCountdownSummary(),
            RecentEvents = RecentGlobalEvents(),
            IsEnabled = _vaultStatusAvailable && VaultUiFormatter.IsVaultEnabled(item),
            IsMissing = VaultUiFormatter.IsVaultMissing(item),
            IsOpened = _vaultStatusAvailable && VaultUiFormatter.IsVaultOpened(item),
            IsLocked = _vaultStatusAvailable && VaultUiFormatter.IsVaultLocked(item),
            IsStatusAvailable = _vaultStatusAvailable,
            RecoveryKeySavePending = item.RecoveryKeySavePending,
            IsAutomaticProtectionUnavailable = !IsServicePro() && !item.FreeProtectionEligible
        }).ToList(), _selectedVaultId);
        return filledPage;
    }

    /// <summary>
    /// The check order sets the wording. Unavailable status comes first, then a missing file. A
    /// pending recovery key hides the opened or locked state, and "not opened" is the fallback.
    /// </summary>
    private string VaultStatusText(VaultItem item)
    {
        if (!_vaultStatusAvailable)
        {
            return Text("Vault.Filled.Status.Unavailable");
        }

        if (VaultUiFormatter.IsVaultMissing(item))
        {
            return Text("Vault.Filled.FileMissing");
        }

        if (item.RecoveryKeySavePending)
        {
            return Text("Vault.Filled.Status.RecoveryKeyPending");
        }

        if (VaultUiFormatter.IsVaultOpened(item))
        {
            return Text("Vault.Filled.Status.Opened");
        }

        if (VaultUiFormatter.IsVaultLocked(item))
        {
            return Text("Vault.Filled.Status.Locked");
        }

        return Text("Vault.Filled.Status.NotOpened");
    }

    /// <summary>
    /// Follows the same order as `VaultStatusText`, except that the free-plan limit is checked
    /// before pending recovery keys.
    /// </summary>
    private string VaultListActionHint(VaultItem item)
    {
        if (!_vaultStatusAvailable)
        {
            return Text("Vault.Filled.Action.StatusUnavailable");
        }
        if (VaultUiFormatter.IsVaultMissing(item))
        {
            return Text("Vault.Filled.Action.FileMissing");
        }

        if (!IsServicePro() && !item.FreeProtectionEligible)
        {
            return Text("Vault.Filled.Action.FreeLimited");
        }

        if (item.RecoveryKeySavePending)
        {
            return Text("Vault.Filled.Action.RecoveryKeyPending");
        }

        if (VaultUiFormatter.IsVaultOpened(item))
        {
            // Passing an empty fallback lets a missing mount letter be detected, choosing the hint
            // without a letter.
            var mountLetter = VaultUiFormatter.DisplayMountLetter(item, string.Empty);
            return string.IsNullOrWhiteSpace(mountLetter)
                ? Text("Vault.Filled.Action.Opened")
                : string.Format(Text("Vault.Filled.Action.OpenedWithMount"), mountLetter);
        }

        if (VaultUiFormatter.IsVaultLocked(item))
        {
            return Text("Vault.Filled.Action.Locked");
        }

        return Text("Vault.Filled.Action.NotOpened");
    }

    /// <summary>
    /// These heights depend on whether the service health value asks for a service start. In that
    /// case they are slightly shorter: 600 or 604 instead of 646.
    /// </summary>
    private double EmptyVaultWorkspaceHeight()
        => IsServiceStartRequired(Value("serviceHealth")) ? 600 : 646;

    private double CreateVaultWorkspaceHeight()
        => IsServiceStartRequired(Value("serviceHealth")) ? 604 : 646;

    private double FilledVaultWorkspaceHeight()
        => IsServiceStartRequired(Value("serviceHealth")) ? 604 : 646;

    private System.Windows.Controls.StackPanel CreateVaultCarouselControls()
    {
        var vaults = CurrentVaults();
        var controls = new System.Windows.Controls.StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right
        };
        // With zero or one vault there is nothing to step through, so an empty panel is returned
        // instead of null and callers can still add it.
        if (vaults.Count <= 1)
        {
            return controls;
        }

        var previous = CreateSmallVaultButton("<");
        previous.Click += (_, _) =>
        {
            // The step only changes fields, so the render must follow for the change to show.
            SelectAdjacentVault(-1);
            RenderCurrentPage();
        };

        var next = CreateSmallVaultButton(">");
        next.Click += (_, _) =>
        {
            SelectAdjacentVault(1);
            RenderCurrentPage();
        };

        controls.Children.Add(previous);
        controls.Children.Add(next);
        return controls;
    }

    private System.Windows.Controls.Border CreateVaultDetailPanel()
    {
        if (_isCreatingVault)
        {
            return CreateVaultCreateDetail();
        }

        // Leaving create mode drops the stored form, so the next create starts from defaults
        // instead of old input.
        _vaultCreatePage = null;
        return CreateVaultEmptyDetail();
    }

    private System.Windows.Controls.Border CreateVaultEmptyDetail()
    {
        var page = new VaultEmptyPage(Text, EmptyVaultWorkspaceHeight());
        page.CreateRequested += NewVaultButton_OnClick;
        page.VaultFileDropped += async (_, path) => await AddExistingVaultAsync(path, showCompletion: true);
        var border = new System.Windows.Controls.Border
        {
            Height = EmptyVaultWorkspaceHeight(),
            Background = System.Windows.Media.Brushes.Transparent
        };
        border.Child = page;
        return border;
    }

    private System.Windows.Controls.Border CreateVaultCreateDetail()
    {
        // Values typed into the previous form are read before `_vaultCreatePage` is replaced. Each
        // render rebuilds the form, and reading them afterwards would lose the user's input.
        var currentName = _vaultCreatePage?.VaultName;
        var currentPath = _vaultCreatePage?.VaultPath;
        var currentSize = _vaultCreatePage?.VaultSize;
        var currentMount = _vaultCreatePage?.MountLetter;
        _vaultCreatePage = new VaultCreatePage(Text)
        {
            VaultName = string.IsNullOrWhiteSpace(currentName) ? Text("Vault.DefaultName") : currentName,
            VaultPath = string.IsNullOrWhiteSpace(currentPath) ? DefaultVaultPath() : currentPath,
            VaultSize = string.IsNullOrWhiteSpace(currentSize) ? "1" : currentSize,
            AvailableMountLetters = AvailableMountLetters(),
            MountLetter = string.IsNullOrWhiteSpace(currentMount) ? NextDefaultMountLetter() : currentMount,
            IsCommandRunning = _bVaultCommandRunning && string.Equals(_vaultRunningCommand, "CreateVault", System.StringComparison.OrdinalIgnoreCase)
        };
        // Non-Pro services cannot change the size.
        _vaultCreatePage.IsVaultSizeLocked = !IsServicePro();
        _vaultCreatePage.BrowseRequested += BrowseVaultButton_OnClick;
        _vaultCreatePage.CreateRequested += VaultCreateButton_OnClick;
        _vaultCreatePage.LearnMoreRequested += VaultCreateLearnMoreButton_OnClick;
        // Back also discards the stored form, so its input is lost on purpose.
        _vaultCreatePage.BackRequested += (_, _) =>
        {
            _isCreatingVault = false;
            _vaultCreatePage = null;
            RenderCurrentPage();
        };
        _vaultCreatePage.ApplyProtectionStatus(
            VaultCreateTriggerStatus(),
            VaultCreateActionStatus(),
            VaultCreateCountdownStatus(),
            VaultCreateProtectionSummary());

        var border = new System.Windows.Controls.Border
        {
            Height = CreateVaultWorkspaceHeight(),
            Background = System.Windows.Media.Brushes.Transparent
        };
        border.Child = _vaultCreatePage;
        return border;
    }

    private System.Windows.Controls.Button CreateVaultPrimaryButton(string key)
    {
        var button = CreateCommandButton(key);
        button.Style = (System.Windows.Style)FindResource("SwdButtonPrimaryStyle");
        // Background and border use the same RGB value, so the border blends into the filled
        // button.
        button.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(31, 168, 96));
        button.Foreground = System.Windows.Media.Brushes.White;
        button.BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(31, 168, 96));
        return button;
    }

    private System.Windows.Controls.Button CreateVaultOutlineButton(string key)
    {
        var button = CreateCommandButton(key);
        // Outline buttons stretch to full width at a fixed 40 height, and their text takes the
        // same RGB value as the primary button fill.
        button.Height = 40;
        button.HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
        button.Margin = new System.Windows.Thickness(0, 0, 0, 0);
        button.Style = (System.Windows.Style)FindResource("SwdButtonAccentOutlineStyle");
        button.Background = System.Windows.Media.Brushes.White;
        button.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(31, 168, 96));
        button.BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(31, 168, 96));
        return button;
    }

    private System.Windows.Controls.Button CreateVaultSecondaryButton(string key)
    {
        var button = CreateCommandButton(key);
        button.Style = (System.Windows.Style)FindResource("SwdButtonSecondaryStyle");
        return button;
    }

    /// <summary>
    /// Used for the carousel arrows. The shared outline style is set after the inline colors, so
    /// the style's own setters cannot override those local values.
    /// </summary>
    private System.Windows.Controls.Button CreateSmallVaultButton(string text)
    {
        var button = new System.Windows.Controls.Button
        {
            Content = text,
            Width = 34,
            Height = 30,
            Margin = new System.Windows.Thickness(6, 0, 0, 0),
            Background = System.Windows.Media.Brushes.White,
            BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(211, 225, 219)),
            Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(31, 127, 82)),
            FontSize = 18,
            FontWeight = System.Windows.FontWeights.Bold
        };
        button.Style = (System.Windows.Style)FindResource("SwdButtonAccentOutlineStyle");
        return button;
    }

    private void StatusPrimaryButton_OnClick(object sender, System.Windows.RoutedEventArgs e)
    {
        NavigateTo(AppPage.Vault);
    }

    /// <summary>
    /// Seeds the save dialog from the form's current path. Its file name replaces "main.dogvault",
    /// and its folder is used only if it exists; otherwise the default vault root is used.
    /// </summary>
    private void BrowseVaultButton_OnClick(object sender, System.Windows.RoutedEventArgs e)
    {
        var currentPath = _vaultCreatePage?.VaultPath?.Trim();
        var initialDirectory = DefaultVaultRoot();
        var fileName = "main.dogvault";
        if (!string.IsNullOrWhiteSpace(currentPath))
        {
            var currentFileName = Path.GetFileName(currentPath);
            var currentDirectory = Path.GetDirectoryName(currentPath);
            if (!string.IsNullOrWhiteSpace(currentFileName))
            {
                fileName = currentFileName;
            }
            if (!string.IsNullOrWhiteSpace(currentDirectory) && Directory.Exists(currentDirectory))
            {
                initialDirectory = currentDirectory;
            }
        }

        var dialog = new SaveFileDialog
        {
            Filter = Text("Vault.File.Filter"),
            DefaultExt = ".dogvault",
            FileName = fileName,
            InitialDirectory = initialDirectory
        };
        // The chosen path is written back only if the form still exists, since a render while the
        // dialog was open may have cleared it.
        if (dialog.ShowDialog(this) == true && _vaultCreatePage is not null)
        {
            _vaultCreatePage.VaultPath = dialog.FileName;
        }
    }

    private void NewVaultButton_OnClick(object sender, System.Windows.RoutedEventArgs e)
    {
        // The first vault is always free. Adding another needs the MultiVault feature, and
        // the gate may show its own prompt before refusing.
        if (CurrentVaults().Count >= 1 && !_featureGate.EnsureFeature(LicenseFeature.MultiVault, this))
        {
            return;
        }
        // Clearing the selection in create mode matches `SelectedVault` returning null and
        // `EnsureSelectedVault` leaving the selection alone.
        _isCreatingVault = true;
        _selectedVaultId = string.Empty;
        _lastVaultMessage = Text("Vault.Form.NewReady");
        RenderCurrentPage();
    }

    /// <summary>
    /// The same MultiVault gate as creation applies once any vault exists. The file must already
    /// exist, and it is added with a completion message.
    /// </summary>
    private async void AddExistingVaultButton_OnClick(object sender, System.Windows.RoutedEventArgs e)
    {
        if (CurrentVaults().Count >= 1 && !_featureGate.EnsureFeature(LicenseFeature.MultiVault, this))
        {
            return;
        }
        var dialog = new OpenFileDialog
        {
            Title = Text("Vault.AddExisting.Title"),
            Filter = Text("Vault.File.Filter"),
            DefaultExt = ".dogvault",
            CheckFileExists = true,
            Multiselect = false,
            InitialDirectory = DefaultVaultRoot()
        };
        if (dialog.ShowDialog(this) == true)
        {
            await AddExistingVaultAsync(dialog.FileName, showCompletion: true);
        }
    }
}
