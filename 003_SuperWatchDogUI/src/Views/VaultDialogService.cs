/*
 * Builds small modal windows on demand: rename, mount letter, opening with a password or recovery
 * key, and changing the password. Each one goes through ShowPrompt, which stacks label and input
 * pairs above OK and Cancel and returns true only when OK closes the dialog. The public methods
 * read the controls after the window has closed; on cancel they return null, an empty string or
 * empty fields. The name and letter prompts use CreateDialogButton, while the password,
 * recovery-key and change-password prompts take the caller's button factory.
 */
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;

namespace SuperWatchDog.UI.Views;

/// <summary>
/// What the change-password prompt hands back; the caller checks the values itself.
/// </summary>
internal sealed record VaultChangePasswordInput(string CurrentPassword, string NewPassword, string ConfirmPassword);

/// <summary>
/// Small modal prompts of the vault page. Each returns only what was typed; checks such as
/// matching passwords stay with the caller.
/// </summary>
internal static class VaultDialogService
{
    public static string? PromptVaultName(Window owner, Func<string, string> text, Func<string> defaultName, string currentName)
    {
        // The default name delegate is called only when the current name is blank.
        var nameBox = CreateTextBox(string.IsNullOrWhiteSpace(currentName) ? defaultName() : currentName);
        // OK returns the trimmed text, which can be an empty string; the caller has to check it.
        return ShowPrompt(owner, text, CreateDialogButton, text("Vault.Action.Rename"), string.Empty, (text("Vault.Dialog.Name"), nameBox))
            ? nameBox.Text.Trim()
            : null;
    }

    /// <summary>
    /// Offers the letters C to Z, starting on the current letter or, without one, the next free
    /// letter.
    /// </summary>
    public static string? PromptMountLetter(Window owner, Func<string, string> text, Func<string> nextDefaultMountLetter, string currentLetter, string prompt)
    {
        // A blank current letter or the placeholder "-" asks for the next default. Otherwise the
        // letter is normalised, so " d: " becomes "D".
        var letter = string.IsNullOrWhiteSpace(currentLetter) || currentLetter == "-"
            ? nextDefaultMountLetter()
            : currentLetter.Trim().TrimEnd(':').ToUpperInvariant();
        var letterBox = new ComboBox { Height = 34, FontSize = 13 };
        // The box offers 24 letters, from C to Z.
        for (var candidate = 'C'; candidate <= 'Z'; candidate++)
        {
            letterBox.Items.Add(candidate.ToString());
        }
        letterBox.SelectedItem = letter;

        // OK returns whatever item is selected at that moment, and Cancel returns null.
        return ShowPrompt(owner, text, CreateDialogButton, text("Vault.Action.ChangeMountLetter"), prompt, (text("Vault.Stat.MountLetter"), letterBox))
            ? letterBox.SelectedItem as string
            : null;
    }

    public static bool TryPromptVaultPassword(Window owner, Func<string, string> text, Func<string, RoutedEventHandler?, Button> createButton, out string password)
    {
        var passwordBox = DialogUi.CreatePasswordBox();
        var accepted = ShowPrompt(owner, text, createButton, text("Vault.Open"), text("Vault.Dialog.Password.Prompt"), (text("Vault.Dialog.Password"), passwordBox));
        // On cancel the out value is an empty string, not null.
        password = accepted ? passwordBox.Password : string.Empty;
        return accepted;
    }

    public static bool TryPromptVaultRecoveryKey(Window owner, Func<string, string> text, Func<string, RoutedEventHandler?, Button> createButton, out string recoveryKey)
    {
        var keyBox = CreateTextBox(string.Empty);
        // The recovery key is shown in a monospaced font.
        keyBox.FontFamily = new FontFamily("Consolas");
        var accepted = ShowPrompt(owner, text, createButton, text("Vault.Action.UseRecoveryKey"), text("Vault.Dialog.RecoveryKey.Prompt"), (text("Vault.Dialog.RecoveryKey"), keyBox));
        // Surrounding whitespace is trimmed from the key.
        recoveryKey = accepted ? keyBox.Text.Trim() : string.Empty;
        return accepted;
    }

