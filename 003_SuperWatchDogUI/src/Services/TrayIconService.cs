using Drawing = System.Drawing;
using Forms = System.Windows.Forms;

namespace SuperWatchDog.UI.Services;

/// <summary>
/// The notification-area icon and its menu. The menu is rebuilt each time it opens, from the
/// snapshots and delegates the main window hands in, so it always shows the current state.
/// </summary>
internal sealed class TrayIconService : IDisposable
{
    private const int BalloonTimeoutMs = 5000;

    private readonly Window _owner;
    private readonly Action _showMainWindow;
    private readonly Func<Task> _executeManualProtection;
    private readonly Func<Task> _startBackgroundProtection;
    private readonly Func<Task> _stopBackgroundProtection;
    private readonly Func<Task> _repairBackgroundProtection;
    private readonly Func<Task> _showUpdateCenter;
    private readonly Func<string> _backgroundProtectionStatusCode;
    private readonly TrayVaultMenuActions _vaultMenu;
    private readonly TrayPolicyMenuActions _policyMenu;
    private readonly Func<Task<bool>> _confirmExit;
    private readonly Func<string, string> _text;
    private readonly Forms.ContextMenuStrip _menu = new();
    private readonly Forms.NotifyIcon _notifyIcon;
    private readonly Drawing.Icon? _ownedIcon;

    public TrayIconService(
        Window owner,
        string appTitle,
        Action showMainWindow,
        Func<Task> executeManualProtection,
        Func<Task> startBackgroundProtection,
        Func<Task> stopBackgroundProtection,
        Func<Task> repairBackgroundProtection,
        Func<Task> showUpdateCenter,
        Func<string> backgroundProtectionStatusCode,
        TrayVaultMenuActions vaultMenu,
        TrayPolicyMenuActions policyMenu,
        Func<Task<bool>> confirmExit,
        Func<string, string> text)
    {
        _owner = owner;
        _showMainWindow = showMainWindow;
        _executeManualProtection = executeManualProtection;
        _startBackgroundProtection = startBackgroundProtection;
        _stopBackgroundProtection = stopBackgroundProtection;
        _repairBackgroundProtection = repairBackgroundProtection;
        _showUpdateCenter = showUpdateCenter;
        _backgroundProtectionStatusCode = backgroundProtectionStatusCode;
        _vaultMenu = vaultMenu;
        _policyMenu = policyMenu;
        _confirmExit = confirmExit;
        _text = text;

        _ownedIcon = TryLoadAppIcon();
        // The strip starts empty, and an empty strip opens with Cancel set; the menu is built on
        // every opening, so the opening goes ahead.
        _menu.Opening += (_, e) =>
        {
            BuildMenu();
            e.Cancel = false;
        };
        _notifyIcon = new Forms.NotifyIcon
        {
            Icon = _ownedIcon ?? Drawing.SystemIcons.Application,
            Text = appTitle,
            ContextMenuStrip = _menu,
            Visible = true
        };
        _notifyIcon.MouseClick += (_, e) =>
        {
            if (e.Button == Forms.MouseButtons.Left)
            {
                _showMainWindow();
            }
        };
    }

    public void ShowInfo(string title, string message) => ShowBalloon(title, message, Forms.ToolTipIcon.Info);

    public void ShowWarning(string title, string message) => ShowBalloon(title, message, Forms.ToolTipIcon.Warning);

    public void Dispose()
    {
        // Hidden first, so no stale icon stays in the notification area until the mouse passes.
        _notifyIcon.Visible = false;
        _notifyIcon.Dispose();
        _menu.Dispose();
        _ownedIcon?.Dispose();
    }

    /// <summary>
    /// The window's own icon resource; a blank or missing placeholder falls back to the system's
    /// application icon.
    /// </summary>
    private static Drawing.Icon? TryLoadAppIcon()
    {
        try
        {
            var resource = Application.GetResourceStream(new Uri("pack://application:,,,/Assets/AppIcon.ico", UriKind.Absolute));
            if (resource is null)
            {
                return null;
            }

            using var stream = resource.Stream;
            return new Drawing.Icon(stream);
        }
        catch
        {
            return null;
        }
    }

    private void ShowBalloon(string title, string message, Forms.ToolTipIcon icon)
    {
        // A balloon needs a text; an empty message would throw.
        if (string.IsNullOrWhiteSpace(message))
        {
            return;
        }

        _notifyIcon.ShowBalloonTip(BalloonTimeoutMs, title, message, icon);
    }

    private void BuildMenu()
    {
        var oldItems = _menu.Items.Cast<Forms.ToolStripItem>().ToArray();
        _menu.Items.Clear();
        foreach (var item in oldItems)
        {
            item.Dispose();
        }

        _menu.Items.Add(Item(_text("Tray.Open"), () =>
        {
            _showMainWindow();
            return Task.CompletedTask;
        }));
        _menu.Items.Add(Item(_text("Action.ProtectNow"), _executeManualProtection));
        _menu.Items.Add(new Forms.ToolStripSeparator());
        _menu.Items.Add(VaultMenu());
        _menu.Items.Add(PolicyMenu());
        _menu.Items.Add(new Forms.ToolStripSeparator());
        _menu.Items.Add(BackgroundProtectionItem());
        _menu.Items.Add(Item(_text("Tray.UpdateCenter"), _showUpdateCenter));
        _menu.Items.Add(new Forms.ToolStripSeparator());
        _menu.Items.Add(Item(_text("Tray.Exit"), ExitAsync));
    }

