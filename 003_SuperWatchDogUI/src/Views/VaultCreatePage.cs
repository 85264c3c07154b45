/*
 * Shows the create-vault form on the left and a protection status panel on the right. The input
 * controls are fields, so the public properties read and write them directly. The buttons only
 * raise BrowseRequested, CreateRequested, LearnMoreRequested or BackRequested, and the owner does
 * the work. IsCommandRunning and IsVaultSizeLocked both decide whether the size box is enabled;
 * each setter checks the other flag, so setting them in either order gives the same result. The
 * protection texts stay empty until ApplyProtectionStatus fills them.
 */
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;

namespace SuperWatchDog.UI.Views;

/// <summary>
/// The create-vault form. It only holds what is typed and raises events; MainWindow reads the
/// values, checks them and sends the command.
/// </summary>
internal sealed class VaultCreatePage : UserControl
{
    private readonly Func<string, string> _text;
    private readonly TextBox _nameBox = CreateTextBox("Swd.Vault.Create.Name");
    private readonly TextBox _pathBox = CreateTextBox("Swd.Vault.Create.Path");
    private readonly TextBox _sizeBox = CreateTextBox("Swd.Vault.Create.Size");
    private readonly ComboBox _mountLetterBox = new() { Height = 34, FontSize = 13 };
    private readonly PasswordBox _passwordBox = CreatePasswordBox("Swd.Vault.Create.Password");
    private readonly PasswordBox _confirmPasswordBox = CreatePasswordBox("Swd.Vault.Create.ConfirmPassword");
    /// <summary>
    /// The size hint stays empty unless the size is locked.
    /// </summary>
    private readonly TextBlock _sizeHintText = CreateMutedText(string.Empty);
    /// <summary>
    /// This is assigned in the constructor instead of a field initializer because its label needs
    /// _text and its handler uses this page as sender.
    /// </summary>
    private readonly Button _createButton;
    /// <summary>
    /// The spinner stays collapsed until a command runs, and it only animates while visible.
    /// </summary>
    private readonly VaultBusySpinner _busySpinner = new() { Visibility = Visibility.Collapsed, Margin = new Thickness(12, 0, 0, 0) };
    private readonly TextBlock _triggerStatusText = CreateValueText();
    private readonly TextBlock _actionStatusText = CreateValueText();
    private readonly TextBlock _countdownStatusText = CreateValueText();
    private readonly TextBlock _summaryText = CreateValueText();
    private bool _isCommandRunning;
    private bool _isVaultSizeLocked;

    public event RoutedEventHandler? BrowseRequested;
    public event RoutedEventHandler? CreateRequested;
    public event RoutedEventHandler? LearnMoreRequested;
    public event RoutedEventHandler? BackRequested;

    public VaultCreatePage(Func<string, string> text)
    {
        _text = text;
        // The click's event args are passed on unchanged, with the page as sender.
        _createButton = CreateButton(text("Vault.CreatePage.Create"), "SwdButtonPrimaryStyle", (_, e) => CreateRequested?.Invoke(this, e));
        AutomationProperties.SetAutomationId(_createButton, "Swd.Vault.Create.Submit");
        FontFamily = new FontFamily("Microsoft YaHei UI");
        Background = Brushes.Transparent;
        Content = CreateLayout();
    }

    public string VaultName
    {
        get => _nameBox.Text;
        set => _nameBox.Text = value;
    }

    public string VaultPath
    {
        get => _pathBox.Text;
        set => _pathBox.Text = value;
    }

    /// <summary>
    /// The size in GB as typed.
    /// </summary>
    public string VaultSize
    {
        get => _sizeBox.Text;
        set => _sizeBox.Text = value;
    }

    /// <summary>
    /// A letter that is not among the offered ones (for example one kept from an earlier render)
    /// is added so the selection never silently changes.
    /// </summary>
    public string MountLetter
    {
        // Returns an empty string when nothing is selected.
        get => _mountLetterBox.SelectedItem as string ?? string.Empty;
        set
        {
            // A blank value is never added as an item. Any other missing letter is added before it
            // is selected.
            if (!string.IsNullOrWhiteSpace(value) && !_mountLetterBox.Items.Contains(value))
            {
                _mountLetterBox.Items.Add(value);
            }
            _mountLetterBox.SelectedItem = value;
        }
    }

    public IReadOnlyList<string> AvailableMountLetters
    {
        // Returns a new list of the current items, not a live view.
        get => _mountLetterBox.Items.OfType<string>().ToList();
        set
        {
            // The selection is saved first because Items.Clear drops it. It is then set again
            // through MountLetter, so a letter missing from the new list is added back. For
            // example, with "F" selected and new letters ["G", "H"], the items become G, H, F and
            // F stays selected.
            var selected = MountLetter;
            _mountLetterBox.Items.Clear();
            foreach (var letter in value)
            {
                _mountLetterBox.Items.Add(letter);
            }
            MountLetter = selected;
        }
    }

