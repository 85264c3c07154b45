using System;
using System.Windows;
using System.Windows.Automation;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Media;
using System.Collections.Generic;
using SuperWatchDog.UI.Services;

namespace SuperWatchDog.UI.Views;

internal static partial class SwdMessageDialog
{
    /// <summary>
    /// Maps a key such as "Dialog.OK" to display text. When this is null, or it returns null, Text
    /// uses the English literal instead.
    /// </summary>
    private static Func<string, string>? _textProvider;
    /// <summary>
    /// Read once per dialog in CreateDialog. Only a true result triggers the text replacement, so
    /// null means no replacement.
    /// </summary>
    private static Func<bool>? _isEnglishProvider;

    /// <summary>
    /// Both providers are replaced together, so leaving out the second argument also turns the
    /// English replacement off.
    /// </summary>
    public static void SetTextProvider(Func<string, string>? textProvider, Func<bool>? isEnglishProvider = null)
    {
        _textProvider = textProvider;
        _isEnglishProvider = isEnglishProvider;
    }

    public static MessageBoxResult Show(
        Window? owner,
        string message,
        string title,
        MessageBoxButton buttons = MessageBoxButton.OK,
        MessageBoxImage image = MessageBoxImage.None,
        string? primaryButtonText = null,
        string? secondaryButtonText = null,
        string? tertiaryButtonText = null)
    {
        // Stays None unless a button click writes to it through the closure handed to
        // CreateDialog.
        MessageBoxResult result = MessageBoxResult.None;
        var dialog = CreateDialog(owner, message, title, buttons, image, value => result = value, primaryButtonText, secondaryButtonText, tertiaryButtonText);
        // Closing from the title bar or system menu raises no Click, so the result comes from
        // DefaultResultForClose; for YesNo that is No.
        dialog.Closed += (_, _) =>
        {
            if (result == MessageBoxResult.None)
            {
                result = DefaultResultForClose(buttons);
            }
        };
        LogDialogShown(title, message, buttons, image);
        dialog.ShowDialog();
        // ShowDialog blocks until the window closes, so result is final here, including any value
        // the Closed handler supplied.
        LogDialogResult(title, message, buttons, image, result);
        return result;
    }

    /// <summary>
    /// Builds the same window as Show, but its result callback discards the value and it is neither
    /// logged nor shown here.
    /// </summary>
    internal static Window CreatePreviewWindow(Window? owner, string message, string title, MessageBoxButton buttons, MessageBoxImage image)
    {
        return CreateDialog(owner, message, title, buttons, image, _ => { }, null, null, null);
    }

