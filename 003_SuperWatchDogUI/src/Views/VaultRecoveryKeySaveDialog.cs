/*
 * Shows a modal WPF window with a new vault's recovery key, taken from an IPC response. The user
 * cannot close it until they tick the confirmation box and have either copied the key or saved it
 * to a file. The control handlers set three local flags (saved, copied, confirmed), and
 * UpdateCloseState combines them into the close button's enabled state. The Closing handler uses
 * that same state to block every other way out. BuildRecoveryKeyFileContent formats the text
 * written to the saved file.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using SuperWatchDog.Shared.Ipc;

namespace SuperWatchDog.UI.Views;

internal static class VaultRecoveryKeySaveDialog
{
    /// <summary>
    /// The text parameter maps a localization key to display text, and openFolder receives the
    /// saved file's full path. Returns false without opening the window when the response has no
    /// usable recovery password.
    /// </summary>
    public static bool Show(Window owner, Func<string, string> text, IpcResponse response, Action<string> openFolder)
    {
        // The key is read from SensitivePayload, not Payload. A missing entry leaves
        // recoveryPassword null, which the blank check treats like an empty value.
        response.SensitivePayload.TryGetValue("recoveryPassword", out var recoveryPassword);

        if (string.IsNullOrWhiteSpace(recoveryPassword))
        {
            SwdMessageDialog.Show(
                owner,
                text("Vault.Create.RecoveryKeyMissing"),
                text("Vault.Create.RecoveryKeyWarning.Title"),
                MessageBoxButton.OK,
                MessageBoxImage.Error);
            return false;
        }

        response.Payload.TryGetValue("vaultName", out var vaultName);
        response.Payload.TryGetValue("vaultPath", out var vaultPath);
        // True only when the field exists and equals "false" ignoring case. A missing field or any
        // other value selects the normal detail text and colour.
        var immediateSaveRequested = response.Payload.TryGetValue("unconfirmedCreateDurable", out var unconfirmedCreateDurable)
            && string.Equals(unconfirmedCreateDurable, "false", StringComparison.OrdinalIgnoreCase);
        // The button and checkbox handlers below share these flags. All start false, so the close
        // button starts disabled.
        var saved = false;
        var copied = false;
        var confirmed = false;

        var dialog = new Window
        {
            Owner = owner,
            Title = text("Vault.Create.RecoveryKeyWarning.Title"),
            Width = 620,
            Height = 500,
            MinWidth = 560,
            MinHeight = 460,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ResizeMode = ResizeMode.NoResize
        };
        dialog.SetValue(AutomationProperties.AutomationIdProperty, "Swd.Vault.RecoveryKeyDialog");
        DialogUi.ApplyWindowChrome(dialog);

        var resultText = new TextBlock
        {
            FontSize = 13,
            Foreground = new SolidColorBrush(Color.FromRgb(56, 112, 83)),
            TextWrapping = TextWrapping.Wrap
        };
        var closeButton = new Button
        {
            Content = text("Dialog.OK"),
            Width = 118,
            Height = 36,
            IsEnabled = false,
            Style = (Style)Application.Current.FindResource("SwdButtonPrimaryStyle")
        };
        closeButton.SetValue(AutomationProperties.AutomationIdProperty, "Swd.Vault.RecoveryKey.Close");

        // This is the one rule for leaving the dialog: confirmation plus at least one backup.
        // Every handler that changes a flag calls it, so the button always reflects the current
        // flags.
        void UpdateCloseState()
        {
            closeButton.IsEnabled = confirmed && (saved || copied);
        }

        var recoveryKeyBox = new TextBox
        {
            Text = recoveryPassword,
            IsReadOnly = true,
            TextWrapping = TextWrapping.Wrap,
            FontFamily = new FontFamily("Consolas"),
            FontSize = 22,
            FontWeight = FontWeights.SemiBold,
            MinHeight = 82,
            Padding = new Thickness(14),
            Background = new SolidColorBrush(Color.FromRgb(248, 252, 250)),
            BorderBrush = new SolidColorBrush(Color.FromRgb(201, 222, 213)),
            BorderThickness = new Thickness(1),
            VerticalContentAlignment = VerticalAlignment.Center
        };
        recoveryKeyBox.SetValue(AutomationProperties.AutomationIdProperty, "Swd.Vault.RecoveryKey.Value");
        // The typography from the initializer is set again after StyleTextBox, so these values
        // stay in effect even if the shared styling assigns the same properties.
        DialogUi.StyleTextBox(recoveryKeyBox);
        recoveryKeyBox.FontFamily = new FontFamily("Consolas");
        recoveryKeyBox.FontSize = 22;
        recoveryKeyBox.FontWeight = FontWeights.SemiBold;
        recoveryKeyBox.TextWrapping = TextWrapping.Wrap;
        recoveryKeyBox.MinHeight = 82;
        recoveryKeyBox.Padding = new Thickness(14);

        var confirm = new CheckBox
        {
            Content = text("Vault.Create.RecoveryKeyConfirm"),
            FontSize = 13,
            Foreground = new SolidColorBrush(Color.FromRgb(37, 51, 63)),
            Margin = new Thickness(0, 14, 0, 0)
        };
        confirm.SetValue(AutomationProperties.AutomationIdProperty, "Swd.Vault.RecoveryKey.Confirm");
        confirm.Checked += (_, _) =>
        {
            confirmed = true;
            UpdateCloseState();
        };
        confirm.Unchecked += (_, _) =>
        {
            confirmed = false;
            UpdateCloseState();
        };

        var copy = new Button
        {
            Content = text("Vault.Create.RecoveryKeyCopy"),
            Width = 126,
            Height = 36,
            Style = (Style)Application.Current.FindResource("SwdButtonSecondaryStyle")
        };
        copy.SetValue(AutomationProperties.AutomationIdProperty, "Swd.Vault.RecoveryKey.Copy");
        // A failed copy resets copied to false, so an earlier successful copy no longer counts
        // toward closing.
        copy.Click += (_, _) =>
        {
            try
            {
                Clipboard.SetText(recoveryPassword);
                copied = true;
                resultText.Text = text("Vault.Create.RecoveryKeyCopied");
            }
            catch
            {
                copied = false;
                resultText.Text = text("Vault.Create.RecoveryKeyCopyFailed");
                SwdMessageDialog.Show(
                    dialog,
                    text("Vault.Create.RecoveryKeyCopyFailed"),
                    text("Vault.Create.RecoveryKeyWarning.Title"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }

            UpdateCloseState();
        };

        var save = new Button
        {
            Content = text("Vault.Create.RecoveryKeySave"),
            Width = 146,
            Height = 36,
            Margin = new Thickness(10, 0, 0, 0),
            Style = (Style)Application.Current.FindResource("SwdButtonPrimaryStyle")
        };
        save.SetValue(AutomationProperties.AutomationIdProperty, "Swd.Vault.RecoveryKey.Save");
        // Cancelling the file picker returns early and leaves saved unchanged, so an earlier
        // successful save still counts.
        save.Click += (_, _) =>
        {
            // A blank vault name gives the generic file name. Otherwise a vault named "Photos"
            // suggests "Photos-Recovery-Key.txt".
            var suggestedFileName = string.IsNullOrWhiteSpace(vaultName)
                ? "SuperWatchDog-Recovery-Key.txt"
                : $"{vaultName}-Recovery-Key.txt";
            var saveDialog = new Microsoft.Win32.SaveFileDialog
            {
                Title = text("Vault.Create.RecoveryKeySave"),
                Filter = text("Vault.Create.RecoveryKeyFileFilter"),
                DefaultExt = ".txt",
                FileName = suggestedFileName
            };
            if (saveDialog.ShowDialog(dialog) != true)
            {
                return;
            }

            try
            {
                // File.WriteAllText creates or overwrites the chosen file, writing the key in
                // plain text next to the vault name and path.
                File.WriteAllText(
                    saveDialog.FileName,
                    BuildRecoveryKeyFileContent(text, vaultName, vaultPath, recoveryPassword));
                saved = true;
                resultText.Text = text("Vault.Create.RecoveryKeySaved");
                UpdateCloseState();
            }
            catch
            {
                saved = false;
                resultText.Text = text("Vault.Create.RecoveryKeySaveFailed");
                UpdateCloseState();
                SwdMessageDialog.Show(
                    dialog,
                    text("Vault.Create.RecoveryKeySaveFailed"),
                    text("Vault.Create.RecoveryKeyWarning.Title"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                // Returning here skips the open-folder prompt, which is offered only after a
                // successful write.
                return;
            }

            var openFolderResult = SwdMessageDialog.Show(
                dialog,
                text("Vault.Create.RecoveryKeyOpenFolder"),
                text("Vault.Create.RecoveryKeyWarning.Title"),
                MessageBoxButton.YesNo,
                MessageBoxImage.Information);
            if (openFolderResult == MessageBoxResult.Yes)
            {
                openFolder(saveDialog.FileName);
            }
        };

        // Setting DialogResult closes the window and raises Closing. Closing lets it through
        // because this button is enabled only when the rule holds.
        closeButton.Click += (_, _) => dialog.DialogResult = true;
        // Blocks every close path, including the title-bar button, while the rule is unmet, and
        // shows a warning explaining why.
        dialog.Closing += (_, e) =>
        {
            if (!closeButton.IsEnabled)
            {
                e.Cancel = true;
                SwdMessageDialog.Show(
                    dialog,
                    text("Vault.Create.RecoveryKeyCloseWarning"),
                    text("Vault.Create.RecoveryKeyWarning.Title"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
        };

        var actionRow = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            Margin = new Thickness(0, 16, 0, 0)
        };
        actionRow.Children.Add(copy);
        actionRow.Children.Add(save);

        var footerRow = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            Margin = new Thickness(0, 18, 0, 0)
        };
        footerRow.Children.Add(closeButton);

        var panel = new StackPanel();
        panel.Children.Add(new TextBlock
        {
            Text = text("Vault.Create.RecoveryKeyAssistant.Title"),
            FontSize = 22,
            FontWeight = FontWeights.SemiBold,
            Foreground = new SolidColorBrush(Color.FromRgb(7, 26, 36))
        });
        // The immediate-save variant uses a different key and a red-brown colour in place of the
        // grey-blue detail text.
        panel.Children.Add(new TextBlock
        {
            Text = text(immediateSaveRequested
                ? "Vault.Create.RecoveryKeyAssistant.DetailImmediate"
                : "Vault.Create.RecoveryKeyAssistant.Detail"),
            Margin = new Thickness(0, 12, 0, 14),
            FontSize = 14,
            LineHeight = 21,
            TextWrapping = TextWrapping.Wrap,
            Foreground = new SolidColorBrush(immediateSaveRequested
                ? Color.FromRgb(150, 60, 40)
                : Color.FromRgb(62, 78, 92))
        });
        panel.Children.Add(recoveryKeyBox);
        panel.Children.Add(new TextBlock
        {
            Text = text("Vault.Create.RecoveryKeyAssistant.StorageHint"),
            Margin = new Thickness(0, 14, 0, 0),
            FontSize = 13,
            LineHeight = 20,
            TextWrapping = TextWrapping.Wrap,
            Foreground = new SolidColorBrush(Color.FromRgb(150, 60, 40))
        });
        panel.Children.Add(actionRow);
        panel.Children.Add(resultText);
        panel.Children.Add(confirm);
        panel.Children.Add(footerRow);

        dialog.Content = DialogUi.CreateSurface(panel, new Thickness(26));
        // ShowDialog returns true only when DialogResult was set by the close button. Closing
        // through the title bar after meeting the rule yields null, so the method returns false.
        return dialog.ShowDialog() == true && closeButton.IsEnabled;
    }

    /// <summary>
    /// A null name, path or password is interpolated as empty text. Lines are joined with the
    /// platform newline, with blank lines after the header and before the warning.
    /// </summary>
    private static string BuildRecoveryKeyFileContent(
        Func<string, string> text,
        string? vaultName,
        string? vaultPath,
        string? recoveryPassword)
    {
        return string.Join(
            Environment.NewLine,
            text("Vault.Create.RecoveryKeyFile.Header"),
            string.Empty,
            $"{text("Vault.Create.RecoveryKeyFile.VaultName")} {vaultName}",
            $"{text("Vault.Create.RecoveryKeyFile.VaultPath")} {vaultPath}",
            $"{text("Vault.Create.RecoveryKeyFile.RecoveryKey")} {recoveryPassword}",
            string.Empty,
            text("Vault.Create.RecoveryKeyFile.Warning"));
    }
}