    /// <summary>
    /// Without requireCurrentPassword (right after a recovery-key unlock) the current password
    /// field is not shown and comes back empty.
    /// </summary>
    public static bool TryPromptChangePassword(Window owner, Func<string, string> text, Func<string, RoutedEventHandler?, Button> createButton, bool requireCurrentPassword, out VaultChangePasswordInput dialogInput)
    {
        var currentBox = DialogUi.CreatePasswordBox();
        var newBox = DialogUi.CreatePasswordBox();
        var confirmBox = DialogUi.CreatePasswordBox();
        // The fields are shown in the order current, new, confirm. The current field is left out
        // when it is not required.
        var fields = new List<(string, Control)>();
        if (requireCurrentPassword)
        {
            fields.Add((text("Vault.Dialog.CurrentPassword"), currentBox));
        }
        fields.Add((text("Vault.Dialog.NewPassword"), newBox));
        fields.Add((text("Vault.Dialog.ConfirmPassword"), confirmBox));

        var accepted = ShowPrompt(owner, text, createButton, text("Vault.Action.ChangePassword"), text("Vault.Dialog.ChangePassword.Prompt"), fields.ToArray());
        // The hidden current box is still read, so its value is empty when the field was not
        // shown.
        dialogInput = accepted
            ? new VaultChangePasswordInput(currentBox.Password, newBox.Password, confirmBox.Password)
            : new VaultChangePasswordInput(string.Empty, string.Empty, string.Empty);
        return accepted;
    }

    private static bool ShowPrompt(
        Window owner,
        Func<string, string> text,
        Func<string, RoutedEventHandler?, Button> createButton,
        string title,
        string message,
        params (string Label, Control Input)[] fields)
    {
        var dialog = new Window
        {
            Owner = owner,
            Title = title,
            Width = 420,
            SizeToContent = SizeToContent.Height,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ResizeMode = ResizeMode.NoResize,
            ShowInTaskbar = false
        };
        AutomationProperties.SetAutomationId(dialog, "Swd.Vault.PromptDialog");
        DialogUi.ApplyWindowChrome(dialog);

        var panel = new StackPanel();
        panel.Children.Add(DialogUi.CreateDialogTitle(title));
        if (!string.IsNullOrWhiteSpace(message))
        {
            panel.Children.Add(DialogUi.CreateBodyText(message, new Thickness(0, 8, 0, 0)));
        }

        foreach (var (label, input) in fields)
        {
            panel.Children.Add(new TextBlock
            {
                Text = label,
                FontSize = 12,
                Foreground = DialogUi.MutedTextBrush,
                Margin = new Thickness(0, 14, 0, 4)
            });
            panel.Children.Add(input);
        }

        // Setting DialogResult to true closes the window and makes ShowDialog return true.
        var okButton = createButton(text("Dialog.OK"), (_, _) => dialog.DialogResult = true);
        okButton.IsDefault = true;
        // Cancel has no handler. Through IsCancel it closes the window with a false result, and
        // Escape does the same.
        var cancelButton = createButton(text("Dialog.Cancel"), null);
        cancelButton.IsCancel = true;
        // This clears any right margin the button factory set, so the last button has no trailing
        // gap.
        cancelButton.Margin = new Thickness(0);
        var buttonRow = DialogUi.CreateButtonRow();
        buttonRow.Children.Add(okButton);
        buttonRow.Children.Add(cancelButton);
        panel.Children.Add(buttonRow);

        dialog.Content = DialogUi.CreateSurface(panel, new Thickness(24, 22, 24, 20));
        // The first field gets focus once the window loads. Every caller here passes at least one
        // field.
        dialog.Loaded += (_, _) => fields[0].Input.Focus();
        // Only true counts as accepted; closing by the title bar or by Cancel returns false.
        return dialog.ShowDialog() == true;
    }

    /// <summary>
    /// Only the confirming button has a handler; Cancel closes through IsCancel and gets the
    /// secondary look.
    /// </summary>
    private static Button CreateDialogButton(string content, RoutedEventHandler? click)
    {
        // The style depends on whether a handler is given: with a handler the button is primary,
        // without one it is secondary.
        var button = new Button
        {
            Content = content,
            Width = 92,
            Height = 34,
            Margin = new Thickness(0, 0, 8, 0),
            Style = (Style)Application.Current.FindResource(click is null ? "SwdButtonSecondaryStyle" : "SwdButtonPrimaryStyle")
        };
        if (click is not null)
        {
            button.Click += click;
        }
        return button;
    }

    private static TextBox CreateTextBox(string value)
    {
        var textBox = new TextBox { Text = value };
        DialogUi.StyleTextBox(textBox);
        return textBox;
    }
}
