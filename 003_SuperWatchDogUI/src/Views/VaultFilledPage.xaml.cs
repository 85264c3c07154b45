/*
 * Shows a list of vault cards and a detail pane for one vault, and turns every user action into an
 * event for the host; the page itself runs no vault operation. ApplyVaults is the entry point: it
 * stores the list and selected id, switches between the Pro and free layouts, rebuilds the cards,
 * then fills the detail pane for the selected vault, or the first one. IsPro, IsCommandRunning and
 * RunningCommand are read while rendering, so the host sets them before calling ApplyVaults.
 * Click, menu and button handlers later resolve vaults by id from the stored list. The last
 * rendered vault's opened and locked flags decide what the lock button and the name shortcut do.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace SuperWatchDog.UI.Views;

public partial class VaultFilledPage : UserControl
{
    /// <summary>
    /// Height cap for the vault list's scroll viewer, used only in the free layout. In the Pro
    /// layout the cap is cleared so the list can grow into its star-sized row.
    /// </summary>
    private const double FreeVaultListMaxHeight = 206;

    /// <summary>
    /// Shared by every instance. ApplyBusyActionVisual puts these three brushes on whichever action
    /// button stands for the running command, and ResetActionButtonVisuals removes them again.
    /// </summary>
    private static readonly Brush BusyActionBackground =
        new SolidColorBrush(Color.FromRgb(234, 248, 241));

    private static readonly Brush BusyActionBorder =
        new SolidColorBrush(Color.FromRgb(169, 220, 196));

    private static readonly Brush BusyActionForeground =
        new SolidColorBrush(Color.FromRgb(20, 92, 61));

    /// <summary>
    /// Key-to-text lookup for every visible string. IsEnglishUi also probes it to guess the UI
    /// language.
    /// </summary>
    private readonly System.Func<string, string> _text;

    /// <summary>
    /// List from the last ApplyVaults call. Handlers look vaults up here by id, so a card whose id
    /// is no longer in it does nothing. It starts empty, so lookups made before the first
    /// ApplyVaults return null instead of throwing.
    /// </summary>
    private IReadOnlyList<VaultFilledItem> _vaults = System.Array.Empty<VaultFilledItem>();

    /// <summary>
    /// Only ApplyVaults sets this; clicking a card does not. It may name an id that is not in the
    /// list. In that case no card is highlighted, while the detail pane, copy-path and edit all
    /// fall back to the first vault.
    /// </summary>
    private string _selectedVaultId = string.Empty;
    /// <summary>
    /// Snapshots taken in ApplyActionButtons for the vault in the detail pane. The lock button and
    /// the name/icon shortcut read these flags instead of looking the vault up again.
    /// </summary>
    private bool _selectedVaultOpened;
    private bool _selectedVaultLocked;

    /// <summary>
    /// Changing this after ApplyVaults does not restyle the controls already shown; the change
    /// takes effect on the next ApplyVaults. It also disables every context-menu entry and blocks
    /// the card primary action.
    /// </summary>
    public bool IsCommandRunning { get; set; }
    public bool IsPro { get; set; }

    /// <summary>
    /// Compared ordinally and ignoring case with "DismountVault" and "LockVault". Any other value,
    /// including empty, gets the open-command busy texts.
    /// </summary>
    public string RunningCommand { get; set; } = string.Empty;

    /// <summary>
    /// Events whose type is RoutedEventHandler carry no vault id and refer to the vault in the
    /// detail pane. The string events carry a vault id; VaultFileDropped carries a dropped file
    /// path instead.
    /// </summary>
    public event RoutedEventHandler? CreateRequested;
    public event RoutedEventHandler? AddExistingRequested;
    public event RoutedEventHandler? OpenRequested;
    public event RoutedEventHandler? HideRequested;
    public event RoutedEventHandler? LockRequested;
    public event RoutedEventHandler? EnterRequested;
    public event System.EventHandler<string>? RemoveRequested;
    public event System.EventHandler<string>? ChangePasswordRequested;
    public event System.EventHandler<string>? RecoveryUnlockRequested;
    public event System.EventHandler<string>? CopyPathRequested;
    public event System.EventHandler<string>? RenameRequested;
    public event System.EventHandler<string>? ChangeMountLetterRequested;
    public event System.EventHandler<string>? VaultSelected;
    public event System.EventHandler<string>? VaultFileDropped;
    public event RoutedEventHandler? ViewAllEventsRequested;
    public event RoutedEventHandler? ProUpgradeRequested;
    public event RoutedEventHandler? ProtectionSettingsRequested;
    public event RoutedEventHandler? TriggerSettingsRequested;

    /// <summary>
    /// The identity lookup makes each control show its resource key verbatim.
    /// </summary>
    public VaultFilledPage() : this(key => key)
    {
    }

    /// <summary>
    /// _text is assigned first because ApplyStaticText uses it. InitializeComponent must run before
    /// ApplyStaticText, because the named controls only exist after it.
    /// </summary>
    public VaultFilledPage(System.Func<string, string> text)
    {
        _text = text;
        InitializeComponent();
        ApplyStaticText();
    }

    /// <summary>
    /// If two items share the selected id, every one of them is highlighted, but the detail pane
    /// shows only the first. On an empty list the cards are cleared, but the detail pane keeps
    /// whatever it last showed, because ApplyDetail is skipped.
    /// </summary>
    public void ApplyVaults(IReadOnlyList<VaultFilledItem> vaults, string selectedVaultId)
    {
        _vaults = vaults;
        _selectedVaultId = selectedVaultId;
        ApplyProUpsellVisibility();
        ApplyList(vaults, selectedVaultId);
        VaultFilledItem? selected = vaults.FirstOrDefault(item => item.Id == selectedVaultId)
            ?? vaults.FirstOrDefault();

        if (selected is not null)
        {
            ApplyDetail(selected);
        }
    }

    /// <summary>
    /// Sets labels that do not depend on any vault, once at construction. ApplyProtectionDetail
    /// later overwrites ProtectionTitleText for each vault.
    /// </summary>
    private void ApplyStaticText()
    {
        CreateVaultButton.Content = _text("Vault.Action.New");
        AddVaultButton.Content = _text("Vault.Action.AddExisting");
        ProTitleText.Text = _text("Vault.Filled.ProTitle");
        ProDetailText.Text = _text("Vault.Filled.ProDetail");
        ProUpgradeButton.Content = _text("Vault.Filled.ProUpgrade");
        ProtectionUpgradeButton.Content = _text("License.UpgradeToPro");
        CapacityLabelText.Text = _text("Vault.Stat.Capacity");
        MountLabelText.Text = _text("Vault.Stat.MountLetter");
        BitLockerLabelText.Text = _text("Vault.Stat.BitLocker");
        HideVaultButton.Content = _text("Vault.Dismount");
        ProtectionTitleText.Text = _text("Vault.Protection.Title");
        EventsTitleText.Text = _text("Vault.Events.Title");
        ViewAllEventsText.Text = _text("Vault.Events.ViewAll");
    }

    /// <summary>
    /// Every row height is written in both branches, so switching layouts in either direction
    /// leaves no stale value. Pro layout: the upsell rows collapse to zero, and the list row
    /// becomes star so the list fills the space. Free layout: the list row is auto-sized up to the
    /// height cap, followed by a 14-unit gap and the upsell card. A star fill row below then takes
    /// the leftover height.
    /// </summary>
    private void ApplyProUpsellVisibility()
    {
        if (IsPro)
        {
            ProUpsellCard.Visibility = Visibility.Collapsed;
            ProCardTopGapRow.Height = new GridLength(0);
            ProCardRow.Height = new GridLength(0);
            VaultListRow.Height = new GridLength(1, GridUnitType.Star);
            VaultListBottomFillRow.Height = new GridLength(0);
            VaultListScrollViewer.ClearValue(MaxHeightProperty);
            return;
        }

        ProUpsellCard.Visibility = Visibility.Visible;
        VaultListRow.Height = GridLength.Auto;
        ProCardTopGapRow.Height = new GridLength(14);
        ProCardRow.Height = GridLength.Auto;
        VaultListBottomFillRow.Height = new GridLength(1, GridUnitType.Star);
        VaultListScrollViewer.MaxHeight = FreeVaultListMaxHeight;
    }

    /// <summary>
    /// Rebuilds the cards from scratch on every call. The old buttons and the handlers attached to
    /// them are dropped with the cleared children. The position index drives the top margin and the
    /// automation ids, so three vaults produce Item.0, Item.1 and Item.2.
    /// </summary>
    private void ApplyList(IReadOnlyList<VaultFilledItem> vaults, string selectedVaultId)
    {
        VaultListPanel.Children.Clear();
        VaultListTitleText.Text = string.Format(_text("Vault.Filled.ListTitle"), vaults.Count);

        List<VaultFilledItem> items = vaults.ToList();

        for (int index = 0; index < items.Count; index++)
        {
            VaultListPanel.Children.Add(CreateVaultListButton(
                items[index],
                items[index].Id == selectedVaultId,
                index));
        }

        // Only free users see the notice, appended after the cards. Example: three vaults with one
        // flagged gives a notice with count 1 at index 3. The flagged cards themselves are still
        // listed.
        int extraCount = vaults.Count(item => item.IsAutomaticProtectionUnavailable);
        if (!IsPro && extraCount > 0)
        {
            VaultListPanel.Children.Add(CreateFreeExtraVaultNotice(extraCount, items.Count));
        }
    }

    /// <summary>
    /// The index only chooses the top margin, so the notice gets the same 14-unit spacing as a card
    /// that follows another. The text and the border share one automation id.
    /// </summary>
    private Border CreateFreeExtraVaultNotice(int extraCount, int index)
    {
        TextBlock text = new()
        {
            Text = string.Format(_text("Vault.Free.ExtraRecordsNotice"), extraCount),
            FontSize = 13,
            LineHeight = 19,
            TextWrapping = TextWrapping.Wrap,
            Foreground = new SolidColorBrush(Color.FromRgb(112, 78, 33))
        };
        AutomationProperties.SetAutomationId(text, "Swd.Vault.Free.ExtraRecordsNotice");

        Border border = new()
        {
            Margin = new Thickness(0, index == 0 ? 0 : 14, 0, 0),
            Padding = new Thickness(14, 12, 14, 12),
            Background = new SolidColorBrush(Color.FromRgb(255, 248, 237)),
            BorderBrush = new SolidColorBrush(Color.FromRgb(236, 201, 143)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Child = text
        };
        AutomationProperties.SetAutomationId(border, "Swd.Vault.Free.ExtraRecordsNotice");
        return border;
    }

    /// <summary>
    /// Each card is a Button whose Tag holds the vault id, and every card handler reads the id from
    /// Tag. The card's context menu is built now, so its enabled entries reflect IsCommandRunning
    /// and the vault state at the time of ApplyVaults. The card contains other buttons, the upgrade
    /// link and the menu button. Their clicks bubble up to this card's Click, and VaultCard_OnClick
    /// filters them out with IsFromNestedButton.
    /// </summary>
    private FrameworkElement CreateVaultListButton(VaultFilledItem item, bool selected, int index)
    {
        Button button = new()
        {
            Height = 96,
            Margin = new Thickness(0, index == 0 ? 0 : 14, 0, 0),
            Padding = new Thickness(0),
            BorderThickness = new Thickness(1),
            FocusVisualStyle = null,
            Focusable = true,
            Cursor = System.Windows.Input.Cursors.Hand,
            Tag = item.Id,
            BorderBrush = selected ? Brushes.MediumSeaGreen : (Brush)FindResource("BorderSoftBrush"),
            Background = selected
                ? new SolidColorBrush(Color.FromRgb(236, 250, 243))
                : Brushes.White,
            Style = (Style)FindResource("SwdButtonBaseStyle"),
            HorizontalContentAlignment = System.Windows.HorizontalAlignment.Stretch,
            VerticalContentAlignment = System.Windows.VerticalAlignment.Stretch
        };
        AutomationProperties.SetAutomationId(button, $"Swd.Vault.List.Item.{index}");
        button.ContextMenu = CreateVaultContextMenu(item.Id);
        button.Click += VaultCard_OnClick;
        button.ContextMenuOpening += VaultCard_OnContextMenuOpening;
        button.PreviewMouseRightButtonUp += VaultCard_OnPreviewMouseRightButtonUp;
        button.PreviewKeyDown += VaultCard_OnPreviewKeyDown;

        // Three columns: a fixed 52 for the icon, a star column for the text, and a fixed 38 for
        // the menu button.
        Grid row = new()
        {
            Margin = new Thickness(16, 0, 10, 0)
        };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(52) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star), MinWidth = 0 });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(38) });

        Image icon = new()
        {
            Width = 42,
            Height = 42,
            Source = new BitmapImage(new System.Uri("/Assets/Icons/hero_safe_vault_1024.png", System.UriKind.Relative)),
            Stretch = System.Windows.Media.Stretch.Uniform,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
            VerticalAlignment = System.Windows.VerticalAlignment.Center
        };
        RenderOptions.SetBitmapScalingMode(icon, BitmapScalingMode.HighQuality);
        icon.SnapsToDevicePixels = true;
        row.Children.Add(icon);

        StackPanel content = new()
        {
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            MinWidth = 0
        };
        Grid.SetColumn(content, 1);

        Grid titleLine = new()
        {
            MinWidth = 0
        };
        titleLine.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star), MinWidth = 0 });
        titleLine.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        TextBlock name = new()
        {
            Text = Clean(item.Name),
            FontSize = 16,
            FontWeight = FontWeights.SemiBold,
            Foreground = (Brush)FindResource("TextPrimaryBrush"),
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            ToolTip = Clean(item.Name)
        };
        titleLine.Children.Add(name);

        // The status text is capped at 70 inside an 88-wide badge and trimmed with an ellipsis.
        // The tooltip carries the full text.
        TextBlock statusText = new()
        {
            Text = Clean(item.StatusText),
            MaxWidth = 70,
            FontSize = 12,
            FontWeight = FontWeights.SemiBold,
            Foreground = BadgeForeground(item),
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
            ToolTip = Clean(item.StatusText)
        };
        Border badge = new()
        {
            Style = (Style)FindResource("StatusBadgeStyle"),
            Margin = new Thickness(10, 0, 0, 0),
            MaxWidth = 88,
            Child = statusText
        };
        Grid.SetColumn(badge, 1);
        titleLine.Children.Add(badge);
        content.Children.Add(titleLine);

        Grid actionLine = new()
        {
            Margin = new Thickness(0, 8, 0, 0),
            MinWidth = 0
        };
        actionLine.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star), MinWidth = 0 });
        actionLine.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // The hint is smaller, bold and drawn in the warning brush when automatic protection is
        // unavailable, so it stands apart from the normal secondary text.
        actionLine.Children.Add(new TextBlock
        {
            Text = Clean(item.ActionHintText),
            FontSize = item.IsAutomaticProtectionUnavailable ? 12.0 : 13.0,
            Foreground = item.IsAutomaticProtectionUnavailable
                ? new SolidColorBrush(Color.FromRgb(151, 94, 19))
                : (Brush)FindResource("TextSecondaryBrush"),
            FontWeight = item.IsAutomaticProtectionUnavailable ? FontWeights.SemiBold : FontWeights.Normal,
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis
        });
        // Only cards without automatic protection get this link. It raises the same
        // ProUpgradeRequested as the upsell card's button.
        if (item.IsAutomaticProtectionUnavailable)
        {
            Button triggerUpgrade = new()
            {
                Content = _text("Vault.Filled.ProUpgrade"),
                Margin = new Thickness(5, 0, 0, 0),
                Style = (Style)FindResource("VaultUpgradeLinkButtonStyle")
            };
            AutomationProperties.SetAutomationId(triggerUpgrade, $"Swd.Vault.List.Upgrade.{index}");
            triggerUpgrade.Click += ProUpgradeButton_OnClick;
            Grid.SetColumn(triggerUpgrade, 1);
            actionLine.Children.Add(triggerUpgrade);
        }
        content.Children.Add(actionLine);
        content.Children.Add(CreatePathLine(item));
        row.Children.Add(content);

        // The menu button carries its own copy of the context menu and the same id in Tag. Both
        // its preview left-button-up and its Click go to OpenVaultMenuFromElement.
        Button menuButton = new()
        {
            Width = 26,
            Height = 26,
            Padding = new Thickness(0),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            VerticalAlignment = System.Windows.VerticalAlignment.Top,
            Margin = new Thickness(0, 15, 0, 0),
            Cursor = System.Windows.Input.Cursors.Hand,
            FocusVisualStyle = null,
            BorderThickness = new Thickness(1),
            BorderBrush = (Brush)FindResource("BorderSoftBrush"),
            Background = Brushes.White,
            Style = (Style)FindResource("SwdIconButtonStyle"),
            Tag = item.Id,
            Content = new TextBlock
            {
                Text = "\uE712",
                FontFamily = new FontFamily("Segoe MDL2 Assets"),
                FontSize = 14,
                Foreground = new SolidColorBrush(Color.FromRgb(64, 83, 100)),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            }
        };
        AutomationProperties.SetAutomationId(menuButton, $"Swd.Vault.List.Menu.{index}");
        menuButton.ContextMenu = CreateVaultContextMenu(item.Id);
        menuButton.PreviewMouseLeftButtonUp += VaultMenuButton_OnPreviewMouseLeftButtonUp;
        menuButton.Click += VaultMenuButton_OnClick;
        Grid.SetColumn(menuButton, 2);
        row.Children.Add(menuButton);

        button.Content = row;
        return button;
    }

    /// <summary>
    /// Builds an auto-width icon column and a star path column. The path is trimmed with an
    /// ellipsis, and its tooltip shows the full path.
    /// </summary>
    private Grid CreatePathLine(VaultFilledItem item)
    {
        Grid line = new()
        {
            Margin = new Thickness(0, 9, 0, 0),
            MinWidth = 0
        };
        line.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        line.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star), MinWidth = 0 });

        TextBlock folderIcon = new()
        {
            Text = "\uE8B7",
            FontFamily = new FontFamily("Segoe MDL2 Assets"),
            FontSize = 12,
            Foreground = (Brush)FindResource("TextMutedBrush"),
            VerticalAlignment = System.Windows.VerticalAlignment.Center
        };
        line.Children.Add(folderIcon);

        TextBlock path = new()
        {
            Text = Clean(item.Path),
            Margin = new Thickness(7, 0, 0, 0),
            FontSize = 12,
            Foreground = (Brush)FindResource("TextSecondaryBrush"),
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
            ToolTip = Clean(item.Path)
        };
        Grid.SetColumn(path, 1);
        line.Children.Add(path);

        return line;
    }

    /// <summary>
    /// Checks flags in a fixed order: missing, then opened, then locked, then a neutral default. A
    /// vault flagged both missing and opened therefore gets the missing colour. Each call creates a
    /// new brush.
    /// </summary>
    private static System.Windows.Media.Brush BadgeForeground(VaultFilledItem item)
    {
        if (item.IsMissing)
        {
            return new SolidColorBrush(Color.FromRgb(184, 79, 44));
        }

        if (item.IsOpened)
        {
            return new SolidColorBrush(Color.FromRgb(21, 155, 87));
        }

        if (item.IsLocked)
        {
            return new SolidColorBrush(Color.FromRgb(156, 112, 35));
        }

        return new SolidColorBrush(Color.FromRgb(76, 92, 105));
    }

    /// <summary>
    /// The BitLocker value falls back to StatusText when CompactStatusText is null or whitespace.
    /// ApplyActionButtons refreshes the opened/locked snapshots that the detail handlers rely on.
    /// </summary>
    private void ApplyDetail(VaultFilledItem item)
    {
        DetailNameText.Text = Clean(item.Name);
        DetailPathText.Text = Clean(item.Path);
        CapacityValueText.Text = Clean(item.SizeText);
        MountValueText.Text = Clean(item.MountText);
        BitLockerValueText.Text = Clean(string.IsNullOrWhiteSpace(item.CompactStatusText) ? item.StatusText : item.CompactStatusText);
        ApplyProtectionDetail(item);
        ApplyActionButtons(item);
        ApplyEnterShortcut(item);
        ApplyEvents(item.RecentEvents);
    }

    /// <summary>
    /// The detail controls are reused across vaults, so the normal branch has to restore the title
    /// text, the primary foreground and the hidden upgrade button. Without that, an unavailable
    /// vault shown earlier would leave its warning look behind. In the unavailable branch the three
    /// rows get fixed explanatory texts instead of summaries.
    /// </summary>
    private void ApplyProtectionDetail(VaultFilledItem item)
    {
        if (item.IsAutomaticProtectionUnavailable)
        {
            ProtectionTitleText.Text = _text("Vault.Protection.Unavailable.Title");
            ProtectionTitleText.Foreground = new SolidColorBrush(Color.FromRgb(151, 94, 19));
            ProtectionUpgradeButton.Visibility = Visibility.Visible;
            ProtectionActionRowText.Text = _text("Vault.Protection.Unavailable.Access");
            TriggerRowText.Text = _text("Vault.Protection.Unavailable.Automation");
            CountdownRowText.Text = _text("Vault.Protection.Unavailable.Upgrade");
            return;
        }

        ProtectionTitleText.Text = _text("Vault.Protection.Title");
        ProtectionTitleText.Foreground = (System.Windows.Media.Brush)FindResource("TextPrimaryBrush");
        ProtectionUpgradeButton.Visibility = Visibility.Collapsed;
        ProtectionActionRowText.Text = ProtectionRowText(
            "Vault.Protection.Actions",
            item.ProtectionActionSummary,
            "Vault.Protection.Action.Settings");
        TriggerRowText.Text = ProtectionRowText(
            "Vault.Protection.Triggers",
            item.TriggerSummary,
            "Vault.Protection.Action.Settings");
        CountdownRowText.Text = ProtectionRowText(
            "Vault.Protection.Countdown",
            item.CountdownSummary,
            "Vault.Protection.Action.Settings");
    }

    /// <summary>
    /// Example with the identity lookup: key "Vault.Protection.Actions" and summary "X" give
    /// "Vault.Protection.Actions：X    Vault.Protection.Action.Settings &gt;". The separator is a
    /// full-width colon.
    /// </summary>
    private string ProtectionRowText(string titleKey, string summary, string actionKey)
    {
        return Clean($"{_text(titleKey)}：{summary}    {_text(actionKey)} >");
    }

    /// <summary>
    /// The snapshot flags are stored before any branch, including the busy one. Then enabled state,
    /// hit testing, opacity and brushes are reset to the normal values, because the previous vault
    /// may have changed them. Branches are checked in order: status unavailable, file missing,
    /// opened, locked, and finally not opened. Only the unavailable branch also dims the Open
    /// button and makes it ignore the mouse.
    /// </summary>
    private void ApplyActionButtons(VaultFilledItem item)
    {
        _selectedVaultOpened = item.IsOpened;
        _selectedVaultLocked = item.IsLocked;

        if (IsCommandRunning)
        {
            ApplyBusyActionButtons(item);
            return;
        }

        ApplyBusyHint(false);
        OpenVaultButton.IsEnabled = true;
        HideVaultButton.IsEnabled = true;
        LockVaultButton.IsEnabled = true;
        OpenVaultButton.IsHitTestVisible = true;
        HideVaultButton.IsHitTestVisible = true;
        LockVaultButton.IsHitTestVisible = true;
        OpenVaultButton.Opacity = 1;
        HideVaultButton.Opacity = 1;
        LockVaultButton.Opacity = 1;
        ResetActionButtonVisuals();

        if (!item.IsStatusAvailable)
        {
            OpenVaultButton.Content = _text("Vault.Open");
            OpenVaultButton.Visibility = Visibility.Visible;
            OpenVaultButton.IsEnabled = false;
            OpenVaultButton.IsHitTestVisible = false;
            OpenVaultButton.Opacity = 0.5;
            OpenedActionPanel.Visibility = Visibility.Collapsed;
            HideVaultButton.IsEnabled = false;
            LockVaultButton.IsEnabled = false;
            StatusHintText.Text = _text("Vault.StatusHint.Unavailable");
            return;
        }

        if (item.IsMissing)
        {
            OpenVaultButton.Content = _text("Vault.Open");
            OpenVaultButton.Visibility = Visibility.Visible;
            OpenVaultButton.IsEnabled = false;
            OpenedActionPanel.Visibility = Visibility.Collapsed;
            HideVaultButton.IsEnabled = false;
            LockVaultButton.IsEnabled = false;
            StatusHintText.Text = _text("Vault.StatusHint.FileMissing");
            return;
        }

        // Opened and locked share the panel but swap rows. When opened, Dismount is on top and the
        // lock button reads "Vault.Close". When locked, the lock button moves to the top, reads
        // "Vault.Unlock" and gets the Unlock automation id.
        if (item.IsOpened)
        {
            AutomationProperties.SetAutomationId(HideVaultButton, "Swd.Vault.Detail.Dismount");
            AutomationProperties.SetAutomationId(LockVaultButton, "Swd.Vault.Detail.Lock");
            OpenVaultButton.Visibility = Visibility.Collapsed;
            OpenedActionPanel.Visibility = Visibility.Visible;
            Grid.SetRow(HideVaultButton, 0);
            Grid.SetRow(LockVaultButton, 2);
            HideVaultButton.Content = _text("Vault.Dismount");
            LockVaultButton.Content = _text("Vault.Close");
            StatusHintText.Text = _text("Vault.StatusHint.Opened");
            return;
        }

        // While _selectedVaultLocked is true, a click on this relabelled lock button raises
        // OpenRequested instead of LockRequested.
        if (item.IsLocked)
        {
            AutomationProperties.SetAutomationId(LockVaultButton, "Swd.Vault.Detail.Unlock");
            AutomationProperties.SetAutomationId(HideVaultButton, "Swd.Vault.Detail.Dismount");
            OpenVaultButton.Visibility = Visibility.Collapsed;
            OpenedActionPanel.Visibility = Visibility.Visible;
            Grid.SetRow(LockVaultButton, 0);
            Grid.SetRow(HideVaultButton, 2);
            LockVaultButton.Content = _text("Vault.Unlock");
            HideVaultButton.Content = _text("Vault.Dismount");
            StatusHintText.Text = _text("Vault.StatusHint.Locked");
            return;
        }

        OpenVaultButton.Content = _text("Vault.Open");
        OpenVaultButton.Visibility = Visibility.Visible;
        OpenedActionPanel.Visibility = Visibility.Collapsed;
        StatusHintText.Text = _text("Vault.StatusHint.NotOpened");
    }

    /// <summary>
    /// Busy mode keeps the buttons enabled at full opacity, but they ignore mouse hits, so the
    /// mouse cannot start a second command. The button tied to the running command gets the busy
    /// brushes and busy text. A locked vault highlights its top button whatever the command is.
    /// Example: an opened vault with RunningCommand "OpenVault" reaches the last branch, which
    /// shows a busy Open button and hides the opened panel.
    /// </summary>
    private void ApplyBusyActionButtons(VaultFilledItem item)
    {
        ApplyBusyHint(true);
        OpenVaultButton.IsEnabled = true;
        HideVaultButton.IsEnabled = true;
        LockVaultButton.IsEnabled = true;
        OpenVaultButton.IsHitTestVisible = false;
        HideVaultButton.IsHitTestVisible = false;
        LockVaultButton.IsHitTestVisible = false;
        OpenVaultButton.Opacity = 1;
        HideVaultButton.Opacity = 1;
        LockVaultButton.Opacity = 1;
        ResetActionButtonVisuals();
        StatusHintText.Text = BusyHintText();

        if (item.IsOpened && IsDismountCommand())
        {
            AutomationProperties.SetAutomationId(HideVaultButton, "Swd.Vault.Detail.Dismount");
            AutomationProperties.SetAutomationId(LockVaultButton, "Swd.Vault.Detail.Lock");
            OpenVaultButton.Visibility = Visibility.Collapsed;
            OpenedActionPanel.Visibility = Visibility.Visible;
            Grid.SetRow(HideVaultButton, 0);
            Grid.SetRow(LockVaultButton, 2);
            HideVaultButton.Content = BusyButtonText();
            ApplyBusyActionVisual(HideVaultButton);
            LockVaultButton.Content = _text("Vault.Close");
            return;
        }

        if (item.IsOpened && IsLockCommand())
        {
            AutomationProperties.SetAutomationId(HideVaultButton, "Swd.Vault.Detail.Dismount");
            AutomationProperties.SetAutomationId(LockVaultButton, "Swd.Vault.Detail.Lock");
            OpenVaultButton.Visibility = Visibility.Collapsed;
            OpenedActionPanel.Visibility = Visibility.Visible;
            Grid.SetRow(HideVaultButton, 0);
            Grid.SetRow(LockVaultButton, 2);
            HideVaultButton.Content = _text("Vault.Dismount");
            LockVaultButton.Content = BusyButtonText();
            ApplyBusyActionVisual(LockVaultButton);
            return;
        }

        if (item.IsLocked)
        {
            AutomationProperties.SetAutomationId(LockVaultButton, "Swd.Vault.Detail.Unlock");
            AutomationProperties.SetAutomationId(HideVaultButton, "Swd.Vault.Detail.Dismount");
            OpenVaultButton.Visibility = Visibility.Collapsed;
            OpenedActionPanel.Visibility = Visibility.Visible;
            Grid.SetRow(LockVaultButton, 0);
            Grid.SetRow(HideVaultButton, 2);
            LockVaultButton.Content = BusyButtonText();
            ApplyBusyActionVisual(LockVaultButton);
            HideVaultButton.Content = _text("Vault.Dismount");
            return;
        }

        OpenVaultButton.Content = BusyButtonText();
        OpenVaultButton.Visibility = Visibility.Visible;
        ApplyBusyActionVisual(OpenVaultButton);
        OpenedActionPanel.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// ClearValue removes the local values, so the buttons' style brushes apply again. Without it,
    /// busy colours from an earlier render would stay on the buttons.
    /// </summary>
    private void ResetActionButtonVisuals()
    {
        OpenVaultButton.ClearValue(Control.BackgroundProperty);
        OpenVaultButton.ClearValue(Control.BorderBrushProperty);
        OpenVaultButton.ClearValue(Control.ForegroundProperty);

        HideVaultButton.ClearValue(Control.BackgroundProperty);
        HideVaultButton.ClearValue(Control.BorderBrushProperty);
        HideVaultButton.ClearValue(Control.ForegroundProperty);

        LockVaultButton.ClearValue(Control.BackgroundProperty);
        LockVaultButton.ClearValue(Control.BorderBrushProperty);
        LockVaultButton.ClearValue(Control.ForegroundProperty);
    }

    private static void ApplyBusyActionVisual(Button button)
    {
        button.Background = BusyActionBackground;
        button.BorderBrush = BusyActionBorder;
        button.Foreground = BusyActionForeground;
    }

    /// <summary>
    /// The spinner column shrinks to zero when idle, so the hint text is not pushed right by an
    /// empty 22-unit gap.
    /// </summary>
    private void ApplyBusyHint(bool isBusy)
    {
        BusySpinner.Visibility = isBusy ? Visibility.Visible : Visibility.Collapsed;
        BusySpinnerColumn.Width = isBusy ? new GridLength(22) : new GridLength(0);
    }

    /// <summary>
    /// Chooses the text from the running command, not from the vault state: dismount, then lock,
    /// otherwise open.
    /// </summary>
    private string BusyButtonText()
    {
        if (IsDismountCommand())
        {
            return _text("Vault.Dismount.BusyButton");
        }

        if (IsLockCommand())
        {
            return _text("Vault.Lock.BusyButton");
        }

        return _text("Vault.Open.BusyButton");
    }

    private string BusyHintText()
    {
        if (IsDismountCommand())
        {
            return _text("Vault.Dismount.BusyHint");
        }

        if (IsLockCommand())
        {
            return _text("Vault.Lock.BusyHint");
        }

        return _text("Vault.Open.BusyHint");
    }

    /// <summary>
    /// Example: "dismountvault" matches, while "DismountVault " with a trailing space does not.
    /// </summary>
    private bool IsDismountCommand()
    {
        return string.Equals(RunningCommand, "DismountVault", System.StringComparison.OrdinalIgnoreCase);
    }

    private bool IsLockCommand()
    {
        return string.Equals(RunningCommand, "LockVault", System.StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Only an opened vault turns its name and icon into a hand-cursor shortcut. The tooltip uses
    /// the generic short text when MountText is empty, whitespace or "-". Otherwise MountText fills
    /// the Enter.Mount format, for example "X:".
    /// </summary>
    private void ApplyEnterShortcut(VaultFilledItem item)
    {
        bool canEnter = item.IsOpened;
        string enterText = string.IsNullOrWhiteSpace(item.MountText) || item.MountText == "-"
            ? _text("Vault.Enter.Short")
            : string.Format(_text("Vault.Enter.Mount"), item.MountText);

        DetailNameText.Cursor = canEnter ? System.Windows.Input.Cursors.Hand : System.Windows.Input.Cursors.Arrow;
        DetailNameText.TextDecorations = canEnter ? TextDecorations.Underline : null;
        DetailNameText.ToolTip = canEnter ? enterText : null;
        DetailVaultIcon.Cursor = canEnter ? System.Windows.Input.Cursors.Hand : System.Windows.Input.Cursors.Arrow;
        DetailVaultIcon.ToolTip = canEnter ? enterText : null;
    }

    /// <summary>
    /// Three fixed rows show at most the first three events; further events are not shown. An empty
    /// list puts the empty-state text in the first row and hides the others. Example: two events
    /// show rows 0 and 1 and collapse row 2.
    /// </summary>
    private void ApplyEvents(IReadOnlyList<string> events)
    {
        Grid[] rows = [EventRow0, EventRow1, EventRow2];
        TextBlock[] texts = [EventLine0, EventLine1, EventLine2];

        if (events.Count == 0)
        {
            rows[0].Visibility = Visibility.Visible;
            texts[0].Text = _text("Vault.Events.Empty");
            rows[1].Visibility = Visibility.Collapsed;
            rows[2].Visibility = Visibility.Collapsed;
            return;
        }

        for (int index = 0; index < rows.Length; index++)
        {
            rows[index].Visibility = index < events.Count ? Visibility.Visible : Visibility.Collapsed;
            if (index < events.Count)
            {
                texts[index].Text = Clean(FormatRecentEvent(events[index]));
            }
        }
    }

    /// <summary>
    /// For each known command name, an exact match returns the localized title at once. Otherwise
    /// the name is replaced case-insensitively, but only where it is followed by a colon or
    /// surrounded by spaces. Example: "OpenVault: ok" becomes the localized open title plus ": ok".
    /// Replacements build on each other in the order of EventCommandTitles. An English UI whose
    /// text still contains CJK ideographs gets a generic title instead.
    /// </summary>
    private string FormatRecentEvent(string value)
    {
        string text = Clean(value);
        foreach ((string raw, string localized) in EventCommandTitles())
        {
            if (text.Equals(raw, System.StringComparison.OrdinalIgnoreCase))
            {
                return localized;
            }

            text = text.Replace(raw + ":", localized + ":", System.StringComparison.OrdinalIgnoreCase);
            text = text.Replace(" " + raw + " ", " " + localized + " ", System.StringComparison.OrdinalIgnoreCase);
        }

        if (IsEnglishUi() && ContainsCjk(text))
        {
            return _text("Logs.Event.General");
        }

        return text;
    }

    /// <summary>
    /// Treats the UI as English when the "Status.Title" lookup returns "Status", ignoring case.
    /// With the identity lookup this is false, because the lookup returns the key itself.
    /// </summary>
    private bool IsEnglishUi()
    {
        return string.Equals(_text("Status.Title"), "Status", System.StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Checks only the CJK Unified Ideographs block, U+4E00 to U+9FFF. Kana, Hangul and extension
    /// blocks are not detected.
    /// </summary>
    private static bool ContainsCjk(string value)
    {
        return value.Any(ch => ch is >= '\u4E00' and <= '\u9FFF');
    }

    /// <summary>
    /// Lazy iterator, so each enumeration looks the titles up again. Its order is the order in
    /// which FormatRecentEvent applies the replacements.
    /// </summary>
    private IEnumerable<(string Raw, string Localized)> EventCommandTitles()
    {
        yield return ("ServiceReady", _text("Event.ServiceReady"));
        yield return ("VaultExecutorConnected", _text("Event.VaultExecutorConnected"));
        yield return ("VaultExecutorNotConnected", _text("Event.VaultExecutorNotConnected"));
        yield return ("OpenVault", _text("Logs.Event.OpenVault"));
        yield return ("AddExistingVault", _text("Logs.Event.AddExistingVault"));
        yield return ("DismountVault", _text("Logs.Event.DismountVault"));
        yield return ("LockVault", _text("Logs.Event.LockVault"));
        yield return ("CreateVault", _text("Logs.Event.CreateVault"));
        yield return ("RegisterVault", _text("Logs.Event.RegisterVault"));
        yield return ("RemoveVaultProfile", _text("Logs.Event.RemoveVaultProfile"));
        yield return ("ExecuteProtection", _text("Logs.Event.ExecuteProtection"));
    }

    private void CreateVaultButton_OnClick(object sender, RoutedEventArgs e)
    {
        CreateRequested?.Invoke(this, e);
    }

    private void AddVaultButton_OnClick(object sender, RoutedEventArgs e)
    {
        AddExistingRequested?.Invoke(this, e);
    }

    private void ProUpgradeButton_OnClick(object sender, RoutedEventArgs e)
    {
        ProUpgradeRequested?.Invoke(this, e);
    }

    private void OpenVaultButton_OnClick(object sender, RoutedEventArgs e)
    {
        OpenRequested?.Invoke(this, e);
    }

    private void HideVaultButton_OnClick(object sender, RoutedEventArgs e)
    {
        HideRequested?.Invoke(this, e);
    }

    /// <summary>
    /// The same control serves as Lock or Unlock depending on the snapshot from the last
    /// ApplyActionButtons. When that snapshot says locked, the click is reported as OpenRequested.
    /// </summary>
    private void LockVaultButton_OnClick(object sender, RoutedEventArgs e)
    {
        if (_selectedVaultLocked)
        {
            OpenRequested?.Invoke(this, e);
            return;
        }

        LockRequested?.Invoke(this, e);
    }

    /// <summary>
    /// When the shown vault is not opened, the event is left unhandled so it keeps routing, and
    /// nothing is raised.
    /// </summary>
    private void DetailEnterShortcut_OnMouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (!_selectedVaultOpened)
        {
            return;
        }

        e.Handled = true;
        EnterRequested?.Invoke(this, e);
    }

    /// <summary>
    /// Mouse handlers mark the press handled and raise with new RoutedEventArgs, not the mouse
    /// args.
    /// </summary>
    private void ViewAllEvents_OnMouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        e.Handled = true;
        ViewAllEventsRequested?.Invoke(this, new RoutedEventArgs());
    }

    private void ViewAllEventsButton_OnClick(object sender, RoutedEventArgs e)
    {
        ViewAllEventsRequested?.Invoke(this, e);
    }

    private void ProtectionActionRow_OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        ProtectionSettingsRequested?.Invoke(this, new RoutedEventArgs());
    }

    /// <summary>
    /// The triggers row goes to trigger settings. The actions and countdown rows both go to
    /// ProtectionSettingsRequested.
    /// </summary>
    private void TriggerRow_OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        TriggerSettingsRequested?.Invoke(this, new RoutedEventArgs());
    }

    private void CountdownRow_OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        ProtectionSettingsRequested?.Invoke(this, new RoutedEventArgs());
    }

    /// <summary>
    /// A first click on an unselected card only raises VaultSelected. A click on the card that is
    /// already selected raises VaultSelected and then runs the primary action. _selectedVaultId is
    /// not updated here, so repeated clicks before the host calls ApplyVaults again all count as
    /// first clicks. Clicks from nested buttons, and cards whose id is no longer in _vaults, are
    /// ignored without marking the event handled.
    /// </summary>
    private void VaultCard_OnClick(object sender, RoutedEventArgs e)
    {
        if (IsFromNestedButton(e.OriginalSource as DependencyObject, sender as DependencyObject))
        {
            return;
        }

        if (sender is not FrameworkElement { Tag: string vaultId })
        {
            return;
        }

        VaultFilledItem? vault = _vaults.FirstOrDefault(item => item.Id == vaultId);
        if (vault is null)
        {
            return;
        }

        e.Handled = true;
        bool wasSelected = string.Equals(_selectedVaultId, vaultId, System.StringComparison.Ordinal);
        VaultSelected?.Invoke(this, vaultId);

        if (wasSelected)
        {
            ExecuteVaultPrimaryAction(vault, e);
        }
    }

    /// <summary>
    /// Walks visual parents from the click source up to the card and stops there, so the card
    /// itself is never counted. Any Button met on the way means the click began in a nested button.
    /// A null source gives false.
    /// </summary>
    private static bool IsFromNestedButton(DependencyObject? source, DependencyObject? owner)
    {
        for (DependencyObject? current = source; current is not null && !ReferenceEquals(current, owner);
             current = VisualTreeHelper.GetParent(current))
        {
            if (current is Button)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Does nothing while any command runs or when the status is unavailable or the file is
    /// missing. An opened vault is entered; anything else, locked vaults included, raises
    /// OpenRequested.
    /// </summary>
    private void ExecuteVaultPrimaryAction(VaultFilledItem item, RoutedEventArgs e)
    {
        if (IsCommandRunning || !item.IsStatusAvailable || item.IsMissing)
        {
            return;
        }

        if (item.IsOpened)
        {
            EnterRequested?.Invoke(this, e);
            return;
        }

        OpenRequested?.Invoke(this, e);
    }

    private void VaultMenuButton_OnPreviewMouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        OpenVaultMenuFromElement(sender, e);
    }

    private void VaultMenuButton_OnClick(object sender, RoutedEventArgs e)
    {
        OpenVaultMenuFromElement(sender, e);
    }

    /// <summary>
    /// The event is marked handled before the await, while it is still routing. The await resumes
    /// on the UI thread, so the menu opens 80 ms later, after the mouse-up and click that started
    /// it have finished. A sender without a string Tag opens nothing.
    /// </summary>
    private async void OpenVaultMenuFromElement(object sender, RoutedEventArgs e)
    {
        e.Handled = true;

        if (sender is not FrameworkElement element || element.Tag is not string vaultId)
        {
            return;
        }

        await System.Threading.Tasks.Task.Delay(80);
        ShowVaultMenu(element, vaultId, PlacementMode.Bottom);
    }

    /// <summary>
    /// Handling the event stops WPF's default opening, so the menu is opened here at the mouse
    /// point instead. A right-button-up does the same, so either route opens the same menu.
    /// </summary>
    private void VaultCard_OnContextMenuOpening(object sender, ContextMenuEventArgs e)
    {
        if (sender is not FrameworkElement element || element.Tag is not string vaultId)
        {
            return;
        }

        e.Handled = true;
        ShowVaultMenu(element, vaultId, PlacementMode.MousePoint);
    }

    private void VaultCard_OnPreviewMouseRightButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (sender is not FrameworkElement element || element.Tag is not string vaultId)
        {
            return;
        }

        e.Handled = true;
        ShowVaultMenu(element, vaultId, PlacementMode.MousePoint);
    }

    private void VaultCard_OnPreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (sender is not FrameworkElement element || element.Tag is not string vaultId)
        {
            return;
        }

        // Apps key or Shift+F10 are the standard keyboard ways to open a context menu; F10 arrives
        // as a system key. The menu is placed below the card since there is no mouse point.
        if (e.Key != Key.Apps && !((e.Key == Key.System ? e.SystemKey : e.Key) == Key.F10 && (Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift))
        {
            return;
        }

        e.Handled = true;
        ShowVaultMenu(element, vaultId, PlacementMode.Bottom);
    }

    /// <summary>
    /// Reuses the menu built with the card and builds a fresh one only when it is missing or empty.
    /// A vault no longer in _vaults yields null, and nothing opens. StaysOpen keeps the menu open
    /// after the opening mouse release.
    /// </summary>
    private void ShowVaultMenu(FrameworkElement element, string vaultId, PlacementMode placement)
    {
        ContextMenu? menu = element.ContextMenu;
        if (menu is null || menu.Items.Count == 0)
        {
            menu = CreateVaultContextMenu(vaultId);
        }

        if (menu is null)
        {
            return;
        }

        element.ContextMenu = menu;
        menu.PlacementTarget = element;
        menu.Placement = placement;
        menu.StaysOpen = true;
        menu.IsOpen = true;
    }

    /// <summary>
    /// Every entry needs no running command and an available status. Change password needs an
    /// opened, present vault, and recovery unlock a closed, present one. Rename needs automatic
    /// protection to be available. Mount letter needs that too and the vault not opened. Remove
    /// needs nothing more. Each click handler raises its event with the captured vault id.
    /// </summary>
    private ContextMenu? CreateVaultContextMenu(string vaultId)
    {
        VaultFilledItem? vault = _vaults.FirstOrDefault(item => item.Id == vaultId);
        if (vault is null)
        {
            return null;
        }

        ContextMenu menu = DialogUi.CreateMenu();

        MenuItem changePassword = DialogUi.CreateMenuItem(_text("Vault.Action.ChangePassword"));
        AutomationProperties.SetAutomationId(changePassword, "Swd.Vault.Menu.ChangePassword");
        changePassword.Icon = "\uE72E";
        changePassword.Tag = vaultId;
        changePassword.IsEnabled = !IsCommandRunning && vault.IsStatusAvailable && vault.IsOpened && !vault.IsMissing;
        changePassword.Click += (_, _) => ChangePasswordRequested?.Invoke(this, vaultId);
        menu.Items.Add(changePassword);

        MenuItem recoveryUnlock = DialogUi.CreateMenuItem(_text("Vault.Action.UseRecoveryKey"));
        AutomationProperties.SetAutomationId(recoveryUnlock, "Swd.Vault.Menu.RecoveryUnlock");
        recoveryUnlock.Icon = "\uE8D7";
        recoveryUnlock.Tag = vaultId;
        recoveryUnlock.IsEnabled = !IsCommandRunning && vault.IsStatusAvailable && !vault.IsOpened && !vault.IsMissing;
        recoveryUnlock.Click += (_, _) => RecoveryUnlockRequested?.Invoke(this, vaultId);
        menu.Items.Add(recoveryUnlock);

        MenuItem rename = DialogUi.CreateMenuItem(_text("Vault.Action.Rename"));
        AutomationProperties.SetAutomationId(rename, "Swd.Vault.Menu.Rename");
        rename.Icon = "\uE70F";
        rename.Tag = vaultId;
        rename.IsEnabled = !IsCommandRunning && vault.IsStatusAvailable && !vault.IsAutomaticProtectionUnavailable;
        rename.Click += (_, _) => RenameRequested?.Invoke(this, vaultId);
        menu.Items.Add(rename);

        MenuItem changeMountLetter = DialogUi.CreateMenuItem(_text("Vault.Action.ChangeMountLetter"));
        AutomationProperties.SetAutomationId(changeMountLetter, "Swd.Vault.Menu.ChangeMountLetter");
        changeMountLetter.Icon = "\uE8A7";
        changeMountLetter.Tag = vaultId;
        changeMountLetter.IsEnabled = !IsCommandRunning && vault.IsStatusAvailable
            && !vault.IsOpened && !vault.IsAutomaticProtectionUnavailable;
        changeMountLetter.Click += (_, _) => ChangeMountLetterRequested?.Invoke(this, vaultId);
        menu.Items.Add(changeMountLetter);

        MenuItem remove = DialogUi.CreateMenuItem(_text("Vault.Action.Remove"));
        AutomationProperties.SetAutomationId(remove, "Swd.Vault.Menu.Remove");
        remove.Icon = "\uE74D";
        remove.Tag = vaultId;
        remove.IsEnabled = !IsCommandRunning && vault.IsStatusAvailable;
        remove.Click += (_, _) => RemoveRequested?.Invoke(this, vaultId);
        menu.Items.Add(remove);

        return menu;
    }

    /// <summary>
    /// Acts on the selected vault, or on the first vault when the selected id is not found. An
    /// empty list raises nothing.
    /// </summary>
    private void CopyPathButton_OnClick(object sender, RoutedEventArgs e)
    {
        VaultFilledItem? vault = _vaults.FirstOrDefault(item => item.Id == _selectedVaultId)
            ?? _vaults.FirstOrDefault();
        if (vault is not null)
        {
            CopyPathRequested?.Invoke(this, vault.Id);
        }
    }

    private void EditVaultButton_OnClick(object sender, RoutedEventArgs e)
    {
        VaultFilledItem? vault = _vaults.FirstOrDefault(item => item.Id == _selectedVaultId)
            ?? _vaults.FirstOrDefault();
        if (vault is not null)
        {
            RenameRequested?.Invoke(this, vault.Id);
        }
    }

    /// <summary>
    /// Offers Copy only when at least one dropped path ends in ".dogvault", ignoring case. Handling
    /// the event in preview keeps inner controls from setting their own effect.
    /// </summary>
    private void UserControl_PreviewDragOver(object sender, DragEventArgs e)
    {
        e.Effects = HasDogVaultFile(e) ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    /// <summary>
    /// Only the first matching file is reported, and the other files are ignored. Example: dropping
    /// "a.txt" and "B.DOGVAULT" raises VaultFileDropped with the "B.DOGVAULT" path.
    /// </summary>
    private void UserControl_Drop(object sender, DragEventArgs e)
    {
        if (!HasDogVaultFile(e))
        {
            e.Handled = true;
            return;
        }

        if (e.Data.GetData(DataFormats.FileDrop) is string[] files)
        {
            VaultFileDropped?.Invoke(this, files.First(file => file.EndsWith(".dogvault", System.StringComparison.OrdinalIgnoreCase)));
        }

        e.Handled = true;
    }

    private static bool HasDogVaultFile(DragEventArgs e)
    {
        if (e.Data.GetDataPresent(DataFormats.FileDrop) &&
            e.Data.GetData(DataFormats.FileDrop) is string[] files)
        {
            return files.Any(file => file.EndsWith(".dogvault", System.StringComparison.OrdinalIgnoreCase));
        }

        return false;
    }

    /// <summary>
    /// Every vault string shown on the page passes through this helper before display.
    /// </summary>
    private static string Clean(string value)
    {
        return UnicodeEscapeTextHelper.CleanDisplayText(value);
    }
}
