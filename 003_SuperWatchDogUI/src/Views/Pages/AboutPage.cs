using System.Windows.Controls;
using SuperWatchDog.UI.Services;

namespace SuperWatchDog.UI.Views.Pages;

/// <summary>
/// Product, version and edition, and the manual update check, on the shared page card.
/// </summary>
internal sealed class AboutPage : UserControl
{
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
            Foreground = DialogUi.TextBrush,
            Margin = new Thickness(0, 0, 0, 10)
        });
        stack.Children.Add(CreateField(Text("About.Version"), UpdateCheckService.CurrentAppVersion()));
        stack.Children.Add(CreateField(Text("About.Edition"), editionText));

        var checkButton = DialogUi.CreateButton(Text("About.CheckUpdate"), "SwdButtonAccentOutlineStyle");
        checkButton.MinWidth = 136;
        checkButton.Margin = new Thickness(0, 14, 0, 0);
        checkButton.HorizontalAlignment = HorizontalAlignment.Left;
        checkButton.Click += CheckButton_OnClick;
        stack.Children.Add(checkButton);

        var card = DialogUi.CreateCard(stack);
        card.Padding = new Thickness(24, 20, 24, 20);
        Content = card;
    }

    private static UIElement CreateField(string label, string value)
    {
        var line = new TextBlock { FontSize = 13, Margin = new Thickness(0, 4, 0, 0) };
        line.Inlines.Add(new System.Windows.Documents.Run(label + "：") { Foreground = DialogUi.MutedTextBrush });
        line.Inlines.Add(new System.Windows.Documents.Run(value) { Foreground = DialogUi.TextBrush, FontWeight = FontWeights.SemiBold });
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
