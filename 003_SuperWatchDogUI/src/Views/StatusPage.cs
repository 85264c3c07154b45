/*
 * Builds the status dashboard once, in the constructor, from the StatusPageModel it is given. The
 * layout has a hero band with the title, subtitle, an optional service notice and the primary
 * action button. Below it sit three equal cards for vault, devices and policy, and a right-aligned
 * runtime line closes the page. Every value is copied from the model while the layout is built, so
 * later changes to the model do not show on this page. Button clicks and pointer hover over the
 * vault card go straight to the model's handlers, and the page keeps no state beyond the model and
 * the text lookup.
 */
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;

namespace SuperWatchDog.UI.Views;

/// <summary>
/// The status dashboard. It draws one StatusPageModel snapshot and hands every click to the
/// model's callbacks; MainWindow builds a new page to show changes.
/// </summary>
internal sealed class StatusPage : UserControl
{
    /// <summary>
    /// Shared by every page. GoodBrush marks the title while guarding, healthy vault status and the
    /// usage bar. WarningBrush marks the service notice and a vault status that is not good.
    /// </summary>
    private static readonly Brush GoodBrush = new SolidColorBrush(Color.FromRgb(21, 155, 87));
    private static readonly Brush WarningBrush = new SolidColorBrush(Color.FromRgb(184, 110, 30));

    private readonly StatusPageModel _model;
    /// <summary>
    /// Turns a text key such as "Nav.Vault" into display text. It is used for labels and fallbacks
    /// the model does not supply.
    /// </summary>
    private readonly Func<string, string> _text;

    public StatusPage(StatusPageModel model, Func<string, string> text)
    {
        _model = model;
        _text = text;
        // The page height comes from the model. The star row that holds the cards takes whatever
        // is left after the hero, the 16 px gap and the runtime line.
        Height = model.DashboardHeight;
        FontFamily = new FontFamily("Microsoft YaHei UI");
        Background = Brushes.Transparent;
        // All model values are read here, through CreateLayout.
        Content = CreateLayout();
    }

    private Grid CreateLayout()
    {
        var layout = new Grid();
        // Row 0 is the hero (auto height; the hero element stays in row 0 by default), row 1 a
        // fixed 16 px gap, row 2 the cards filling the rest, and row 3 the runtime line (auto).
        layout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        layout.RowDefinitions.Add(new RowDefinition { Height = new GridLength(16) });
        layout.RowDefinitions.Add(new RowDefinition());
        layout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        layout.Children.Add(CreateHero());

        var cards = new Grid();
        // Odd columns are 14 px gaps and even columns are equal star widths, so the cards sit in
        // columns 0, 2 and 4 and share the width evenly. For example, 734 px gives (734 - 28) / 3
        // ≈ 235 px per card.
        for (var column = 0; column < 5; column++)
        {
            cards.ColumnDefinitions.Add(new ColumnDefinition { Width = column % 2 == 1 ? new GridLength(14) : new GridLength(1, GridUnitType.Star) });
        }
        AddCard(cards, CreateVaultCard(), 0);
        AddCard(cards, CreateDeviceCard(), 2);
        AddCard(cards, CreatePolicyCard(), 4);
        Grid.SetRow(cards, 2);
        layout.Children.Add(cards);

        // The runtime text sits right-aligned in the last row, under the cards.
        var runtime = CreateText(_model.RuntimeText, 12, DialogUi.MutedTextBrush);
        runtime.HorizontalAlignment = HorizontalAlignment.Right;
        runtime.Margin = new Thickness(0, 10, 4, 0);
        Grid.SetRow(runtime, 3);
        layout.Children.Add(runtime);
        return layout;
    }