    /// <summary>
    /// While the create command runs the form is read-only and the Create button shows the spinner.
    /// </summary>
    public bool IsCommandRunning
    {
        get => _isCommandRunning;
        set
        {
            _isCommandRunning = value;
            _createButton.IsEnabled = !value;
            // The label switches between the "Creating" and "Create" texts together with the
            // enabled state.
            _createButton.Content = _text(value ? "Vault.CreatePage.Creating" : "Vault.CreatePage.Create");
            _busySpinner.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
            // These inputs follow only the running flag.
            foreach (var input in new Control[] { _nameBox, _pathBox, _mountLetterBox, _passwordBox, _confirmPasswordBox })
            {
                input.IsEnabled = !value;
            }
            // The size box also stays disabled while the size is locked, so a locked size remains
            // disabled after the command ends.
            _sizeBox.IsEnabled = !value && !_isVaultSizeLocked;
        }
    }

    /// <summary>
    /// Free creates 1 GB vaults only, so the locked field shows the size that will be sent.
    /// </summary>
    public bool IsVaultSizeLocked
    {
        get => _isVaultSizeLocked;
        set
        {
            _isVaultSizeLocked = value;
            if (value)
            {
                // Locking writes "1" into the box. Unlocking later does not bring back the earlier
                // text.
                _sizeBox.Text = "1";
            }
            // This mirrors the rule in IsCommandRunning, so a running command keeps the box
            // disabled even after unlocking.
            _sizeBox.IsEnabled = !value && !_isCommandRunning;
            _sizeHintText.Text = value ? _text("Vault.CreatePage.SizeLocked") : string.Empty;
        }
    }

    /// <summary>
    /// The passwords are read from the boxes on each access and are not copied into fields.
    /// </summary>
    public string Password => _passwordBox.Password;

    public string ConfirmPassword => _confirmPasswordBox.Password;

    /// <summary>
    /// The texts are shown exactly as the caller built them.
    /// </summary>
    public void ApplyProtectionStatus(string triggerStatus, string actionStatus, string countdownStatus, string summary)
    {
        _triggerStatusText.Text = triggerStatus;
        _actionStatusText.Text = actionStatus;
        _countdownStatusText.Text = countdownStatus;
        _summaryText.Text = summary;
    }