    private static Window CreateDialog(
        Window? owner,
        string message,
        string title,
        MessageBoxButton buttons,
        MessageBoxImage image,
        Action<MessageBoxResult> setResult,
        string? primaryButtonText,
        string? secondaryButtonText,
        string? tertiaryButtonText)
    {
        // Without an owner the window centres on the screen and appears in the taskbar; with one
        // it centres over the owner and stays out of it. Width is fixed at 430, and height follows
        // the content between 168 and 520.
        var dialog = new Window
        {
            Owner = owner,
            Title = title,
            Width = 430,
            SizeToContent = SizeToContent.Height,
            MinHeight = 168,
            MaxHeight = 520,
            WindowStartupLocation = owner == null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner,
            ResizeMode = ResizeMode.NoResize,
            ShowInTaskbar = owner == null
        };
        AutomationProperties.SetAutomationId(dialog, "Swd.MessageDialog");
        AutomationProperties.SetName(dialog, title);
        DialogUi.ApplyWindowChrome(dialog);

        var titleText = new TextBlock
        {
            Text = title,
            FontSize = 18,
            FontWeight = FontWeights.SemiBold,
            Foreground = DialogUi.TextBrush,
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center
        };

        // Wrapped message text, whose block height is capped at 280 whatever the message length.
        var bodyText = new TextBlock
        {
            Text = message,
            FontSize = 13,
            LineHeight = 20,
            TextWrapping = TextWrapping.Wrap,
            Foreground = DialogUi.MutedTextBrush,
            Margin = new Thickness(0, 10, 0, 0),
            MaxHeight = 280
        };

        var buttonRow = DialogUi.CreateButtonRow();
        // A Warning image makes the cautious result the default button; see DefaultButtonFor.
        foreach (var button in CreateButtons(buttons, image == MessageBoxImage.Warning, dialog, setResult, primaryButtonText, secondaryButtonText, tertiaryButtonText))
        {
            // Only buttons after the first get an 8-unit left gap, so the row starts without a
            // leading margin.
            if (buttonRow.Children.Count > 0)
            {
                button.Margin = new Thickness(8, 0, 0, 0);
            }
            buttonRow.Children.Add(button);
        }

        var header = new Grid();
        // A fixed 36-wide column holds the 28-wide icon, and the title gets the rest of the width,
        // trimmed with an ellipsis when too long.
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(36) });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        header.Children.Add(CreateIcon(image));
        Grid.SetColumn(titleText, 1);
        header.Children.Add(titleText);

        dialog.Content = DialogUi.CreateSurface(new StackPanel
        {
            Children =
            {
                header,
                bodyText,
                buttonRow
            }
        }, new Thickness(24, 22, 24, 20));
        // This walks the content's visual tree right after it is set, before the window is shown:
        // the window itself has no visual children until its template is applied. Any element
        // not reachable as a visual child of the content keeps its text.
        if (_isEnglishProvider?.Invoke() == true)
        {
            ApplyEnglishFallback((DependencyObject)dialog.Content);
        }
        return dialog;
    }

    private static void LogDialogShown(string title, string message, MessageBoxButton buttons, MessageBoxImage image)
    {
        LocalOperationLog.AppendEvent(
            "Dialog",
            "Ui.DialogShown",
            "Logs.EventDetail.UiDialogShown",
            new Dictionary<string, string>
            {
                ["title"] = title,
                ["buttons"] = buttons.ToString(),
                ["image"] = image.ToString(),
                ["messagePreview"] = ShortenForLog(message)
            },
            $"Dialog shown title={title}; buttons={buttons}; image={image}; message={ShortenForLog(message)}",
            DialogLogLevel(image));
    }

    private static void LogDialogResult(string title, string message, MessageBoxButton buttons, MessageBoxImage image, MessageBoxResult result)
    {
        LocalOperationLog.AppendEvent(
            "Dialog",
            "Ui.DialogResult",
            "Logs.EventDetail.UiDialogResult",
            new Dictionary<string, string>
            {
                ["title"] = title,
                ["buttons"] = buttons.ToString(),
                ["image"] = image.ToString(),
                ["result"] = result.ToString(),
                ["messagePreview"] = ShortenForLog(message)
            },
            $"Dialog title={title}; result={result}; image={image}; message={ShortenForLog(message)}",
            DialogLogLevel(image));
    }

    /// <summary>
    /// Exclamation shares Warning's value and Hand and Stop share Error's, so they map to the same
    /// levels. Information, Question and None log as Info.
    /// </summary>
    private static string DialogLogLevel(MessageBoxImage image) => image switch
    {
        MessageBoxImage.Warning => "Warning",
        MessageBoxImage.Error => "Error",
        _ => "Info"
    };

    /// <summary>
    /// Turns line breaks into spaces and trims. A 200-character message becomes its first 180
    /// characters plus "...", 183 in all. Null, empty and whitespace-only values give an empty
    /// string.
    /// </summary>
    private static string ShortenForLog(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        var normalized = value.Replace("\r", " ").Replace("\n", " ").Trim();
        return normalized.Length <= 180 ? normalized : normalized[..180] + "...";
    }

    /// <summary>
    /// Besides the close result, this is also the default button when DefaultButtonFor is asked to
    /// prefer the cautious choice.
    /// </summary>
    internal static MessageBoxResult DefaultResultForClose(MessageBoxButton buttons) => buttons switch
    {
        MessageBoxButton.YesNo => MessageBoxResult.No,
        MessageBoxButton.YesNoCancel => MessageBoxResult.Cancel,
        MessageBoxButton.OKCancel => MessageBoxResult.Cancel,
        _ => MessageBoxResult.OK
    };

    /// <summary>
    /// Example: YesNo gives No when preferSafeDefault is set and Yes when it is not. OKCancel gives
    /// Cancel or OK.
    /// </summary>
    internal static MessageBoxResult DefaultButtonFor(MessageBoxButton buttons, bool preferSafeDefault)
    {
        if (preferSafeDefault)
        {
            return DefaultResultForClose(buttons);
        }

        return buttons is MessageBoxButton.YesNo or MessageBoxButton.YesNoCancel
            ? MessageBoxResult.Yes
            : MessageBoxResult.OK;
    }

    private static IEnumerable<Button> CreateButtons(
        MessageBoxButton buttons,
        bool preferSafeDefault,
        Window dialog,
        Action<MessageBoxResult> setResult,
        string? primaryButtonText,
        string? secondaryButtonText,
        string? tertiaryButtonText)
    {
        // The button whose result equals this becomes IsDefault, so Enter activates it.
        var defaultButton = DefaultButtonFor(buttons, preferSafeDefault);
        // The matching button becomes IsCancel, so Escape activates it. OK-only sets get None, so
        // no button matches.
        var cancelButton = buttons switch
        {
            MessageBoxButton.YesNo => MessageBoxResult.No,
            MessageBoxButton.OKCancel or MessageBoxButton.YesNoCancel => MessageBoxResult.Cancel,
            _ => MessageBoxResult.None
        };

        // Each yielded result becomes one button, in the order ButtonOrderFor produces.
        foreach (var result in ButtonOrderFor(buttons))
        {
            // primaryButtonText overrides OK or Yes, and secondaryButtonText overrides No. Cancel
            // takes tertiaryButtonText in YesNoCancel but secondaryButtonText in OKCancel.
            var text = result switch
            {
                MessageBoxResult.OK => primaryButtonText ?? Text("Dialog.OK", "OK"),
                MessageBoxResult.Yes => primaryButtonText ?? Text("Dialog.Yes", "Yes"),
                MessageBoxResult.No => secondaryButtonText ?? Text("Dialog.No", "No"),
                MessageBoxResult.Cancel => buttons == MessageBoxButton.YesNoCancel
                    ? tertiaryButtonText ?? Text("Dialog.Cancel", "Cancel")
                    : secondaryButtonText ?? Text("Dialog.Cancel", "Cancel"),
                _ => primaryButtonText ?? Text("Dialog.OK", "OK")
            };
            // OK and Yes get the primary style; No and Cancel get the secondary one.
            var styleKey = result is MessageBoxResult.OK or MessageBoxResult.Yes
                ? "SwdButtonPrimaryStyle"
                : "SwdButtonSecondaryStyle";
            yield return CreateButton(text, styleKey, result, dialog, setResult, result == defaultButton, result == cancelButton);
        }
    }

    private static string Text(string key, string fallback)
    {
        return _textProvider?.Invoke(key) ?? fallback;
    }

    internal static void ApplyEnglishFallback(DependencyObject root)
    {
        // Only changed texts are written, so bound or formatted texts that need no fallback keep
        // their bindings and runs.
        foreach (var textBlock in FindChildren<TextBlock>(root))
        {
            var text = Sanitize(textBlock.Text);
            if (text != textBlock.Text)
            {
                textBlock.Text = text;
            }
        }

        // Captions set as strings are read through Content rather than through the TextBlock walk
        // above. Non-string content is left untouched.
        foreach (var button in FindChildren<Button>(root))
        {
            if (button.Content is string content && Sanitize(content) is var text && text != content)
            {
                button.Content = text;
            }
        }
    }

    /// <summary>
    /// Lazy, depth-first search. Each match is yielded before its own descendants, and the search
    /// continues below matches as well.
    /// </summary>
    private static IEnumerable<T> FindChildren<T>(DependencyObject root) where T : DependencyObject
    {
        var count = VisualTreeHelper.GetChildrenCount(root);
        for (var index = 0; index < count; index++)
        {
            var child = VisualTreeHelper.GetChild(root, index);
            if (child is T match)
            {
                yield return match;
            }

            foreach (var nested in FindChildren<T>(child))
            {
                yield return nested;
            }
        }
    }

    /// <summary>
    /// Returns "Details" when the text contains any character from U+4E00 to U+9FFF. Otherwise it
    /// returns the input unchanged, including null or whitespace.
    /// </summary>
    private static string? Sanitize(string? value)
    {
        return !string.IsNullOrWhiteSpace(value) && value.Any(ch => ch is >= '\u4e00' and <= '\u9fff')
            ? "Details"
            : value;
    }

    private static Button CreateButton(string text, string styleKey, MessageBoxResult value, Window dialog, Action<MessageBoxResult> setResult, bool isDefault, bool isCancel)
    {
        // FindResource throws if the style key is missing from the application resources.
        var button = new Button
        {
            Content = text,
            Width = 92,
            Height = 34,
            Margin = new Thickness(0),
            IsDefault = isDefault,
            IsCancel = isCancel,
            Style = (Style)Application.Current.FindResource(styleKey)
        };
        // The automation id is built from the result, for example "Swd.MessageDialog.Yes".
        AutomationProperties.SetAutomationId(button, $"Swd.MessageDialog.{value}");
        AutomationProperties.SetName(button, text);

        button.Click += (_, _) =>
        {
            // The result is written first because setting DialogResult closes the modal window.
            // Otherwise the Closed handler in Show would still see None and substitute the
            // default.
            setResult(value);
            // True only for OK and Yes; the exact choice travels through setResult.
            dialog.DialogResult = value is MessageBoxResult.OK or MessageBoxResult.Yes;
        };
        return button;
    }

    private static Border CreateIcon(MessageBoxImage image)
    {
        // Chooses the glyph, foreground and background for each image. Information, None and any
        // other value share the last entry.
        var (glyph, foreground, background) = image switch
        {
            MessageBoxImage.Error => ("\uE783", Color.FromRgb(190, 64, 55), Color.FromRgb(255, 241, 240)),
            MessageBoxImage.Warning => ("\uE7BA", Color.FromRgb(192, 92, 20), Color.FromRgb(255, 246, 236)),
            MessageBoxImage.Question => ("\uE9CE", Color.FromRgb(42, 126, 94), Color.FromRgb(238, 248, 243)),
            _ => ("\uE946", Color.FromRgb(31, 158, 95), Color.FromRgb(238, 248, 243))
        };

        return new Border
        {
            Width = 28,
            Height = 28,
            CornerRadius = new CornerRadius(8),
            Background = new SolidColorBrush(background),
            VerticalAlignment = VerticalAlignment.Center,
            Child = new TextBlock
            {
                Text = glyph,
                FontFamily = new FontFamily("Segoe MDL2 Assets"),
                FontSize = 14,
                Foreground = new SolidColorBrush(foreground),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            }
        };
    }
}
