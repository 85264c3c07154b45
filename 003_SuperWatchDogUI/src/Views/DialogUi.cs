using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace SuperWatchDog.UI.Views;

/// <summary>
/// The shared look of the code-built dialogs and menus: the same font, colours and spacing as the
/// Settings page.
/// </summary>
internal static class DialogUi
{
    private static readonly FontFamily GlyphFont = new("Segoe MDL2 Assets");

    public static Brush TextBrush { get; } = Frozen(Color.FromRgb(20, 41, 35));
    public static Brush MutedTextBrush { get; } = Frozen(Color.FromRgb(81, 104, 98));
    public static Brush SurfaceBrush { get; } = Frozen(Color.FromRgb(251, 253, 252));
    public static Brush BorderBrush { get; } = Frozen(Color.FromRgb(207, 220, 215));
    private static Brush CardBorderBrush { get; } = Frozen(Color.FromRgb(215, 230, 223));
    private static readonly Color ShadowColor = Color.FromRgb(16, 34, 28);

    /// <summary>
    /// Dialogs keep the system title bar, so they can always be moved and closed the usual way.
    /// </summary>
    public static void ApplyWindowChrome(Window window)
    {
        SwdWindowChrome.ApplyStandard(window);
        window.Background = SurfaceBrush;
    }

    public static StackPanel CreateButtonRow()
    {
        return new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 20, 0, 0)
        };
    }

    public static Border CreateSurface(UIElement content, Thickness padding)
    {
        return new Border
        {
            Background = SurfaceBrush,
            Padding = padding,
            Child = content
        };
    }

    public static ContextMenu CreateMenu()
    {
        return new ContextMenu
        {
            Background = Brushes.White,
            BorderBrush = BorderBrush,
            BorderThickness = new Thickness(1),
            Padding = new Thickness(4),
            FontFamily = new FontFamily("Microsoft YaHei UI"),
            FontSize = 13
        };
    }

    /// <summary>
    /// Callers set Icon to a Segoe MDL2 glyph string after creating the item; the glyph is put in
    /// its own text block when the item loads so the header keeps the normal font.
    /// </summary>
    public static MenuItem CreateMenuItem(string header)
    {
        var item = new MenuItem
        {
            Header = header,
            Foreground = TextBrush,
            Padding = new Thickness(6, 6, 12, 6),
            MinWidth = 180
        };
        item.Loaded += (_, _) =>
        {
            if (item.Icon is string glyph)
            {
                item.Icon = new TextBlock
                {
                    Text = glyph,
                    FontFamily = GlyphFont,
                    FontSize = 14,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                };
            }
        };
        return item;
    }

    /// <summary>
    /// The page frame the Settings page sets up: full width, top-aligned, its font, crisp edges.
    /// </summary>
    public static void ApplyPageLayout(UserControl page)
    {
        page.HorizontalAlignment = HorizontalAlignment.Stretch;
        page.VerticalAlignment = VerticalAlignment.Top;
        page.Background = Brushes.Transparent;
        page.FontFamily = new FontFamily("Microsoft YaHei UI");
        page.UseLayoutRounding = true;
        page.SnapsToDevicePixels = true;
    }

    /// <summary>
    /// The white card the code-built pages group their sections on.
    /// </summary>
    public static Border CreateCard(UIElement child)
    {
        return new Border
        {
            Padding = new Thickness(18, 12, 18, 12),
            CornerRadius = new CornerRadius(12),
            Background = Brushes.White,
            BorderBrush = CardBorderBrush,
            BorderThickness = new Thickness(1),
            Effect = new DropShadowEffect { BlurRadius = 14, ShadowDepth = 1, Direction = 270, Color = ShadowColor, Opacity = 0.055 },
            Child = child
        };
    }

    /// <summary>
    /// The same card without its shadow, for cards that sit side by side or inside a form.
    /// </summary>
    public static Border CreateFlatCard(UIElement child, Thickness padding)
    {
        return new Border
        {
            Padding = padding,
            CornerRadius = new CornerRadius(12),
            Background = Brushes.White,
            BorderBrush = CardBorderBrush,
            BorderThickness = new Thickness(1),
            Child = child
        };
    }

    /// <summary>
    /// The heading at the top of a dialog or form.
    /// </summary>
    public static TextBlock CreateDialogTitle(string text)
    {
        return new TextBlock
        {
            Text = text,
            FontSize = 18,
            FontWeight = FontWeights.SemiBold,
            Foreground = TextBrush
        };
    }

    public static TextBlock CreateBodyText(string text, Thickness margin)
    {
        return new TextBlock
        {
            Text = text,
            FontSize = 13,
            LineHeight = 20,
            TextWrapping = TextWrapping.Wrap,
            Foreground = MutedTextBrush,
            Margin = margin
        };
    }

    public static TextBlock CreateTitle(string text)
    {
        return new TextBlock
        {
            Text = text,
            FontSize = 14,
            FontWeight = FontWeights.SemiBold,
            Foreground = TextBrush,
            TextWrapping = TextWrapping.Wrap
        };
    }

    public static TextBlock CreateMutedText(string text)
    {
        return new TextBlock
        {
            Text = text,
            FontSize = 12.5,
            Foreground = MutedTextBrush,
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.Wrap
        };
    }

    /// <summary>
    /// A page button; the left margin spaces buttons set side by side in a row.
    /// </summary>
    public static Button CreateButton(string content, string styleKey)
    {
        return new Button
        {
            Content = content,
            MinWidth = 88,
            Height = 32,
            Margin = new Thickness(10, 0, 0, 0),
            Padding = new Thickness(12, 0, 12, 0),
            Style = (Style)Application.Current.FindResource(styleKey),
            FontWeight = FontWeights.SemiBold
        };
    }

    public static PasswordBox CreatePasswordBox()
    {
        return new PasswordBox
        {
            FontSize = 13,
            MinHeight = 34,
            Padding = new Thickness(8, 4, 8, 4),
            VerticalContentAlignment = VerticalAlignment.Center
        };
    }

    public static void StyleTextBox(TextBox textBox)
    {
        textBox.FontSize = 13;
        textBox.MinHeight = 34;
        textBox.Padding = new Thickness(8, 4, 8, 4);
        textBox.Foreground = TextBrush;
        textBox.Background = Brushes.White;
        textBox.BorderBrush = BorderBrush;
        textBox.BorderThickness = new Thickness(1);
        textBox.VerticalContentAlignment = VerticalAlignment.Center;
    }

    public static Brush Frozen(Color color)
    {
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        return brush;
    }
}