    private Border CreateHero()
    {
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var texts = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        // The title turns GoodBrush only while IsGuarding is true; otherwise it uses the normal
        // text brush.
        var title = CreateText(_model.Title, 24, _model.IsGuarding ? GoodBrush : DialogUi.TextBrush);
        title.FontWeight = FontWeights.SemiBold;
        AutomationProperties.SetAutomationId(title, "Swd.Status.Title");
        texts.Children.Add(title);
        var subtitle = CreateText(_model.Subtitle, 13, DialogUi.MutedTextBrush);
        subtitle.Margin = new Thickness(0, 6, 0, 0);
        texts.Children.Add(subtitle);
        // The notice appears only when a service start is required. If ServiceAdvice is blank or
        // the placeholder "-", the generic "Status.Service.Notice" text is shown instead of the
        // advice.
        if (_model.IsServiceStartRequired)
        {
            var notice = CreateText(string.IsNullOrWhiteSpace(_model.ServiceAdvice) || _model.ServiceAdvice == "-" ? _text("Status.Service.Notice") : _model.ServiceAdvice, 13, WarningBrush);
            notice.Margin = new Thickness(0, 8, 0, 0);
            texts.Children.Add(notice);
        }
        grid.Children.Add(texts);

        // The button sits in the auto-width column 1, so the text stack in column 0 takes the rest
        // of the width. Both its label and its click handler come from the model.
        var primary = new Button
        {
            Content = _model.PrimaryActionText,
            MinWidth = 150,
            Height = 42,
            Padding = new Thickness(18, 0, 18, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Style = (Style)Application.Current.FindResource("SwdButtonPrimaryStyle")
        };
        AutomationProperties.SetAutomationId(primary, "Swd.Status.PrimaryAction");
        // The page does not decide what the primary action does; the model's handler runs as is.
        primary.Click += _model.OnPrimaryAction;
        Grid.SetColumn(primary, 1);
        grid.Children.Add(primary);
        return DialogUi.CreateFlatCard(grid, new Thickness(28, 24, 28, 24));
    }

    /// <summary>
    /// The vault carousel pauses while the pointer is over the card, so the shown vault does not
    /// change under the user's hand.
    /// </summary>
    private Border CreateVaultCard()
    {
        var panel = new StackPanel();
        panel.Children.Add(CreateCardTitle(_text("Nav.Vault"), _model.OnVaultCardAction, "Swd.Status.VaultCard"));
        var name = CreateText(_model.SelectedVaultName, 16, DialogUi.TextBrush);
        name.FontWeight = FontWeights.SemiBold;
        name.Margin = new Thickness(0, 14, 0, 0);
        panel.Children.Add(name);
        // The badge uses GoodBrush when IsSelectedVaultStatusGood is true and WarningBrush
        // otherwise.
        panel.Children.Add(CreateLine(_model.SelectedVaultStatusBadge, _model.IsSelectedVaultStatusGood ? GoodBrush : WarningBrush));
        panel.Children.Add(CreateLine(_model.SelectedVaultSize, DialogUi.MutedTextBrush));
        panel.Children.Add(CreateLine(_model.VaultUsageText, DialogUi.MutedTextBrush));
        // The percent is clamped to 0..100, so 130 shows a full bar and -5 an empty one. The bar
        // collapses, taking no space, when no vault is configured.
        panel.Children.Add(new ProgressBar
        {
            Height = 6,
            Margin = new Thickness(0, 8, 0, 0),
            Maximum = 100,
            Value = Math.Clamp(_model.VaultUsagePercent, 0, 100),
            Foreground = GoodBrush,
            Visibility = _model.HasConfiguredVault ? Visibility.Visible : Visibility.Collapsed
        });

        // The previous and next buttons appear only with two or more vaults; with one or none
        // there is nothing to step through.
        if (_model.VaultCount > 1)
        {
            var carousel = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 14, 0, 0) };
            carousel.Children.Add(CreateCarouselButton("<", _model.OnPreviousVault, "Swd.Status.PreviousVault"));
            carousel.Children.Add(CreateCarouselButton(">", _model.OnNextVault, "Swd.Status.NextVault"));
            panel.Children.Add(carousel);
        }