    private Grid CreateLayout()
    {
        var layout = new Grid { VerticalAlignment = VerticalAlignment.Top };
        // The form gets 1.6 parts and the protection panel 1 part, with a 16 px gap between them.
        // For example, 916 px leaves 900 px, split into about 554 and 346.
        layout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.6, GridUnitType.Star) });
        layout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(16) });
        layout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        // The form card stays in column 0 by default, and the protection card goes to column 2.
        layout.Children.Add(CreateCard(CreateForm()));
        var protection = CreateCard(CreateProtectionPanel());
        Grid.SetColumn(protection, 2);
        layout.Children.Add(protection);
        return layout;
    }

    private StackPanel CreateForm()
    {
        var form = new StackPanel();
        form.Children.Add(DialogUi.CreateDialogTitle(_text("Vault.CreatePage.Title")));
        var subtitle = CreateMutedText(_text("Vault.CreatePage.Subtitle"));
        subtitle.Margin = new Thickness(0, 4, 0, 4);
        form.Children.Add(subtitle);

        AddField(form, "Vault.CreatePage.Name", _nameBox);

        // The path box fills the star column and Browse takes its natural width to the right.
        var pathRow = new Grid();
        pathRow.ColumnDefinitions.Add(new ColumnDefinition());
        pathRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        pathRow.Children.Add(_pathBox);
        var browseButton = CreateButton(_text("Vault.CreatePage.Browse"), "SwdButtonSecondaryStyle", (_, e) => BrowseRequested?.Invoke(this, e));
        browseButton.Margin = new Thickness(8, 0, 0, 0);
        Grid.SetColumn(browseButton, 1);
        pathRow.Children.Add(browseButton);
        AddField(form, "Vault.CreatePage.Path", pathRow);

        // Size and mount letter share the row in two equal halves with a 16 px gap. The lock hint
        // sits under the size box.
        var sizeAndLetter = new Grid();
        sizeAndLetter.ColumnDefinitions.Add(new ColumnDefinition());
        sizeAndLetter.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(16) });
        sizeAndLetter.ColumnDefinitions.Add(new ColumnDefinition());
        var sizePanel = new StackPanel();
        AddField(sizePanel, "Vault.CreatePage.Size", _sizeBox);
        sizePanel.Children.Add(_sizeHintText);
        sizeAndLetter.Children.Add(sizePanel);
        var letterPanel = new StackPanel();
        AddField(letterPanel, "Vault.Stat.MountLetter", _mountLetterBox);
        Grid.SetColumn(letterPanel, 2);
        sizeAndLetter.Children.Add(letterPanel);
        form.Children.Add(sizeAndLetter);

        AddField(form, "Vault.CreatePage.Password", _passwordBox);
        AddField(form, "Vault.CreatePage.ConfirmPassword", _confirmPasswordBox);
        // The password hint appears under the confirmation box.
        form.Children.Add(CreateMutedText(_text("Vault.CreatePage.PasswordHint")));

        // The order is Create, Back, then the spinner, which is centred vertically beside the
        // buttons.
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 20, 0, 0) };
        buttons.Children.Add(_createButton);
        var backButton = CreateButton(_text("Vault.CreatePage.Back"), "SwdButtonSecondaryStyle", (_, e) => BackRequested?.Invoke(this, e));
        backButton.Margin = new Thickness(10, 0, 0, 0);
        buttons.Children.Add(backButton);
        _busySpinner.VerticalAlignment = VerticalAlignment.Center;
        buttons.Children.Add(_busySpinner);
        form.Children.Add(buttons);
        return form;
    }

    private StackPanel CreateProtectionPanel()
    {
        var panel = new StackPanel();
        panel.Children.Add(DialogUi.CreateDialogTitle(_text("Vault.Protection.Title")));
        AddStatusLine(panel, "Vault.Protection.Triggers", _triggerStatusText);
        AddStatusLine(panel, "Vault.Protection.Actions", _actionStatusText);
        AddStatusLine(panel, "Vault.Protection.Countdown", _countdownStatusText);
        _summaryText.Margin = new Thickness(0, 18, 0, 0);
        _summaryText.FontWeight = FontWeights.SemiBold;
        panel.Children.Add(_summaryText);

        // The "learn more" link only raises LearnMoreRequested.
        var learnMore = CreateButton(_text("Vault.CreatePage.LearnMore"), "VaultUpgradeLinkButtonStyle", (_, e) => LearnMoreRequested?.Invoke(this, e));
        learnMore.HorizontalAlignment = HorizontalAlignment.Left;
        learnMore.Margin = new Thickness(0, 14, 0, 0);
        panel.Children.Add(learnMore);
        return panel;
    }

    private void AddField(Panel panel, string labelKey, UIElement input)
    {
        var label = CreateMutedText(_text(labelKey));
        label.Margin = new Thickness(0, 12, 0, 4);
        panel.Children.Add(label);
        panel.Children.Add(input);
    }

    private void AddStatusLine(Panel panel, string labelKey, TextBlock value)
    {
        var label = CreateMutedText(_text(labelKey));
        label.Margin = new Thickness(0, 14, 0, 2);
        panel.Children.Add(label);
        panel.Children.Add(value);
    }

    private static Border CreateCard(UIElement child)
    {
        return DialogUi.CreateFlatCard(child, new Thickness(24, 20, 24, 22));
    }

    private static Button CreateButton(string content, string styleKey, RoutedEventHandler click)
    {
        var button = new Button
        {
            Content = content,
            MinWidth = 96,
            Height = 36,
            Padding = new Thickness(14, 0, 14, 0),
            Style = (Style)Application.Current.FindResource(styleKey)
        };
        button.Click += click;
        return button;
    }

    private static TextBlock CreateMutedText(string text)
    {
        return new TextBlock
        {
            Text = text,
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
            Foreground = DialogUi.MutedTextBrush
        };
    }

    private static TextBlock CreateValueText()
    {
        return new TextBlock
        {
            FontSize = 13,
            TextWrapping = TextWrapping.Wrap,
            Foreground = DialogUi.TextBrush
        };
    }

    /// <summary>
    /// The automation id lets UI automation find each box; the text box look comes from
    /// DialogUi.StyleTextBox.
    /// </summary>
    private static TextBox CreateTextBox(string automationId)
    {
        var textBox = new TextBox();
        DialogUi.StyleTextBox(textBox);
        AutomationProperties.SetAutomationId(textBox, automationId);
        return textBox;
    }

    private static PasswordBox CreatePasswordBox(string automationId)
    {
        var passwordBox = DialogUi.CreatePasswordBox();
        AutomationProperties.SetAutomationId(passwordBox, automationId);
        return passwordBox;
    }
}
