/*
 * Builds a fixed-height settings page entirely in code. The page stacks five cards: language and
 * theme, a startup switch, component status, license, and maintenance. The constructor stores a
 * set of host callbacks and builds the whole layout at once, so status, license and machine values
 * are read through the injected key lookup at construction. After that, only the license texts,
 * the auto-start switch label and the repair result text change in place. User actions go outward
 * through the callbacks or the IPC client, and license import and removal end by asking the host
 * to re-render. Two suppression flags stop selection and check changes made from code from
 * re-entering their handlers.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using Microsoft.Win32;
using SuperWatchDog.UI.Services;
using SuperWatchDog.Shared.Ipc;

namespace SuperWatchDog.UI.Views;

/// <summary>
/// A UserControl whose Content is set once in the constructor to the card grid; nothing on this
/// page replaces that Content afterwards.
/// </summary>
internal sealed class SettingsPage : UserControl
{
    /// <summary>
    /// Corner radius for every card made by CreateSettingsCard; pills and the switch track set
    /// their radius of 12 directly rather than reading this constant.
    /// </summary>
    private const double SettingsCardCornerRadius = 12;
    /// <summary>
    /// Height of every button made by the static CreateCommandButton, equal to SettingsInputHeight
    /// so buttons line up with the combo box and the machine-hash text box.
    /// </summary>
    private const double SettingsCompactButtonHeight = 32;
    private const double SettingsInputHeight = 32;

    /// <summary>
    /// Fixed RGB palette for the page; each colour becomes a new brush through CreateBrush wherever
    /// it is used, so changing one here restyles every element that uses it.
    /// </summary>
    private static readonly System.Windows.Media.Color SettingsTextPrimaryColor = System.Windows.Media.Color.FromRgb(20, 41, 35);
    private static readonly System.Windows.Media.Color SettingsTextSecondaryColor = System.Windows.Media.Color.FromRgb(81, 104, 98);
    private static readonly System.Windows.Media.Color SettingsTextStrongGreenColor = System.Windows.Media.Color.FromRgb(31, 74, 61);
    private static readonly System.Windows.Media.Color SettingsAccentColor = System.Windows.Media.Color.FromRgb(31, 158, 95);
    private static readonly System.Windows.Media.Color SettingsAccentTextColor = System.Windows.Media.Color.FromRgb(21, 119, 66);
    private static readonly System.Windows.Media.Color SettingsLicenseAccentTextColor = System.Windows.Media.Color.FromRgb(19, 95, 58);
    private static readonly System.Windows.Media.Color SettingsLicenseTextColor = System.Windows.Media.Color.FromRgb(28, 48, 42);
    private static readonly System.Windows.Media.Color SettingsCardBorderColor = System.Windows.Media.Color.FromRgb(215, 230, 223);
    private static readonly System.Windows.Media.Color SettingsInputBorderColor = System.Windows.Media.Color.FromRgb(207, 220, 215);
    private static readonly System.Windows.Media.Color SettingsInputBackgroundColor = System.Windows.Media.Color.FromRgb(251, 253, 252);
    private static readonly System.Windows.Media.Color SettingsInputTextColor = System.Windows.Media.Color.FromRgb(22, 39, 34);
    private static readonly System.Windows.Media.Color SettingsPillAccentBackgroundColor = System.Windows.Media.Color.FromRgb(238, 249, 244);
    private static readonly System.Windows.Media.Color SettingsPillAccentBorderColor = System.Windows.Media.Color.FromRgb(194, 230, 213);
    private static readonly System.Windows.Media.Color SettingsPillBackgroundColor = System.Windows.Media.Color.FromRgb(248, 250, 249);
    private static readonly System.Windows.Media.Color SettingsPillBorderColor = System.Windows.Media.Color.FromRgb(218, 229, 224);
    private static readonly System.Windows.Media.Color SettingsSwitchOffBackgroundColor = System.Windows.Media.Color.FromRgb(222, 232, 227);
    private static readonly System.Windows.Media.Color SettingsSwitchOffBorderColor = System.Windows.Media.Color.FromRgb(207, 220, 214);
    private static readonly System.Windows.Media.Color SettingsSwitchDisabledTrackColor = System.Windows.Media.Color.FromRgb(220, 229, 225);
    private static readonly System.Windows.Media.Color SettingsSwitchDisabledBorderColor = System.Windows.Media.Color.FromRgb(221, 231, 226);
    private static readonly System.Windows.Media.Color SettingsSwitchDisabledThumbColor = System.Windows.Media.Color.FromRgb(247, 249, 248);
    private static readonly System.Windows.Media.Color SettingsControlDisabledTextColor = System.Windows.Media.Color.FromRgb(138, 150, 145);
    private static readonly System.Windows.Media.Color SettingsSwitchShadowColor = System.Windows.Media.Color.FromRgb(39, 64, 55);
    private static readonly System.Windows.Media.Color SettingsShadowColor = System.Windows.Media.Color.FromRgb(16, 34, 28);

    /// <summary>
    /// Used only for the ImportLicense and RemoveLicense commands; every other change goes through
    /// the host callbacks below.
    /// </summary>
    private readonly IIpcClient _ipcClient;
    private readonly I18nService _i18n;
    /// <summary>
    /// Key lookup for state such as licenseIsPro, serviceHealth and machineHash; every status,
    /// license and machine value on this page is read through Value and compared as a string.
    /// </summary>
    private readonly Func<string, string> _value;
    /// <summary>
    /// Receives the payload of each license IPC response so the host can store it; afterwards the
    /// page reads Value again to decide what to show.
    /// </summary>
    private readonly Action<Dictionary<string, string>> _applyLicensePayload;
    /// <summary>
    /// Turns an IPC response into user-facing text; used only for the result of RemoveLicense.
    /// </summary>
    private readonly Func<IpcResponse, string> _messageFromResponse;
    private readonly Func<Task> _reloadStatusAsync;
    private readonly Func<Task> _repairComponentsAsync;
    private readonly AutoStartSettingsService _autoStartSettingsService;
    /// <summary>
    /// Given the requested auto-start state, returns whether it was applied; false makes the switch
    /// revert to its previous position.
    /// </summary>
    private readonly Func<bool, Task<bool>> _applyAutoStartAsync;
    /// <summary>
    /// Returns the stored language setting used to preselect the combo box; _applyLanguageSetting
    /// receives the Tag of a newly chosen item.
    /// </summary>
    private readonly Func<string> _currentLanguageSetting;
    private readonly Action<string> _applyLanguageSetting;
    /// <summary>
    /// Asked to re-render after a successful import and after every removal attempt, because the
    /// license card's layout depends on isPro only at build time.
    /// </summary>
    private readonly Action _renderCurrentPage;
    /// <summary>
    /// Assigned during construction by CreateLanguageField and CreateStartupCard; the
    /// null-forgiving initializers cover the moment before that, and the helpers still null-check
    /// them.
    /// </summary>
    private ComboBox _languageComboBox = null!;
    private CheckBox _autoStartCheckBox = null!;
    /// <summary>
    /// Raised while SelectLanguageItem changes the selection from code, so
    /// LanguageComboBox_OnSelectionChanged ignores the resulting event instead of applying a
    /// language.
    /// </summary>
    private bool _suppressLanguageChange;
    /// <summary>
    /// Raised while SetAutoStartCheckBox changes IsChecked from code, so the Checked or Unchecked
    /// event this causes does not prompt the user again.
    /// </summary>
    private bool _suppressAutoStartChange;

    /// <summary>
    /// Result text beside the check/repair button; it is empty until that button has been pressed
    /// once.
    /// </summary>
    private TextBlock _settingsResultText = null!;
    /// <summary>
    /// License text blocks created in CreateLicenseCard and rewritten by RefreshLicenseText; the ID
    /// and type blocks exist in every edition but are placed in the tree only when the page is
    /// built in Pro mode.
    /// </summary>
    private TextBlock _licenseEditionText = null!;
    private TextBlock _licenseStatusText = null!;
    private TextBlock _licenseIdText = null!;
    private TextBlock _licenseTypeText = null!;
    private TextBlock _licenseFileText = null!;

    /// <summary>
    /// Raised with the original click arguments when the Upgrade button is pressed; the page itself
    /// does nothing else for an upgrade.
    /// </summary>
    public event RoutedEventHandler? ProUpgradeRequested;

    /// <summary>
    /// Stores the callbacks first and builds the layout last, because the card builders read these
    /// fields: CreateLanguageField calls _currentLanguageSetting, and CreateStartupCard queries
    /// _autoStartSettingsService.
    /// </summary>
    public SettingsPage(IIpcClient ipcClient, I18nService i18n, Func<string, string> value, Action<Dictionary<string, string>> applyLicensePayload, Func<IpcResponse, string> messageFromResponse, Func<Task> reloadStatusAsync, Func<Task> repairComponentsAsync, AutoStartSettingsService autoStartSettingsService, Func<bool, Task<bool>> applyAutoStartAsync, Func<string> currentLanguageSetting, Action<string> applyLanguageSetting, Action renderCurrentPage)
    {
        _ipcClient = ipcClient;
        _i18n = i18n;
        _value = value;
        _applyLicensePayload = applyLicensePayload;
        _messageFromResponse = messageFromResponse;
        _reloadStatusAsync = reloadStatusAsync;
        _repairComponentsAsync = repairComponentsAsync;
        _autoStartSettingsService = autoStartSettingsService;
        _applyAutoStartAsync = applyAutoStartAsync;
        _currentLanguageSetting = currentLanguageSetting;
        _applyLanguageSetting = applyLanguageSetting;
        _renderCurrentPage = renderCurrentPage;
        HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
        VerticalAlignment = System.Windows.VerticalAlignment.Top;
        Background = Brushes.Transparent;
        FontFamily = new FontFamily("Microsoft YaHei UI");
        UseLayoutRounding = true;
        SnapsToDevicePixels = true;
        // The page is 586 high, 12 more than the 574-high layout grid it hosts.
        Height = 586;

        Content = CreateSettingsLayout();
    }

    private Grid CreateSettingsLayout()
    {
        // The grid height equals the sum of the nine fixed rows below, so changing any card's row
        // height also means updating this total.
        var layout = new Grid
        {
            Height = 574,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
            VerticalAlignment = System.Windows.VerticalAlignment.Top
        };

        // Rows alternate cards and 10-unit gaps: 92 + 10 + 82 + 10 + 84 + 10 + 196 + 10 + 80 =
        // 574.
        layout.RowDefinitions.Add(new RowDefinition { Height = new GridLength(92) });
        layout.RowDefinitions.Add(new RowDefinition { Height = new GridLength(10) });
        layout.RowDefinitions.Add(new RowDefinition { Height = new GridLength(82) });
        layout.RowDefinitions.Add(new RowDefinition { Height = new GridLength(10) });
        layout.RowDefinitions.Add(new RowDefinition { Height = new GridLength(84) });
        layout.RowDefinitions.Add(new RowDefinition { Height = new GridLength(10) });
        layout.RowDefinitions.Add(new RowDefinition { Height = new GridLength(196) });
        layout.RowDefinitions.Add(new RowDefinition { Height = new GridLength(10) });
        layout.RowDefinitions.Add(new RowDefinition { Height = new GridLength(80) });
        // Cards go in the even rows 0, 2, 4, 6 and 8; the odd rows stay empty as spacing.
        AddSettingsRow(layout, CreateBasicSettingsCard(), 0);
        AddSettingsRow(layout, CreateStartupCard(), 2);
        AddSettingsRow(layout, CreateComponentStatusCard(), 4);
        AddSettingsRow(layout, CreateLicenseCard(), 6);
        AddSettingsRow(layout, CreateMaintenanceCard(), 8);

        return layout;
    }

    /// <summary>
    /// Places an element in a row of the page grid; it does the same as AddToRow, which is used
    /// inside the cards.
    /// </summary>
    private static void AddSettingsRow(Grid layout, UIElement element, int row)
    {
        Grid.SetRow(element, row);
        layout.Children.Add(element);
    }

    /// <summary>
    /// Two equal star columns with a 12-wide gutter hold the language card on the left and the
    /// theme card on the right.
    /// </summary>
    private UIElement CreateBasicSettingsCard()
    {
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(12) });
        grid.ColumnDefinitions.Add(new ColumnDefinition());

        var languageCard = CreateSettingsCard(16, 10);
        languageCard.Child = CreateLanguageField();

        var themeCard = CreateSettingsCard(16, 10);
        // The theme card is static text only: a label, the light theme name and a locked note,
        // with no control to change it.
        themeCard.Child = CreateSettingsField(Text("Settings.Theme"), Text("Settings.Theme.Light"), Text("Settings.Theme.Locked"));

        Grid.SetColumn(languageCard, 0);
        Grid.SetColumn(themeCard, 2);
        grid.Children.Add(languageCard);
        grid.Children.Add(themeCard);

        return grid;
    }

    /// <summary>
    /// Stacks a label, the language combo box and a detail line; both text lines are single-line
    /// and trimmed with an ellipsis so the card height stays fixed.
    /// </summary>
    private UIElement CreateLanguageField()
    {
        var stack = new StackPanel
        {
            VerticalAlignment = System.Windows.VerticalAlignment.Center
        };

        var label = CreateCompactMutedText(Text("Settings.Language"));
        label.FontSize = 12;
        label.TextWrapping = TextWrapping.NoWrap;
        label.TextTrimming = TextTrimming.CharacterEllipsis;
        stack.Children.Add(label);

        _languageComboBox = new ComboBox
        {
            Height = SettingsInputHeight,
            Margin = new Thickness(0, 4, 0, 2),
            FontSize = 13,
            Foreground = CreateBrush(SettingsInputTextColor),
            BorderBrush = CreateBrush(SettingsInputBorderColor),
            Background = CreateBrush(SettingsInputBackgroundColor),
            HorizontalContentAlignment = System.Windows.HorizontalAlignment.Stretch
        };
        // Each item's Tag carries the culture code passed to _applyLanguageSetting. Tag values
        // must match what I18nService.NormalizeCultureName returns, or SelectLanguageItem will not
        // find them.
        _languageComboBox.Items.Add(CreateLanguageItem("auto", Text("Language.Auto")));
        _languageComboBox.Items.Add(CreateLanguageItem("zh-CN", Text("Language.zhCN")));
        _languageComboBox.Items.Add(CreateLanguageItem("en-US", Text("Language.enUS")));
        // The initial selection is made before the handler is attached on the next line, so
        // building the page never applies a language.
        SelectLanguageItem(_currentLanguageSetting());
        _languageComboBox.SelectionChanged += LanguageComboBox_OnSelectionChanged;
        stack.Children.Add(_languageComboBox);

        var detail = CreateCompactMutedText(Text("Settings.Language.Detail"));
        detail.FontSize = 12.5;
        detail.TextWrapping = TextWrapping.NoWrap;
        detail.TextTrimming = TextTrimming.CharacterEllipsis;
        stack.Children.Add(detail);
        return stack;
    }

    /// <summary>
    /// The display name is localized text for the user, while the Tag keeps the culture code the
    /// handler reads.
    /// </summary>
    private static ComboBoxItem CreateLanguageItem(string cultureName, string displayName)
    {
        return new ComboBoxItem
        {
            Content = displayName,
            Tag = cultureName
        };
    }

    /// <summary>
    /// Selects the item whose Tag equals the normalized culture name, ignoring case; if none
    /// matches, the current selection stays unchanged. The suppression flag is raised around the
    /// loop so the SelectionChanged this causes is not treated as a user choice.
    /// </summary>
    private void SelectLanguageItem(string cultureName)
    {
        if (_languageComboBox is null)
        {
            return;
        }

        _suppressLanguageChange = true;
        var normalized = I18nService.NormalizeCultureName(cultureName);
        foreach (var item in _languageComboBox.Items.OfType<ComboBoxItem>())
        {
            if (string.Equals(item.Tag as string, normalized, StringComparison.OrdinalIgnoreCase))
            {
                _languageComboBox.SelectedItem = item;
                break;
            }
        }

        _suppressLanguageChange = false;
    }

    /// <summary>
    /// Applies a language only for a user selection of a ComboBoxItem whose Tag is a string; a
    /// cleared selection or a change made from code is ignored.
    /// </summary>
    private void LanguageComboBox_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_suppressLanguageChange || _languageComboBox?.SelectedItem is not ComboBoxItem item)
        {
            return;
        }

        if (item.Tag is string cultureName)
        {
            _applyLanguageSetting(cultureName);
        }
    }

    private Border CreateStartupCard()
    {
        // IsChecked is read from the auto-start service in the initializer, before the Checked and
        // Unchecked handlers are attached, so the initial state does not prompt the user.
        var card = CreateSettingsCard(18, 10);

        _autoStartCheckBox = new CheckBox
        {
            IsChecked = _autoStartSettingsService.IsEnabled(),
            FontSize = 13,
            FontWeight = FontWeights.SemiBold,
            Foreground = CreateBrush(SettingsTextStrongGreenColor),
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            Cursor = Cursors.Hand,
            FocusVisualStyle = null,
            Template = CreateSwitchCheckBoxTemplate()
        };
        // Sets the Enabled or Disabled label to match the state just read from the service.
        RefreshAutoStartSwitchText();
        // Both events share one handler, which reads IsChecked to tell which direction the switch
        // moved.
        _autoStartCheckBox.Checked += AutoStartCheckBox_OnChanged;
        _autoStartCheckBox.Unchecked += AutoStartCheckBox_OnChanged;

        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var stack = new StackPanel
        {
            VerticalAlignment = System.Windows.VerticalAlignment.Center
        };
        stack.Children.Add(CreateSettingsTitle(Text("Settings.Startup")));
        stack.Children.Add(CreateCompactMutedText(Text("Settings.Startup.Detail")));
        grid.Children.Add(stack);

        Grid.SetColumn(_autoStartCheckBox, 1);
        grid.Children.Add(_autoStartCheckBox);

        card.Child = grid;
        return card;
    }

    private Border CreateComponentStatusCard()
    {
        // Title and status line occupy two fixed rows of 26 and 34 on the left; the button and
        // result text share an auto-width column on the right.
        var card = CreateSettingsCard(18, 12);

        _settingsResultText = CreateCompactMutedText(string.Empty);
        _settingsResultText.Margin = new Thickness(12, 0, 0, 0);
        // An int width selects the instance overload of CreateCommandButton, so the label comes
        // from the i18n service. The Style is then overwritten because the factory always sets the
        // accent outline style.
        var checkButton = CreateCommandButton("Settings.Component.CheckRepair", 116);
        checkButton.Click += CheckRepairButton_OnClick;
        // FindResource throws if the application has no resource under this key, so these style
        // names must exist in the app's resources.
        checkButton.Style = (Style)System.Windows.Application.Current.FindResource("SwdButtonSecondaryStyle");
        checkButton.Margin = new Thickness(0);

        var grid = new Grid();
        grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(26) });
        grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(34) });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var title = CreateSettingsTitle(Text("Settings.Components"));
        Grid.SetRow(title, 0);
        grid.Children.Add(title);

        var statusGrid = new Grid
        {
            VerticalAlignment = System.Windows.VerticalAlignment.Center
        };
        statusGrid.ColumnDefinitions.Add(new ColumnDefinition());
        statusGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(18) });
        statusGrid.ColumnDefinitions.Add(new ColumnDefinition());
        // Status pills are computed once here from Value. The check/repair handler does not
        // rebuild them, so they change only when the page is built again.
        statusGrid.Children.Add(CreateStatusLine(Text("Settings.Component.BackgroundProtection"), ComponentServiceStatus()));
        var presenceStatus = CreateStatusLine(Text("Settings.Component.Presence"), ComponentPresenceStatus());
        Grid.SetColumn(presenceStatus, 2);
        statusGrid.Children.Add(presenceStatus);
        Grid.SetRow(statusGrid, 1);
        grid.Children.Add(statusGrid);

        var rightStack = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            VerticalAlignment = System.Windows.VerticalAlignment.Center
        };
        rightStack.Children.Add(checkButton);
        rightStack.Children.Add(_settingsResultText);
        Grid.SetColumn(rightStack, 1);
        Grid.SetRow(rightStack, 0);
        // rightStack spans both rows in the auto column, so the button and result text sit
        // vertically centered beside the title and the status line.
        Grid.SetRowSpan(rightStack, 2);
        grid.Children.Add(rightStack);

        card.Child = grid;
        return card;
    }

    private Border CreateLicenseCard()
    {
        // Layout depends on isPro as read here. Pro gets a taller first row with ID and type, a
        // Reimport label, no upgrade button, and a remove button; the free layout shows Import and
        // Upgrade and no remove button.
        var isPro = IsServicePro();
        var card = CreateSettingsCard(18, 12);

        _licenseEditionText = CreatePillTextBlock();
        _licenseStatusText = CreatePillTextBlock();
        _licenseIdText = CreateCompactMutedText(string.Empty);
        _licenseTypeText = CreateCompactMutedText(string.Empty);
        _licenseFileText = CreateCompactMutedText(string.Empty);
        // Automation IDs on the pills and buttons give UI automation fixed names that do not
        // depend on the display language.
        AutomationProperties.SetAutomationId(_licenseEditionText, "Swd.Settings.LicenseEdition");
        AutomationProperties.SetAutomationId(_licenseStatusText, "Swd.Settings.LicenseStatus");

        // The machine hash is shown in a read-only text box so it can be selected, and the button
        // beside it copies the whole value.
        var machineHash = CreateSettingsTextBox(Value("machineHash"));
        machineHash.IsReadOnly = true;

        var importButton = CreateCommandButton(isPro ? "License.Reimport" : "License.Import", 132);
        importButton.Click += ImportLicenseButton_OnClick;
        importButton.Style = (Style)System.Windows.Application.Current.FindResource("SwdButtonAccentOutlineStyle");
        importButton.Margin = new Thickness(0);

        var upgradeButton = CreateCommandButton("License.UpgradeToPro", 116);
        upgradeButton.Click += UpgradeToProButton_OnClick;
        upgradeButton.Style = (Style)System.Windows.Application.Current.FindResource("SwdButtonPrimaryStyle");
        upgradeButton.Margin = new Thickness(10, 0, 0, 0);
        AutomationProperties.SetAutomationId(upgradeButton, "Swd.Settings.License.UpgradeToPro");

        var copyMachineCodeButton = CreateCommandButton("License.CopyMachineCode", 112);
        copyMachineCodeButton.Click += CopyMachineCodeButton_OnClick;
        copyMachineCodeButton.Margin = new Thickness(10, 0, 0, 0);

        var removeButton = CreateCommandButton("License.Remove", 98);
        removeButton.Click += RemoveLicenseButton_OnClick;
        removeButton.Style = (Style)System.Windows.Application.Current.FindResource("SwdButtonDangerStyle");
        removeButton.Margin = new Thickness(10, 0, 0, 0);
        AutomationProperties.SetAutomationId(removeButton, "Swd.Settings.License.Remove");

        var grid = new Grid
        {
            VerticalAlignment = System.Windows.VerticalAlignment.Center
        };
        // Rows sum to 76 + 4 + 20 + 34 + 4 + 34 = 172 for Pro and 58 + 96 = 154 otherwise, inside
        // 12 units of vertical padding on each side.
        grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(isPro ? 76 : 58) });
        grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(4) });
        grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(20) });
        grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(34) });
        grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(4) });
        grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(34) });

        var titleGrid = new Grid();
        titleGrid.ColumnDefinitions.Add(new ColumnDefinition());
        titleGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var titleStack = new StackPanel
        {
            VerticalAlignment = System.Windows.VerticalAlignment.Center
        };
        titleStack.Children.Add(CreateSettingsTitle(Text("Settings.License.Title")));
        var statusPills = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            Margin = new Thickness(0, 7, 0, 0)
        };
        statusPills.Children.Add(CreateLicensePill(_licenseEditionText, accent: true));
        statusPills.Children.Add(CreateLicensePill(_licenseStatusText, accent: false));
        titleStack.Children.Add(statusPills);
        if (isPro)
        {
            var proInfoStack = new StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                Margin = new Thickness(0, 6, 0, 0)
            };
            _licenseIdText.Margin = new Thickness(0, 0, 18, 0);
            proInfoStack.Children.Add(_licenseIdText);
            proInfoStack.Children.Add(_licenseTypeText);
            titleStack.Children.Add(proInfoStack);
        }

        titleGrid.Children.Add(titleStack);
        var actionStack = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            VerticalAlignment = System.Windows.VerticalAlignment.Center
        };
        actionStack.Children.Add(importButton);
        if (!isPro)
        {
            actionStack.Children.Add(upgradeButton);
        }
        Grid.SetColumn(actionStack, 1);
        titleGrid.Children.Add(actionStack);
        AddToRow(grid, titleGrid, 0);

        // The label and value are joined with a full-width colon, as in the other label-value
        // lines on this page.
        var machineSourceText = CreateCompactMutedText($"{Text("License.MachineSource")}：{Text("License.MachineSource.Local")}");
        machineSourceText.FontSize = 12.5;
        AddToRow(grid, machineSourceText, 2);

        var machineGrid = new Grid();
        machineGrid.ColumnDefinitions.Add(new ColumnDefinition());
        machineGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        machineGrid.Children.Add(machineHash);
        Grid.SetColumn(copyMachineCodeButton, 1);
        machineGrid.Children.Add(copyMachineCodeButton);
        AddToRow(grid, machineGrid, 3);

        var bottomGrid = new Grid();
        bottomGrid.ColumnDefinitions.Add(new ColumnDefinition());
        bottomGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        _licenseFileText.VerticalAlignment = System.Windows.VerticalAlignment.Center;
        bottomGrid.Children.Add(_licenseFileText);
        if (isPro)
        {
            Grid.SetColumn(removeButton, 1);
            bottomGrid.Children.Add(removeButton);
        }
        AddToRow(grid, bottomGrid, 5);

        card.Child = grid;
        // Fills all license texts only now, after every block has been created, since
        // RefreshLicenseText skips any block that is still null.
        RefreshLicenseText();
        return card;
    }

    private Border CreateMaintenanceCard()
    {
        // A title and detail on the left, with three actions on the right: crash reports, open
        // config directory, and reset defaults.
        var card = CreateSettingsCard(18, 12);

        var crashButton = CreateCommandButton("Settings.CrashReports", 136);
        crashButton.Click += CrashReportsButton_OnClick;
        crashButton.Style = (Style)System.Windows.Application.Current.FindResource("SwdButtonAccentOutlineStyle");
        crashButton.Margin = new Thickness(0, 0, 10, 0);

        var configButton = CreateCommandButton("Settings.OpenConfigDirectory", 144);
        configButton.Click += OpenConfigDirectoryButton_OnClick;
        configButton.Style = (Style)System.Windows.Application.Current.FindResource("SwdButtonAccentOutlineStyle");
        configButton.Margin = new Thickness(0, 0, 10, 0);

        var resetButton = CreateCommandButton("Settings.ResetDefaults", 126);
        resetButton.Click += ResetDefaultsButton_OnClick;
        resetButton.Style = (Style)System.Windows.Application.Current.FindResource("SwdButtonSecondaryStyle");
        resetButton.Margin = new Thickness(0);

        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var stack = new StackPanel
        {
            VerticalAlignment = System.Windows.VerticalAlignment.Center
        };
        stack.Children.Add(CreateSettingsTitle(Text("Settings.Maintenance")));
        stack.Children.Add(CreateCompactMutedText(Text("Settings.Maintenance.Detail")));

        var actionStack = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            VerticalAlignment = System.Windows.VerticalAlignment.Center
        };
        actionStack.Children.Add(crashButton);
        actionStack.Children.Add(configButton);
        actionStack.Children.Add(resetButton);

        grid.Children.Add(stack);
        Grid.SetColumn(actionStack, 1);
        grid.Children.Add(actionStack);

        card.Child = grid;
        return card;
    }

    /// <summary>
    /// Builds a label, a 16-point value and a detail line, each single-line with ellipsis trimming;
    /// used for the read-only theme card.
    /// </summary>
    private UIElement CreateSettingsField(string label, string value, string detail)
    {
        var stack = new StackPanel
        {
            VerticalAlignment = System.Windows.VerticalAlignment.Center
        };

        var labelText = CreateCompactMutedText(label);
        labelText.FontSize = 12;
        labelText.TextWrapping = TextWrapping.NoWrap;
        labelText.TextTrimming = TextTrimming.CharacterEllipsis;
        stack.Children.Add(labelText);

        var valueText = CreateSettingsTitle(value);
        valueText.FontSize = 16;
        valueText.Margin = new Thickness(0, 3, 0, 2);
        valueText.TextWrapping = TextWrapping.NoWrap;
        valueText.TextTrimming = TextTrimming.CharacterEllipsis;
        stack.Children.Add(valueText);

        var detailText = CreateCompactMutedText(detail);
        detailText.FontSize = 12.5;
        detailText.TextWrapping = TextWrapping.NoWrap;
        detailText.TextTrimming = TextTrimming.CharacterEllipsis;
        stack.Children.Add(detailText);

        return stack;
    }

    /// <summary>
    /// Shows a muted label followed by a full-width colon and an accent pill holding the value.
    /// </summary>
    private UIElement CreateStatusLine(string label, string value)
    {
        var stack = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            VerticalAlignment = System.Windows.VerticalAlignment.Center
        };
        stack.Children.Add(CreateCompactMutedText(label + "："));
        stack.Children.Add(CreateStatusPill(value));
        return stack;
    }

    /// <summary>
    /// Maps serviceHealth to a status text. "running" in any case gives Running; an empty or
    /// whitespace value gives Unknown; any other value, such as "Stopped", gives NotRunning.
    /// </summary>
    private string ComponentServiceStatus()
    {
        if (!string.Equals(Value("serviceHealth"), "Running", StringComparison.OrdinalIgnoreCase))
        {
            return string.IsNullOrWhiteSpace(Value("serviceHealth"))
                ? Text("Settings.Component.Unknown")
                : Text("Settings.Component.NotRunning");
        }

        return Text("Settings.Component.Running");
    }

    /// <summary>
    /// Running needs both visionAgentInstalled and visionAgentRunning to equal "true". An explicit
    /// "false" for installed gives NotInstalled; any other combination, such as installed but not
    /// running, or a missing value, gives NotConnected.
    /// </summary>
    private string ComponentPresenceStatus()
    {
        if (string.Equals(Value("visionAgentInstalled"), "true", StringComparison.OrdinalIgnoreCase)
            && string.Equals(Value("visionAgentRunning"), "true", StringComparison.OrdinalIgnoreCase))
        {
            return Text("Settings.Component.Running");
        }

        return string.Equals(Value("visionAgentInstalled"), "false", StringComparison.OrdinalIgnoreCase)
            ? Text("Settings.Component.NotInstalled")
            : Text("Settings.Component.NotConnected");
    }

    /// <summary>
    /// Rewrites every license text from the current lookup values and can be called again after a
    /// license change; each block is null-checked because it exists only once CreateLicenseCard has
    /// run.
    /// </summary>
    private void RefreshLicenseText()
    {
        var isPro = IsServicePro();
        if (_licenseEditionText is not null)
        {
            _licenseEditionText.Text = LicenseEditionText(isPro);
            // The automation name uses fixed Pro or Free strings chosen from isPro alone,
            // independent of the display language and of the promotion wording shown as text.
            AutomationProperties.SetName(_licenseEditionText, isPro ? "Pro" : "Free");
        }

        if (_licenseStatusText is not null)
        {
            _licenseStatusText.Text = LicenseStateText(Value("licenseState"));
        }

        if (_licenseIdText is not null)
        {
            var importedForUi = string.Equals(Value("licenseFileImported"), "true", StringComparison.OrdinalIgnoreCase);
            // The ID appears only when a license file is imported and the ID is non-blank.
            // Visibility depends on the import flag alone, so an imported file with a blank ID
            // shows an empty but visible block.
            _licenseIdText.Text = importedForUi && !string.IsNullOrWhiteSpace(Value("licenseId"))
                ? $"{Text("License.Id")}：{MaskSensitiveToken(Value("licenseId"))}"
                : string.Empty;
            _licenseIdText.Visibility = importedForUi ? Visibility.Visible : Visibility.Collapsed;
        }

        if (_licenseTypeText is not null)
        {
            var importedForUi = string.Equals(Value("licenseFileImported"), "true", StringComparison.OrdinalIgnoreCase);
            // promoted is a case-insensitive exact match on this one promotion value; any other
            // value counts as not promoted.
            var promoted = string.Equals(Value("licensePromotion"), "1.0.1-free-pro", StringComparison.OrdinalIgnoreCase);
            // An imported file takes precedence and its expiry is used. Otherwise a promotion uses
            // licensePromotionExpiresAt through LicensePromotionTypeText. With neither, the text
            // is empty and the block collapses.
            _licenseTypeText.Text = importedForUi
                ? $"{Text("License.Type")}：{LicenseTypeText(Value("licenseExpiresAt"), Value("licenseTimeState"), Value("licenseDaysRemaining"))}"
                : promoted
                    ? $"{Text("License.Type")}：{LicensePromotionTypeText()}"
                    : string.Empty;
            _licenseTypeText.Visibility = importedForUi || promoted ? Visibility.Visible : Visibility.Collapsed;
        }

        if (_licenseFileText is not null)
        {
            var imported = string.Equals(Value("licenseFileImported"), "true", StringComparison.OrdinalIgnoreCase);
            _licenseFileText.Text = $"{Text("License.File")}：{(imported ? Text("License.File.Imported") : Text("License.File.NotImported"))}";
        }
    }

    /// <summary>
    /// Chooses the expiry wording in a fixed order. A blank expiry means permanent; then Expired;
    /// then VerificationRequired or ClockRollback; then a short remaining-days count; otherwise a
    /// plain expiry date.
    /// </summary>
    private string LicenseTypeText(string expiresAt, string timeState, string daysRemaining)
    {
        if (string.IsNullOrWhiteSpace(expiresAt))
        {
            return Text("License.Type.Permanent");
        }

        // Keeps the first 10 characters, so a longer timestamp string is cut to its date part;
        // strings of 10 characters or fewer are used whole.
        var datePart = expiresAt.Length >= 10 ? expiresAt[..10] : expiresAt;
        if (string.Equals(timeState, "Expired", StringComparison.OrdinalIgnoreCase))
        {
            return string.Format(Text("License.Type.ExpiredAt"), datePart);
        }

        if (string.Equals(timeState, "VerificationRequired", StringComparison.OrdinalIgnoreCase) || string.Equals(timeState, "ClockRollback", StringComparison.OrdinalIgnoreCase))
        {
            return string.Format(Text("License.Type.VerificationRequired"), datePart);
        }

        // Only a parsable count of 30 or fewer uses the days-remaining wording. For example, "12"
        // gives DaysRemaining with 12, while "45" or a non-numeric value falls through to
        // ExpiresAt; zero and negative counts also pass this test.
        if (int.TryParse(daysRemaining, out var days) && days <= 30)
        {
            return string.Format(Text("License.Type.DaysRemaining"), datePart, days);
        }

        return string.Format(Text("License.Type.ExpiresAt"), datePart);
    }

    /// <summary>
    /// The promotion value takes precedence over isPro, so a promoted free install shows the promo
    /// edition name rather than Free.
    /// </summary>
    private string LicenseEditionText(bool isPro)
    {
        if (string.Equals(Value("licensePromotion"), "1.0.1-free-pro", StringComparison.OrdinalIgnoreCase))
        {
            return Text("About.Edition.PromoPro");
        }

        return isPro ? Text("About.Edition.Pro") : Text("About.Edition.Free");
    }

    /// <summary>
    /// Reuses LicenseTypeText with the promotion's expiry but the same time state and
    /// remaining-days values as a file license.
    /// </summary>
    private string LicensePromotionTypeText()
    {
        return LicenseTypeText(Value("licensePromotionExpiresAt"), Value("licenseTimeState"), Value("licenseDaysRemaining"));
    }

    /// <summary>
    /// Trims whitespace first. A value of 12 characters or fewer is fully starred, so an
    /// 8-character ID becomes "********". A longer one keeps its first 6 and last 4 characters, so
    /// 16 characters "ABCDEFGHIJKLMNOP" become "ABCDEF...MNOP".
    /// </summary>
    private static string MaskSensitiveToken(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        var trimmed = value.Trim();
        if (trimmed.Length <= 12)
        {
            return new string('*', trimmed.Length);
        }

        return trimmed[..6] + "..." + trimmed[^4..];
    }

    /// <summary>
    /// Matches the service's state names exactly and case-sensitively; any other value, including
    /// an empty one, shows as not activated.
    /// </summary>
    private string LicenseStateText(string state)
    {
        return state switch
        {
            "ProActivated" => Text("License.State.ProActivated"),
            "InvalidSignature" => Text("License.State.InvalidSignature"),
            "MachineMismatch" => Text("License.State.MachineMismatch"),
            "Expired" => Text("License.State.Expired"),
            "TimeVerificationRequired" => Text("License.State.TimeVerificationRequired"),
            "Corrupted" => Text("License.State.Corrupted"),
            "UnsupportedSchema" => Text("License.State.UnsupportedSchema"),
            _ => Text("License.State.NotActivated")
        };
    }

    /// <summary>
    /// Waits for the host's repair routine and then writes a refreshed note; the note is written
    /// only if the routine completes without throwing.
    /// </summary>
    private async void CheckRepairButton_OnClick(object sender, RoutedEventArgs e)
    {
        await _repairComponentsAsync();
        if (_settingsResultText is not null)
        {
            _settingsResultText.Text = Text("Settings.Refreshed");
        }
    }

    /// <summary>
    /// Reads the new state and asks the user to confirm. Then it asks the host to apply the state,
    /// and reverts the switch if the user declines or the host reports failure.
    /// </summary>
    private async void AutoStartCheckBox_OnChanged(object sender, RoutedEventArgs e)
    {
        if (_suppressAutoStartChange || _autoStartCheckBox is null)
        {
            return;
        }

        var enabled = _autoStartCheckBox.IsChecked == true;
        // The event fires after IsChecked has already changed, so the previous state is the
        // opposite of the current one.
        var previousEnabled = !enabled;
        // The label is updated at once so it matches the switch while the confirm dialog is open.
        RefreshAutoStartSwitchText();
        var confirm = SwdMessageDialog.Show(
            Window.GetWindow(this),
            enabled ? Text("Settings.Startup.EnableConfirm") : Text("Settings.Startup.DisableConfirm"),
            Text("Settings.Startup"),
            MessageBoxButton.YesNo,
            MessageBoxImage.Information);
        if (confirm != MessageBoxResult.Yes)
        {
            // Reverting goes through SetAutoStartCheckBox so the Checked or Unchecked event this
            // raises is suppressed instead of prompting again.
            SetAutoStartCheckBox(previousEnabled);
            return;
        }

        var applied = await _applyAutoStartAsync(enabled);
        if (!applied)
        {
            SetAutoStartCheckBox(previousEnabled);
            return;
        }

        RefreshAutoStartSwitchText();
    }

    /// <summary>
    /// Copies the machine hash from the lookup rather than from the text box, so the copied value
    /// is the same even if the box's text differs.
    /// </summary>
    private void CopyMachineCodeButton_OnClick(object sender, RoutedEventArgs e)
    {
        var owner = Window.GetWindow(this);
        try
        {
            // Clipboard access can throw, for example when another process holds the clipboard;
            // any exception here leads to the warning dialog instead.
            Clipboard.SetText(Value("machineHash"));
            SwdMessageDialog.Show(owner, Text("License.MachineCode.Copied"), Text("Settings.License.Title"), MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch
        {
            SwdMessageDialog.Show(owner, Text("License.MachineCode.CopyFailed"), Text("Settings.License.Title"), MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void UpgradeToProButton_OnClick(object sender, RoutedEventArgs e)
    {
        ProUpgradeRequested?.Invoke(this, e);
    }

    /// <summary>
    /// Reads a user-chosen file and sends its text to the service, then reports success or a mapped
    /// failure reason.
    /// </summary>
    private async void ImportLicenseButton_OnClick(object sender, RoutedEventArgs e)
    {
        var owner = Window.GetWindow(this);
        var dialog = new OpenFileDialog
        {
            Title = Text("License.Import.DialogTitle"),
            Filter = Text("License.Import.Filter"),
            CheckFileExists = true,
            Multiselect = false
        };

        // A cancelled or closed dialog ends the import with no message.
        if (dialog.ShowDialog(owner) != true)
        {
            return;
        }

        string licenseJson;
        try
        {
            licenseJson = await File.ReadAllTextAsync(dialog.FileName);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Only IO and access errors are handled here. They are logged with the exception
            // message as technical detail and reported to the user, and no IPC request is sent.
            LocalOperationLog.AppendEvent("Settings", "License.Import.ReadFailed", "Logs.EventDetail.LicenseImportReadFailed", detail: string.Empty, level: "Warning", code: null, technicalDetail: ex.Message);
            SwdMessageDialog.Show(owner, Text("License.Import.ReadFailed"), Text("Settings.License.Title"), MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // The file text is sent unchanged; the service checks it and reports the outcome in the
        // response.
        var response = await _ipcClient.SendAsync(new IpcRequest
        {
            Command = "ImportLicense",
            Payload = new Dictionary<string, string>
            {
                ["licenseJson"] = licenseJson
            }
        });
        // The payload is applied before any check, whatever the outcome, so a failed import still
        // updates stored state and the pills refreshed next.
        _applyLicensePayload(response.Payload);
        RefreshLicenseText();

        // Success needs both the IPC success flag and licenseIsPro read back as "true" after the
        // payload is applied; a successful response that does not yield Pro goes to the failure
        // branch.
        if (response.Success && string.Equals(Value("licenseIsPro"), "true", StringComparison.OrdinalIgnoreCase))
        {
            SwdMessageDialog.Show(owner, Text("License.Import.Success"), Text("Settings.License.Title"), MessageBoxButton.OK, MessageBoxImage.Information);
            // Re-rendering lets the Pro-only layout of the license card appear, since that layout
            // is fixed when the card is built.
            _renderCurrentPage();
        }
        else
        {
            // When the response includes candidateLicenseState, that value describes the rejected
            // file and takes precedence over the page's current licenseState.
            var failureState = response.Payload.TryGetValue("candidateLicenseState", out var candidateState)
                ? candidateState
                : Value("licenseState");
            // A log entry is written only when the response carries technical detail; the user
            // sees the dialog either way.
            if (!string.IsNullOrWhiteSpace(response.TechnicalDetail))
            {
                LocalOperationLog.AppendEvent(
                    "Settings",
                    "License.Import.Failed",
                    "Logs.EventDetail.LicenseImportFailed",
                    detail: string.Empty,
                    level: "Warning",
                    code: response.Code,
                    technicalDetail: response.TechnicalDetail);
            }
            SwdMessageDialog.Show(owner, LicenseImportFailureText(failureState), Text("Settings.License.Title"), MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// After confirmation, this sends RemoveLicense with no payload, stores the returned payload,
    /// and shows the service's own message.
    /// </summary>
    private async void RemoveLicenseButton_OnClick(object sender, RoutedEventArgs e)
    {
        var owner = Window.GetWindow(this);
        var confirm = SwdMessageDialog.Show(owner, Text("License.Remove.Confirm"), Text("Settings.License.Title"), MessageBoxButton.YesNo, MessageBoxImage.Warning);
        if (confirm != MessageBoxResult.Yes)
        {
            return;
        }

        var response = await _ipcClient.SendAsync(new IpcRequest
        {
            Command = "RemoveLicense"
        });
        _applyLicensePayload(response.Payload);
        // The icon follows response.Success, while the text comes from the host's response
        // formatter.
        SwdMessageDialog.Show(owner, _messageFromResponse(response), Text("Settings.License.Title"), MessageBoxButton.OK, response.Success ? MessageBoxImage.Information : MessageBoxImage.Warning);
        // The re-render runs after the dialog whatever the result, so the card reflects whatever
        // license state came back.
        _renderCurrentPage();
    }

    /// <summary>
    /// Maps an import failure state to a message. Any unlisted state, including ProActivated or an
    /// empty string, yields the corrupted-file message.
    /// </summary>
    private string LicenseImportFailureText(string state)
    {
        return state switch
        {
            "InvalidSignature" => Text("License.Import.InvalidSignature"),
            "MachineMismatch" => Text("License.Import.MachineMismatch"),
            "Expired" => Text("License.Import.Expired"),
            "UnsupportedSchema" => Text("License.Import.UnsupportedSchema"),
            _ => Text("License.Import.Corrupted")
        };
    }

    /// <summary>
    /// UseShellExecute lets the shell open the directory path with its default handler rather than
    /// treating it as an executable.
    /// </summary>
    private void OpenConfigDirectoryButton_OnClick(object sender, RoutedEventArgs e)
    {
        var path = RuntimePathService.Root();
        Process.Start(new ProcessStartInfo
        {
            FileName = path,
            UseShellExecute = true
        });
    }

    /// <summary>
    /// Looks for the crash reporter next to the application binaries, warns if it is absent, and
    /// otherwise starts it with the --manual argument from that same directory.
    /// </summary>
    private void CrashReportsButton_OnClick(object sender, RoutedEventArgs e)
    {
        var reporterPath = Path.Combine(AppContext.BaseDirectory, "SuperWatchDog.CrashReporter.exe");
        if (!File.Exists(reporterPath))
        {
            SwdMessageDialog.Show(Window.GetWindow(this), Text("Settings.CrashReports.Unavailable"), Text("Settings.CrashReports"), MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        Process.Start(new ProcessStartInfo
        {
            FileName = reporterPath,
            Arguments = "--manual",
            UseShellExecute = true,
            WorkingDirectory = AppContext.BaseDirectory
        });
    }

    /// <summary>
    /// Shows an informational notice only; this handler changes no setting.
    /// </summary>
    private void ResetDefaultsButton_OnClick(object sender, RoutedEventArgs e)
    {
        SwdMessageDialog.Show(Window.GetWindow(this), Text("Settings.ResetDefaults.Notice"), Text("Settings.ResetDefaults"), MessageBoxButton.OK, MessageBoxImage.Information);
    }

    /// <summary>
    /// Pro status is a case-insensitive "true" in licenseIsPro; any other value, including an empty
    /// one, counts as free.
    /// </summary>
    private bool IsServicePro()
    {
        return string.Equals(Value("licenseIsPro"), "true", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Forwards to the injected lookup on every call, so each read reflects whatever the host holds
    /// at that moment.
    /// </summary>
    private string Value(string key)
    {
        return _value(key);
    }

    /// <summary>
    /// Looks up localized text for a key through the i18n service.
    /// </summary>
    private string Text(string key)
    {
        return _i18n.GetString(key);
    }

    /// <summary>
    /// Changes the switch from code with the suppression flag raised, so the handler ignores the
    /// resulting event, and then updates the label.
    /// </summary>
    private void SetAutoStartCheckBox(bool enabled)
    {
        if (_autoStartCheckBox is null)
        {
            return;
        }

        _suppressAutoStartChange = true;
        _autoStartCheckBox.IsChecked = enabled;
        RefreshAutoStartSwitchText();
        _suppressAutoStartChange = false;
    }

    /// <summary>
    /// Sets the Content that the switch template's ContentPresenter shows to the right of the
    /// track.
    /// </summary>
    private void RefreshAutoStartSwitchText()
    {
        if (_autoStartCheckBox is null)
        {
            return;
        }

        _autoStartCheckBox.Content = _autoStartCheckBox.IsChecked == true
            ? Text("Common.Enabled")
            : Text("Common.Disabled");
    }

    /// <summary>
    /// Sets the row on the element before adding it to the card grid; the caller sets any column
    /// beforehand.
    /// </summary>
    private static void AddToRow(Grid grid, UIElement element, int row)
    {
        Grid.SetRow(element, row);
        grid.Children.Add(element);
    }

    /// <summary>
    /// The label is an application resource string under the key if one exists, otherwise the key
    /// itself. Width and MinWidth are pinned equal, and the accent outline style is applied, which
    /// callers may replace. The int literals used on this page bind to the instance overload below,
    /// which overwrites Content.
    /// </summary>
    private static Button CreateCommandButton(string key, double width)
    {
        return new Button
        {
            Content = System.Windows.Application.Current.TryFindResource(key) as string ?? key,
            Width = width,
            MinWidth = width,
            Height = SettingsCompactButtonHeight,
            Margin = new Thickness(0),
            Padding = new Thickness(12, 0, 12, 0),
            Style = (Style)System.Windows.Application.Current.FindResource("SwdButtonAccentOutlineStyle"),
            FontWeight = FontWeights.SemiBold
        };
    }

    /// <summary>
    /// Reuses the static factory for size and style, then replaces the label with i18n text for the
    /// same key.
    /// </summary>
    private Button CreateCommandButton(string key, int width)
    {
        var button = CreateCommandButton(key, (double)width);
        button.Content = Text(key);
        return button;
    }

    /// <summary>
    /// A rounded, accent-coloured pill holding one line of status text; it is used for component
    /// status values.
    /// </summary>
    private static Border CreateStatusPill(string text)
    {
        return new Border
        {
            Height = 24,
            Padding = new Thickness(10, 0, 10, 0),
            CornerRadius = new CornerRadius(12),
            Background = CreateBrush(SettingsPillAccentBackgroundColor),
            BorderBrush = CreateBrush(SettingsPillAccentBorderColor),
            BorderThickness = new Thickness(1),
            Child = new TextBlock
            {
                Text = text,
                FontSize = 12,
                FontWeight = FontWeights.SemiBold,
                Foreground = CreateBrush(SettingsAccentTextColor),
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            }
        };
    }

    /// <summary>
    /// Foreground is left unset here because CreateLicensePill assigns it based on the accent flag.
    /// </summary>
    private static TextBlock CreatePillTextBlock()
    {
        return new TextBlock
        {
            FontSize = 12,
            FontWeight = FontWeights.SemiBold,
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
    }

    /// <summary>
    /// Sets the passed text block's foreground as a side effect, then wraps it. The accent pill
    /// gets accent colours and a minimum width of 58; the plain pill gets neutral colours and 72.
    /// </summary>
    private static Border CreateLicensePill(TextBlock textBlock, bool accent)
    {
        textBlock.Foreground = CreateBrush(accent ? SettingsLicenseAccentTextColor : SettingsLicenseTextColor);
        return new Border
        {
            Height = 24,
            MinWidth = accent ? 58 : 72,
            Padding = new Thickness(10, 0, 10, 0),
            Margin = new Thickness(0, 0, 8, 0),
            CornerRadius = new CornerRadius(12),
            Background = CreateBrush(accent ? SettingsPillAccentBackgroundColor : SettingsPillBackgroundColor),
            BorderBrush = CreateBrush(accent ? SettingsPillAccentBorderColor : SettingsPillBorderColor),
            BorderThickness = new Thickness(1),
            Child = textBlock
        };
    }

    /// <summary>
    /// Horizontal padding is applied left and right and vertical padding top and bottom; the shadow
    /// with direction 270 falls straight below the card.
    /// </summary>
    private static Border CreateSettingsCard(double horizontalPadding, double verticalPadding)
    {
        return new Border
        {
            Padding = new Thickness(horizontalPadding, verticalPadding, horizontalPadding, verticalPadding),
            CornerRadius = new CornerRadius(SettingsCardCornerRadius),
            Background = Brushes.White,
            BorderBrush = CreateBrush(SettingsCardBorderColor),
            BorderThickness = new Thickness(1),
            SnapsToDevicePixels = true,
            Effect = new DropShadowEffect
            {
                BlurRadius = 14,
                ShadowDepth = 1,
                Direction = 270,
                Color = SettingsShadowColor,
                Opacity = 0.055
            }
        };
    }

    /// <summary>
    /// Hidden horizontal scrolling keeps long values on one line inside the fixed 32-unit height.
    /// </summary>
    private static System.Windows.Controls.TextBox CreateSettingsTextBox(string text)
    {
        return new System.Windows.Controls.TextBox
        {
            Text = text,
            Height = SettingsInputHeight,
            MinWidth = 0,
            Padding = new Thickness(10, 3, 10, 3),
            VerticalContentAlignment = System.Windows.VerticalAlignment.Center,
            BorderBrush = CreateBrush(SettingsInputBorderColor),
            BorderThickness = new Thickness(1),
            Background = CreateBrush(SettingsInputBackgroundColor),
            Foreground = CreateBrush(SettingsInputTextColor),
            HorizontalScrollBarVisibility = ScrollBarVisibility.Hidden
        };
    }

    /// <summary>
    /// Title text wraps, so a long localized title can grow taller than its row; callers that need
    /// a single line reset wrapping and trimming.
    /// </summary>
    private static TextBlock CreateSettingsTitle(string text)
    {
        return new TextBlock
        {
            Text = text,
            FontSize = 15,
            FontWeight = FontWeights.SemiBold,
            Foreground = CreateBrush(SettingsTextPrimaryColor),
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            TextWrapping = TextWrapping.Wrap
        };
    }

    /// <summary>
    /// Wrapping muted text; several callers switch it to NoWrap with ellipsis to keep fixed-height
    /// rows.
    /// </summary>
    private static TextBlock CreateCompactMutedText(string text)
    {
        return new TextBlock
        {
            Text = text,
            FontSize = 12.5,
            Foreground = CreateBrush(SettingsTextSecondaryColor),
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            TextWrapping = TextWrapping.Wrap
        };
    }

    /// <summary>
    /// Builds a switch look for a CheckBox from element factories: a rounded track with a sliding
    /// thumb, followed by the checkbox Content.
    /// </summary>
    private static ControlTemplate CreateSwitchCheckBoxTemplate()
    {
        var template = new ControlTemplate(typeof(CheckBox));

        var root = new FrameworkElementFactory(typeof(StackPanel));
        // The Track and Thumb names are what the trigger setters target by TargetName below, so
        // renaming one breaks the checked and disabled visuals.
        root.Name = "Root";
        root.SetValue(StackPanel.OrientationProperty, System.Windows.Controls.Orientation.Horizontal);
        root.SetValue(FrameworkElement.VerticalAlignmentProperty, System.Windows.VerticalAlignment.Center);

        var track = new FrameworkElementFactory(typeof(Border));
        track.Name = "Track";
        track.SetValue(FrameworkElement.WidthProperty, 44d);
        track.SetValue(FrameworkElement.HeightProperty, 24d);
        track.SetValue(Border.CornerRadiusProperty, new CornerRadius(12));
        track.SetValue(Border.BackgroundProperty, CreateBrush(SettingsSwitchOffBackgroundColor));
        track.SetValue(Border.BorderBrushProperty, CreateBrush(SettingsSwitchOffBorderColor));
        track.SetValue(Border.BorderThicknessProperty, new Thickness(1));
        track.SetValue(FrameworkElement.VerticalAlignmentProperty, System.Windows.VerticalAlignment.Center);

        var grid = new FrameworkElementFactory(typeof(Grid));
        var thumb = new FrameworkElementFactory(typeof(Border));
        thumb.Name = "Thumb";
        thumb.SetValue(FrameworkElement.WidthProperty, 18d);
        thumb.SetValue(FrameworkElement.HeightProperty, 18d);
        thumb.SetValue(Border.CornerRadiusProperty, new CornerRadius(9));
        thumb.SetValue(Border.BackgroundProperty, Brushes.White);
        thumb.SetValue(FrameworkElement.HorizontalAlignmentProperty, System.Windows.HorizontalAlignment.Left);
        thumb.SetValue(FrameworkElement.VerticalAlignmentProperty, System.Windows.VerticalAlignment.Center);
        // The 44-by-24 track has a 1-unit border, leaving 42 by 22 inside. The 18-unit thumb spans
        // x 3 to 21 when off, and x 21 to 39 after the checked trigger aligns it right with a
        // 3-unit margin.
        thumb.SetValue(FrameworkElement.MarginProperty, new Thickness(3, 0, 0, 0));
        thumb.SetValue(UIElement.EffectProperty, new DropShadowEffect
        {
            BlurRadius = 6,
            ShadowDepth = 1,
            Direction = 270,
            Color = SettingsSwitchShadowColor,
            Opacity = 0.18
        });
        grid.AppendChild(thumb);
        track.AppendChild(grid);
        root.AppendChild(track);

        var contentPresenter = new FrameworkElementFactory(typeof(ContentPresenter));
        // Template bindings carry the CheckBox's Content and ContentTemplate through, so the
        // Enabled or Disabled text set in code shows beside the track.
        contentPresenter.SetValue(ContentPresenter.ContentProperty, new TemplateBindingExtension(ContentControl.ContentProperty));
        contentPresenter.SetValue(ContentPresenter.ContentTemplateProperty, new TemplateBindingExtension(ContentControl.ContentTemplateProperty));
        contentPresenter.SetValue(FrameworkElement.MarginProperty, new Thickness(8, 0, 0, 0));
        contentPresenter.SetValue(FrameworkElement.VerticalAlignmentProperty, System.Windows.VerticalAlignment.Center);
        contentPresenter.SetValue(ContentPresenter.RecognizesAccessKeyProperty, true);
        root.AppendChild(contentPresenter);

        template.VisualTree = root;

        // When checked, the track takes the accent colour and the thumb moves to the right edge.
        var checkedTrigger = new Trigger
        {
            Property = System.Windows.Controls.Primitives.ToggleButton.IsCheckedProperty,
            Value = true
        };
        checkedTrigger.Setters.Add(new Setter(Border.BackgroundProperty, CreateBrush(SettingsAccentColor), "Track"));
        checkedTrigger.Setters.Add(new Setter(Border.BorderBrushProperty, CreateBrush(SettingsAccentColor), "Track"));
        checkedTrigger.Setters.Add(new Setter(FrameworkElement.HorizontalAlignmentProperty, System.Windows.HorizontalAlignment.Right, "Thumb"));
        checkedTrigger.Setters.Add(new Setter(FrameworkElement.MarginProperty, new Thickness(0, 0, 3, 0), "Thumb"));
        template.Triggers.Add(checkedTrigger);

        // This trigger is declared after the checked trigger, so for a switch that is both checked
        // and disabled its Track setters win and the track shows the disabled colours, while the
        // thumb stays on the right.
        var disabledTrigger = new Trigger
        {
            Property = IsEnabledProperty,
            Value = false
        };
        disabledTrigger.Setters.Add(new Setter(Border.BackgroundProperty, CreateBrush(SettingsSwitchDisabledTrackColor), "Track"));
        disabledTrigger.Setters.Add(new Setter(Border.BorderBrushProperty, CreateBrush(SettingsSwitchDisabledBorderColor), "Track"));
        disabledTrigger.Setters.Add(new Setter(Border.BackgroundProperty, CreateBrush(SettingsSwitchDisabledThumbColor), "Thumb"));
        // Setters without a target name apply to the CheckBox itself, greying its label text and
        // restoring the arrow cursor.
        disabledTrigger.Setters.Add(new Setter(Control.ForegroundProperty, CreateBrush(SettingsControlDisabledTextColor)));
        disabledTrigger.Setters.Add(new Setter(FrameworkElement.CursorProperty, Cursors.Arrow));
        template.Triggers.Add(disabledTrigger);

        return template;
    }

    /// <summary>
    /// Creates a new brush for each call, so no brush instance is shared between elements.
    /// </summary>
    private static System.Windows.Media.SolidColorBrush CreateBrush(System.Windows.Media.Color color)
    {
        return new System.Windows.Media.SolidColorBrush(color);
    }
}
