/*
 * Builds an empty-vault landing view entirely in code: a hero card with artwork and a create
 * button, a row of four feature cards, and a footer card, stacked in fixed-height grid rows. All
 * visible text is looked up once through the injected function while the tree is built, so it
 * stays fixed until the control is rebuilt. The control also accepts drag-and-drop. The preview
 * handler offers Copy only when the drag carries a file ending in ".dogvault", and the drop
 * handler raises VaultFileDropped with the first such path. Clicks on the create button surface as
 * CreateRequested, with this control as sender.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;

namespace SuperWatchDog.UI.Views;

public partial class VaultEmptyPage : UserControl
{
    /// <summary>
    /// Key-to-text lookup. Every label passes through it, as does the create button's automation
    /// name.
    /// </summary>
    private readonly Func<string, string> _text;
    /// <summary>
    /// One fixed height, applied to the control, the root grid and the outer border alike.
    /// </summary>
    private readonly double _workspaceHeight;

    /// <summary>
    /// Raised from the hero button's Click, forwarding that click's event args.
    /// </summary>
    public event RoutedEventHandler? CreateRequested;
    /// <summary>
    /// Carries one full path: the first dropped entry whose name ends with ".dogvault", compared
    /// case-insensitively. Any other dropped files are ignored.
    /// </summary>
    public event EventHandler<string>? VaultFileDropped;

    /// <summary>
    /// Parameterless form: each key is returned unchanged as its own text, and the height is 646.
    /// </summary>
    public VaultEmptyPage() : this(key => key, 646)
    {
    }

    public VaultEmptyPage(Func<string, string> text, double workspaceHeight)
    {
        _text = text;
        _workspaceHeight = workspaceHeight;

        // InitializeComponent runs before the code-built tree is assigned, so setting Content
        // below replaces any content coming from markup.
        InitializeComponent();
        Height = workspaceHeight;
        AllowDrop = true;
        // PreviewDragOver tunnels, so the drop effect is decided here before child elements see
        // DragOver.
        PreviewDragOver += UserControl_PreviewDragOver;
        Drop += UserControl_Drop;
        // Content is built only after the fields are assigned, because every builder reads _text
        // and the root reads _workspaceHeight.
        Content = CreateContent();
    }

    private Border CreateContent()
    {
        // The rows are hero 294, gap 18, features 112, gap 20, footer 112, then a star row for the
        // remainder. With the default 646, that last row gets 646 - 556 = 90.
        var root = new Grid { Height = _workspaceHeight };
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(294) });
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(18) });
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(112) });
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(20) });
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(112) });
        root.RowDefinitions.Add(new RowDefinition());

        var hero = CreateHero();
        Grid.SetRow(hero, 0);
        root.Children.Add(hero);

        var features = new Grid();
        // Four equal star columns, one per card below. A card given an index past the last column
        // would be clamped onto that last column.
        for (var i = 0; i < 4; i++)
        {
            features.ColumnDefinitions.Add(new ColumnDefinition());
        }
        var cards = new[]
        {
            CreateFeatureCard("feature_emergency_256.png", "Vault.Empty.Feature.Manual.Title", "Vault.Empty.Feature.Manual.Line1", "Vault.Empty.Feature.Manual.Line2"),
            CreateFeatureCard("feature_usb_removed_256.png", "Vault.Empty.Feature.Device.Title", "Vault.Empty.Feature.Device.Line1", "Vault.Empty.Feature.Device.Line2"),
            CreateFeatureCard("feature_presence_leave_256.png", "Vault.Empty.Feature.Smart.Title", "Vault.Empty.Feature.Smart.Line1", "Vault.Empty.Feature.Smart.Line2"),
            CreateFeatureCard("strategy_shield_check_128.png", "Vault.Empty.Feature.Actions.Title", "Vault.Empty.Feature.Actions.Line1", "Vault.Empty.Feature.Actions.Line2")
        };
        for (var i = 0; i < cards.Length; i++)
        {
            // Inner edges get 6 each, making a 12 gap between neighbours, while outer edges get
            // none so the row lines up with the hero and footer. Card 0 gets (0,0,6,0) and card 3
            // gets (6,0,0,0).
            cards[i].Margin = new Thickness(i == 0 ? 0 : 6, 0, i == cards.Length - 1 ? 0 : 6, 0);
            Grid.SetColumn(cards[i], i);
            features.Children.Add(cards[i]);
        }
        Grid.SetRow(features, 2);
        root.Children.Add(features);

        var footer = CreateFooter();
        Grid.SetRow(footer, 4);
        root.Children.Add(footer);

        // A transparent background, unlike a null one, is hit-testable, so drags and drops
        // register even over the empty gaps between rows.
        return new Border { Height = _workspaceHeight, Background = Brushes.Transparent, Child = root };
    }

    private Border CreateHero()
    {
        // Starts from the shared card look, then overrides its bottom margin, padding, radius and
        // both brushes.
        var border = CreateCard();
        border.Height = 294;
        border.Margin = new Thickness(0);
        border.Padding = new Thickness(34, 24, 34, 24);
        border.CornerRadius = new CornerRadius(16);
        border.Background = new SolidColorBrush(Color.FromRgb(252, 254, 253));
        border.BorderBrush = new SolidColorBrush(Color.FromRgb(202, 226, 217));

        var grid = new Grid();
        // Star split of 0.51 to 0.49 between the artwork column and the text column.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(0.51, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(0.49, GridUnitType.Star) });

        var art = new Grid();
        // Two concentric faint outlines, with alphas of 40 and 46 out of 255, plus two small dots
        // inset 54 from the left and right edges, form the backdrop behind the safe image.
        art.Children.Add(new Ellipse
        {
            Width = 296,
            Height = 212,
            Stroke = new SolidColorBrush(Color.FromArgb(40, 42, 184, 115)),
            StrokeThickness = 1,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        });
        art.Children.Add(new Ellipse
        {
            Width = 216,
            Height = 156,
            Stroke = new SolidColorBrush(Color.FromArgb(46, 42, 184, 115)),
            StrokeThickness = 1,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        });
        art.Children.Add(new Ellipse { Width = 8, Height = 8, Fill = new SolidColorBrush(Color.FromRgb(135, 218, 183)), HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(54, 0, 0, 0) });
        art.Children.Add(new Ellipse { Width = 8, Height = 8, Fill = new SolidColorBrush(Color.FromRgb(135, 218, 183)), HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 54, 0) });

        // Grid children added later draw above earlier ones, so the safe covers the rings and the
        // small shield tile sits on top of the safe.
        var safe = CreateIcon("hero_safe_vault_1024.png", 246);
        safe.Margin = new Thickness(0, 10, 28, 0);
        art.Children.Add(safe);
        art.Children.Add(new Border
        {
            Width = 62,
            Height = 62,
            CornerRadius = new CornerRadius(16),
            Background = new SolidColorBrush(Color.FromRgb(222, 249, 236)),
            BorderBrush = new SolidColorBrush(Color.FromRgb(174, 226, 202)),
            BorderThickness = new Thickness(1),
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(0, 0, 82, 24),
            Child = CreateIcon("hero_shield_lock_1024.png", 50)
        });
        Grid.SetColumn(art, 0);
        grid.Children.Add(art);

        // The fixed width of 352 bounds where the headline and description wrap.
        var copyPanel = new StackPanel { Width = 352, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center };
        copyPanel.Children.Add(CreateBadge("Vault.Empty.Badge"));
        copyPanel.Children.Add(CreateHeadline("Vault.Empty.Headline"));
        copyPanel.Children.Add(CreateDescription());
        var button = CreatePrimaryButton();
        // Re-raises the click with this control as sender, so listeners need not know about the
        // inner button.
        button.Click += (_, args) => CreateRequested?.Invoke(this, args);
        copyPanel.Children.Add(button);
        Grid.SetColumn(copyPanel, 1);
        grid.Children.Add(copyPanel);

        border.Child = grid;
        return border;
    }

    /// <summary>
    /// Pill-shaped label; its text comes from the given key through the lookup.
    /// </summary>
    private Border CreateBadge(string key)
    {
        return new Border
        {
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, 0, 0, 13),
            Padding = new Thickness(14, 5, 14, 5),
            CornerRadius = new CornerRadius(14),
            Background = new SolidColorBrush(Color.FromRgb(224, 248, 237)),
            BorderBrush = new SolidColorBrush(Color.FromRgb(193, 232, 214)),
            BorderThickness = new Thickness(1),
            Child = new TextBlock { Text = _text(key), FontSize = 13, FontWeight = FontWeights.SemiBold, Foreground = new SolidColorBrush(Color.FromRgb(24, 158, 89)) }
        };
    }

    private TextBlock CreateHeadline(string key)
    {
        return new TextBlock
        {
            Text = _text(key),
            FontSize = 30,
            FontWeight = FontWeights.Bold,
            Foreground = new SolidColorBrush(Color.FromRgb(18, 89, 72)),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 12)
        };
    }

    private TextBlock CreateDescription()
    {
        return new TextBlock
        {
            Text = _text("Vault.Empty.Description"),
            FontSize = 14,
            LineHeight = 22,
            Foreground = new SolidColorBrush(Color.FromRgb(91, 107, 102)),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 22)
        };
    }

    /// <summary>
    /// The style comes from application resources, and FindResource throws if the key is not found.
    /// Values set locally here (brushes, sizes, font) take precedence over the style's setters.
    /// </summary>
    private Button CreatePrimaryButton()
    {
        var button = new Button
        {
            Height = 46,
            Width = 226,
            Background = new SolidColorBrush(Color.FromRgb(31, 176, 100)),
            BorderBrush = new SolidColorBrush(Color.FromRgb(31, 176, 100)),
            BorderThickness = new Thickness(1),
            Foreground = Brushes.White,
            Style = (Style)Application.Current.FindResource("SwdButtonPrimaryStyle"),
            HorizontalAlignment = HorizontalAlignment.Left,
            FontSize = 15,
            FontWeight = FontWeights.SemiBold,
            Content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Center,
                Children =
                {
                    new TextBlock
                    {
                        // Glyph from the Segoe MDL2 Assets font, shown to the left of the label
                        // with a 10 gap.
                        Text = "\uE72E",
                        FontFamily = new FontFamily("Segoe MDL2 Assets"),
                        FontSize = 15,
                        Margin = new Thickness(0, 0, 10, 0),
                        VerticalAlignment = VerticalAlignment.Center
                    },
                    new TextBlock
                    {
                        Text = _text("Vault.Empty.CreateButton"),
                        VerticalAlignment = VerticalAlignment.Center
                    }
                }
            }
        };
        // The automation id gives UI automation a stable handle. The name is set explicitly
        // because the button's content is a panel rather than a plain string, and it uses the same
        // text as the visible label.
        AutomationProperties.SetAutomationId(button, "Swd.Vault.Empty.Create");
        AutomationProperties.SetName(button, _text("Vault.Empty.CreateButton"));
        return button;
    }

    /// <summary>
    /// A 50-size icon beside a title and two wrapped lines, all from lookup keys. A soft,
    /// low-opacity drop shadow is added over the shared card look.
    /// </summary>
    private Border CreateFeatureCard(string iconFileName, string titleKey, string line1Key, string line2Key)
    {
        var card = CreateCard();
        card.Height = 112;
        card.Margin = new Thickness(0);
        card.Padding = new Thickness(22, 16, 18, 16);
        card.CornerRadius = new CornerRadius(8);
        card.Effect = new System.Windows.Media.Effects.DropShadowEffect
        {
            BlurRadius = 18,
            ShadowDepth = 4,
            Opacity = 0.06,
            Color = Color.FromRgb(36, 79, 66)
        };

        var inline = CreateInlinePanel(
            CreateIcon(iconFileName, 50),
            CreateStack(
                new TextBlock { Text = _text(titleKey), FontSize = 15, FontWeight = FontWeights.SemiBold, Foreground = new SolidColorBrush(Color.FromRgb(24, 42, 37)), Margin = new Thickness(0, 1, 0, 4) },
                new TextBlock { Text = _text(line1Key), FontSize = 12, Foreground = new SolidColorBrush(Color.FromRgb(91, 107, 102)), TextWrapping = TextWrapping.Wrap },
                new TextBlock { Text = _text(line2Key), FontSize = 12, Foreground = new SolidColorBrush(Color.FromRgb(91, 107, 102)), TextWrapping = TextWrapping.Wrap }));
        inline.Margin = new Thickness(0);
        card.Child = inline;
        return card;
    }

    /// <summary>
    /// Three columns: an auto-sized shield, the text in a star column, and an auto-sized
    /// lock-screen image. The middle column takes the remaining width, so its text wraps between
    /// the two icons.
    /// </summary>
    private Border CreateFooter()
    {
        var card = CreateCard();
        card.Height = 112;
        card.Margin = new Thickness(0);
        card.Padding = new Thickness(28, 14, 28, 14);
        card.CornerRadius = new CornerRadius(14);
        card.Background = new SolidColorBrush(Color.FromRgb(245, 254, 249));
        card.BorderBrush = new SolidColorBrush(Color.FromRgb(191, 229, 211));

        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var shield = CreateIcon("hero_shield_check_1024.png", 64);
        shield.Margin = new Thickness(0, 0, 28, 0);
        Grid.SetColumn(shield, 0);
        grid.Children.Add(shield);

        var copy = CreateStack(
            new TextBlock { Text = _text("Vault.Empty.Footer.Title"), FontSize = 15, FontWeight = FontWeights.SemiBold, Foreground = new SolidColorBrush(Color.FromRgb(24, 42, 37)), Margin = new Thickness(0, 6, 0, 7) },
            new TextBlock { Text = _text("Vault.Empty.Footer.Action"), FontSize = 13, FontWeight = FontWeights.SemiBold, Foreground = new SolidColorBrush(Color.FromRgb(55, 80, 73)), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 5) },
            new TextBlock { Text = _text("Vault.Empty.Footer.Detail"), FontSize = 12, Foreground = new SolidColorBrush(Color.FromRgb(91, 107, 102)), TextWrapping = TextWrapping.Wrap });
        Grid.SetColumn(copy, 1);
        grid.Children.Add(copy);

        var lockScreenIcon = CreateIcon("feature_lock_screen_256.png", 96);
        lockScreenIcon.Margin = new Thickness(46, 0, 18, 0);
        Grid.SetColumn(lockScreenIcon, 2);
        grid.Children.Add(lockScreenIcon);

        card.Child = grid;
        return card;
    }

    /// <summary>
    /// Shared card base of white fill, thin border, radius 8 and bottom margin 18. Callers override
    /// whatever differs.
    /// </summary>
    private static Border CreateCard()
    {
        return new Border
        {
            Margin = new Thickness(0, 0, 0, 18),
            Padding = new Thickness(16),
            CornerRadius = new CornerRadius(8),
            Background = Brushes.White,
            BorderBrush = new SolidColorBrush(Color.FromRgb(217, 228, 223)),
            BorderThickness = new Thickness(1)
        };
    }

    /// <summary>
    /// Horizontal stack of the given children in argument order, vertically centred with a 4 bottom
    /// margin.
    /// </summary>
    private static StackPanel CreateInlinePanel(params UIElement[] children)
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 4), VerticalAlignment = VerticalAlignment.Center };
        foreach (var child in children)
        {
            panel.Children.Add(child);
        }
        return panel;
    }

    /// <summary>
    /// Vertical stack of the given children in argument order, with no extra styling.
    /// </summary>
    private static StackPanel CreateStack(params UIElement[] children)
    {
        var panel = new StackPanel();
        foreach (var child in children)
        {
            panel.Children.Add(child);
        }
        return panel;
    }

    /// <summary>
    /// Builds a button template in code: a Border named "Root" wrapping a ContentPresenter. The
    /// Border's background, brush and thickness bind to the button's, with a fixed corner radius.
    /// The presenter takes its alignment and margin from the button's content alignment and
    /// padding, and honours access keys.
    /// </summary>
    private static ControlTemplate CreateRoundedButtonTemplate(double radius)
    {
        var borderFactory = new FrameworkElementFactory(typeof(Border));
        borderFactory.Name = "Root";
        borderFactory.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Button.BackgroundProperty));
        borderFactory.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(Button.BorderBrushProperty));
        borderFactory.SetValue(Border.BorderThicknessProperty, new TemplateBindingExtension(Button.BorderThicknessProperty));
        borderFactory.SetValue(Border.CornerRadiusProperty, new CornerRadius(radius));
        borderFactory.SetValue(FrameworkElement.SnapsToDevicePixelsProperty, true);

        var contentFactory = new FrameworkElementFactory(typeof(ContentPresenter));
        contentFactory.SetValue(FrameworkElement.HorizontalAlignmentProperty, new TemplateBindingExtension(Button.HorizontalContentAlignmentProperty));
        contentFactory.SetValue(FrameworkElement.VerticalAlignmentProperty, new TemplateBindingExtension(Button.VerticalContentAlignmentProperty));
        contentFactory.SetValue(FrameworkElement.MarginProperty, new TemplateBindingExtension(Button.PaddingProperty));
        contentFactory.SetValue(ContentPresenter.RecognizesAccessKeyProperty, true);
        borderFactory.AppendChild(contentFactory);

        var template = new ControlTemplate(typeof(Button))
        {
            VisualTree = borderFactory
        };
        // The hover setter targets "Root" by name and changes only its border brush, leaving the
        // bound background as is.
        var hover = new Trigger { Property = IsMouseOverProperty, Value = true };
        hover.Setters.Add(new Setter(Border.BorderBrushProperty, new SolidColorBrush(Color.FromRgb(187, 220, 204)))
        {
            TargetName = "Root"
        });
        var pressed = new Trigger { Property = ButtonBase.IsPressedProperty, Value = true };
        template.Triggers.Add(hover);
        template.Triggers.Add(pressed);
        return template;
    }

    /// <summary>
    /// Loads from /Assets/Icons/ through a relative URI, so the file name must match a bundled
    /// asset. The image is a square of the given size, scaled uniformly and centred.
    /// </summary>
    private static Image CreateIcon(string iconFileName, double size)
    {
        var image = new Image
        {
            Source = new BitmapImage(new Uri($"/Assets/Icons/{iconFileName}", UriKind.Relative)),
            Width = size,
            Height = size,
            Stretch = System.Windows.Media.Stretch.Uniform,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        // High-quality scaling keeps the bitmaps smooth when they are drawn smaller than their
        // source size.
        RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.HighQuality);
        image.SnapsToDevicePixels = true;
        return image;
    }

    private void UserControl_PreviewDragOver(object sender, DragEventArgs e)
    {
        // Copy is shown only for drags carrying a matching file, and None otherwise. Marking the
        // event handled keeps default handling from overriding the effect.
        e.Effects = HasDogVaultFile(e) ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    private void UserControl_Drop(object sender, DragEventArgs e)
    {
        // Drops with no matching file are consumed without raising any event.
        if (!HasDogVaultFile(e))
        {
            e.Handled = true;
            return;
        }

        // HasDogVaultFile has already confirmed a matching entry in this same array, so First
        // finds one rather than throwing.
        if (e.Data.GetData(DataFormats.FileDrop) is string[] files)
        {
            VaultFileDropped?.Invoke(this, files.First(file => file.EndsWith(".dogvault", StringComparison.OrdinalIgnoreCase)));
        }
        e.Handled = true;
    }

    private static bool HasDogVaultFile(DragEventArgs e)
    {
        // Both the FileDrop format and a string array are required, so any other kind of data
        // yields false. An empty array also yields false through Any.
        if (e.Data.GetDataPresent(DataFormats.FileDrop) &&
            e.Data.GetData(DataFormats.FileDrop) is string[] files)
        {
            return files.Any(file => file.EndsWith(".dogvault", StringComparison.OrdinalIgnoreCase));
        }
        return false;
    }
}
