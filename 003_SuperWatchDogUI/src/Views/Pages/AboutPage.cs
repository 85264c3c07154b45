using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using SuperWatchDog.UI.Services;

namespace SuperWatchDog.UI.Views.Pages;

/// <summary>
/// Product, version and edition, and the manual update check. Colours and fonts follow
/// SettingsPage.
/// </summary>
internal sealed class AboutPage : UserControl
{
    private static readonly Color TextPrimaryColor = Color.FromRgb(20, 41, 35);
    private static readonly Color TextSecondaryColor = Color.FromRgb(81, 104, 98);
    private static readonly Color CardBorderColor = Color.FromRgb(215, 230, 223);
    private static readonly Color ShadowColor = Color.FromRgb(16, 34, 28);

    private readonly I18nService _i18n;
    private readonly UpdateCoordinator _updateCoordinator;

    public AboutPage(I18nService i18n, string editionText, UpdateCoordinator updateCoordinator)
    {
        _i18n = i18n;
        _updateCoordinator = updateCoordinator;
        DialogUi.ApplyPageLayout(this);

        var stack = new StackPanel();
        stack.Children.Add(new TextBlock
        {
            Text = Text("App.Title"),
            FontSize = 22,
            FontWeight = FontWeights.SemiBold,
            Foreground = new SolidColorBrush(TextPrimaryColor),
            Margin = new Thickness(0, 0, 0, 10)
        });
        stack.Children.Add(CreateField(Text("About.Version"), UpdateCheckService.CurrentAppVersion()));
        stack.Children.Add(CreateField(Text("About.Edition"), editionText));

        var checkButton = new Button
        {
            Content = Text("About.CheckUpdate"),
            MinWidth = 136,
            Height = 32,
            Margin = new Thickness(0, 14, 0, 0),
            Padding = new Thickness(12, 0, 12, 0),
            HorizontalAlignment = HorizontalAlignment.Left,
            Style = (Style)Application.Current.FindResource("SwdButtonAccentOutlineStyle"),
            FontWeight = FontWeights.SemiBold
        };
        checkButton.Click += CheckButton_OnClick;
        stack.Children.Add(checkButton);

        Content = new Border
        {
            Padding = new Thickness(24, 20, 24, 20),
            CornerRadius = new CornerRadius(12),
            Background = Brushes.White,
            BorderBrush = new SolidColorBrush(CardBorderColor),
            BorderThickness = new Thickness(1),
            Effect = new DropShadowEffect { BlurRadius = 14, ShadowDepth = 1, Direction = 270, Color = ShadowColor, Opacity = 0.055 },
            Child = stack
        };
    }

    private static UIElement CreateField(string label, string value)
    {
        var line = new TextBlock { FontSize = 13, Margin = new Thickness(0, 4, 0, 0) };
        line.Inlines.Add(new System.Windows.Documents.Run(label + "：") { Foreground = new SolidColorBrush(TextSecondaryColor) });
        line.Inlines.Add(new System.Windows.Documents.Run(value) { Foreground = new SolidColorBrush(TextPrimaryColor), FontWeight = FontWeights.SemiBold });
        return line;
    }

    /// <summary>
    /// The button stays disabled while the check and its dialog run, so a second click cannot
    /// start another check.
    /// </summary>
    private async void CheckButton_OnClick(object sender, RoutedEventArgs e)
    {
        var button = (Button)sender;
        button.IsEnabled = false;
        try
        {
            await _updateCoordinator.ShowAndCheckAsync();
        }
        finally
        {
            button.IsEnabled = true;
        }
    }

    private string Text(string key)
    {
        return _i18n.GetString(key);
    }
}