        var card = DialogUi.CreateFlatCard(panel, new Thickness(20));
        // WPF raises MouseEnter and MouseLeave for the card's bounds as a whole. Moving between
        // the buttons inside the card therefore does not resume the carousel.
        card.MouseEnter += (_, _) => _model.OnCarouselPause();
        card.MouseLeave += (_, _) => _model.OnCarouselResume();
        return card;
    }

    private Border CreateDeviceCard()
    {
        var panel = new StackPanel();
        panel.Children.Add(CreateCardTitle(_text("Nav.Presence"), _model.OnDeviceCardAction, "Swd.Status.DeviceCard"));
        // All bound device names are joined with ", ", so ["Phone", "Key"] shows "Phone, Key". An
        // empty list falls back to the single BoundDeviceName.
        var names = _model.BoundDeviceNames.Count > 0 ? string.Join(", ", _model.BoundDeviceNames) : _model.BoundDeviceName;
        var name = CreateText(names, 16, DialogUi.TextBrush);
        name.FontWeight = FontWeights.SemiBold;
        name.Margin = new Thickness(0, 14, 0, 0);
        panel.Children.Add(name);
        // Only a connected device gets GoodBrush; otherwise the status line is muted rather than a
        // warning.
        panel.Children.Add(CreateLine(_model.BoundDeviceStatus, _model.IsBoundDeviceConnected ? GoodBrush : DialogUi.MutedTextBrush));
        if (_model.HasBoundDevice)
        {
            // The format text receives the USB count as argument 0 and the Bluetooth count as
            // argument 1. The line appears only when a device is bound.
            panel.Children.Add(CreateLine(string.Format(_text("Status.Card.Device.Counts"), _model.UsbDeviceCount, _model.BluetoothDeviceCount), DialogUi.MutedTextBrush));
        }
        AddSummary(panel, "Vault.Protection.Triggers", _model.IsTriggerSettingsAvailable, _model.UsableTriggerNames);
        return DialogUi.CreateFlatCard(panel, new Thickness(20));
    }

    private Border CreatePolicyCard()
    {
        var panel = new StackPanel();
        panel.Children.Add(CreateCardTitle(_text("Nav.Policy"), _model.OnPolicyCardAction, "Swd.Status.PolicyCard"));
        AddSummary(panel, "Vault.Protection.Actions", _model.IsActionSettingsAvailable, _model.ProtectionActionNames);
        // When the global countdown is on, its seconds go into the enabled text; otherwise the
        // fixed disabled text is shown.
        var countdown = _model.IsGlobalProtectionCountdownEnabled
            ? string.Format(_text("Status.Policy.GlobalCountdown.Enabled"), _model.GlobalProtectionCountdownSeconds)
            : _text("Status.Policy.GlobalCountdown.Disabled");
        AddLabelledLine(panel, "Vault.Protection.Countdown", countdown);
        return DialogUi.CreateFlatCard(panel, new Thickness(20));
    }

    private void AddSummary(Panel panel, string labelKey, bool isAvailable, IReadOnlyList<string> names)
    {
        // Unavailable settings take priority over the names. Available settings with no names show
        // the "none" text, and otherwise the names are joined, so ["Lock", "Shred"] gives "Lock,
        // Shred".
        var summary = !isAvailable ? _text("UnifiedProtection.Summary.Unavailable")
            : names.Count == 0 ? _text("UnifiedProtection.Summary.None")
            : string.Join(", ", names);
        AddLabelledLine(panel, labelKey, summary);
    }

    private void AddLabelledLine(Panel panel, string labelKey, string value)
    {
        // The label is a 12 pt muted line with a 14 px top gap, followed by the value at 13 pt in
        // the normal text brush.
        var label = CreateText(_text(labelKey), 12, DialogUi.MutedTextBrush);
        label.Margin = new Thickness(0, 14, 0, 2);
        panel.Children.Add(label);
        panel.Children.Add(CreateText(value, 13, DialogUi.TextBrush));
    }

    private static Button CreateCardTitle(string title, RoutedEventHandler onClick, string automationId)
    {
        // The card heading is a link-styled button with "  >" appended, and clicking it runs the
        // given model handler.
        var button = new Button
        {
            Content = title + "  >",
            FontSize = 14,
            FontWeight = FontWeights.SemiBold,
            HorizontalAlignment = HorizontalAlignment.Left,
            Style = (Style)Application.Current.FindResource("VaultUpgradeLinkButtonStyle")
        };
        AutomationProperties.SetAutomationId(button, automationId);
        button.Click += onClick;
        return button;
    }

    private static Button CreateCarouselButton(string glyph, RoutedEventHandler onClick, string automationId)
    {
        var button = new Button
        {
            Content = glyph,
            Width = 34,
            Height = 28,
            Margin = new Thickness(0, 0, 6, 0),
            Style = (Style)Application.Current.FindResource("SwdButtonAccentOutlineStyle")
        };
        AutomationProperties.SetAutomationId(button, automationId);
        button.Click += onClick;
        return button;
    }

    private static TextBlock CreateLine(string text, Brush foreground)
    {
        var line = CreateText(text, 13, foreground);
        line.Margin = new Thickness(0, 6, 0, 0);
        return line;
    }

    /// <summary>
    /// The text wraps, so a long value grows the card's height inside its column.
    /// </summary>
    private static TextBlock CreateText(string text, double fontSize, Brush foreground)
    {
        return new TextBlock
        {
            Text = text,
            FontSize = fontSize,
            Foreground = foreground,
            TextWrapping = TextWrapping.Wrap
        };
    }

    /// <summary>
    /// Column 0, 2 or 4 from CreateLayout; the gap columns stay empty.
    /// </summary>
    private static void AddCard(Grid cards, UIElement card, int column)
    {
        Grid.SetColumn(card, column);
        cards.Children.Add(card);
    }
}