    /// <summary>
    /// One entry offers what its status allows: start for a stopped service, stop for a running
    /// one, repair when the status is unknown.
    /// </summary>
    private Forms.ToolStripMenuItem BackgroundProtectionItem() => _backgroundProtectionStatusCode() switch
    {
        "Running" => Item(_text("Tray.Background.Stop"), _stopBackgroundProtection),
        "Stopped" => Item(_text("Tray.Background.Start"), _startBackgroundProtection),
        _ => Item(_text("Tray.Background.Repair"), _repairBackgroundProtection)
    };

    private Forms.ToolStripMenuItem VaultMenu()
    {
        var menu = new Forms.ToolStripMenuItem(_text("Nav.Vault"));
        var vaults = _vaultMenu.Snapshot();
        if (vaults.Count == 0)
        {
            menu.DropDownItems.Add(new Forms.ToolStripMenuItem(_text("Tray.Vault.Empty")) { Enabled = false });
        }

        foreach (var vault in vaults)
        {
            var id = vault.Id;
            var entry = new Forms.ToolStripMenuItem(vault.Name);
            // Opening, entering, locking and dismounting follow the vault page's buttons; a busy,
            // unavailable or missing vault can only be shown in the window.
            switch (vault.State)
            {
                case TrayVaultMenuState.Closed:
                    entry.DropDownItems.Add(Item(_text("Vault.Open"), () => _vaultMenu.Open(id)));
                    break;
                case TrayVaultMenuState.Locked:
                    entry.DropDownItems.Add(Item(_text("Vault.Unlock"), () => _vaultMenu.Open(id)));
                    entry.DropDownItems.Add(Item(_text("Vault.Dismount"), () => _vaultMenu.Dismount(id)));
                    break;
                case TrayVaultMenuState.Opened:
                    entry.DropDownItems.Add(Item(_text("Vault.Enter.Short"), () => _vaultMenu.Enter(id)));
                    entry.DropDownItems.Add(Item(_text("Vault.Close"), () => _vaultMenu.Close(id)));
                    entry.DropDownItems.Add(Item(_text("Vault.Dismount"), () => _vaultMenu.Dismount(id)));
                    break;
            }

            entry.DropDownItems.Add(Item(_text("Tray.Vault.Manage"), () => _vaultMenu.Manage(id)));
            menu.DropDownItems.Add(entry);
        }

        return menu;
    }

    private Forms.ToolStripMenuItem PolicyMenu()
    {
        var menu = new Forms.ToolStripMenuItem(_text("Nav.Policy"));
        var snapshot = _policyMenu.Snapshot();
        AddPolicyEntries(menu, snapshot.ProtectionActions, snapshot.ProtectionActionsAvailable, _policyMenu.SetProtectionAction);
        menu.DropDownItems.Add(Item(_text("Tray.Policy.ManageActions"), _policyMenu.ManageProtectionActions));
        menu.DropDownItems.Add(new Forms.ToolStripSeparator());
        AddPolicyEntries(menu, snapshot.SmartTriggers, snapshot.SmartTriggersAvailable, _policyMenu.SetSmartTrigger);
        menu.DropDownItems.Add(Item(_text("Tray.Policy.ManageTriggers"), _policyMenu.ManageSmartTriggers));
        return menu;
    }

    /// <summary>
    /// Each entry switches its setting to the opposite of the saved state. Without the service's
    /// settings nothing can be switched, and an entry that cannot be enabled can still be turned
    /// off.
    /// </summary>
    private void AddPolicyEntries(
        Forms.ToolStripMenuItem menu,
        IReadOnlyList<TrayPolicyMenuEntry> entries,
        bool available,
        Func<string, bool, Task> set)
    {
        foreach (var entry in entries)
        {
            var item = Item(_text(entry.TextKey), () => set(entry.PayloadKey, !entry.IsEnabled));
            item.Checked = entry.IsEnabled;
            item.Enabled = available && (entry.IsEnabled || entry.CanEnable);
            menu.DropDownItems.Add(item);
        }
    }

    /// <summary>
    /// The owner turns a close into hiding unless the exit was confirmed, so the window is closed
    /// only after the confirmation; its OnClosed then shuts the app down.
    /// </summary>
    private async Task ExitAsync()
    {
        if (await _confirmExit())
        {
            _owner.Close();
        }
    }

    private static Forms.ToolStripMenuItem Item(string text, Func<Task> action)
    {
        var item = new Forms.ToolStripMenuItem(text);
        item.Click += async (_, _) => await action();
        return item;
    }
}
