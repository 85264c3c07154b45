/*
 * Handles Smart Trigger toggles that come from the tray menu, and supplies the window's shared UI
 * building blocks. A tray toggle is checked in order: first against unsaved on-screen edits, then
 * license features, then the service's current trigger settings and device prerequisites. It is
 * then written back over IPC as the full settings dictionary. For the manual trigger, the hotkey
 * is registered before the save and registered again with its previous enabled state if the save
 * fails. Vault status refreshes query the service, drop results that are no longer current, copy
 * the rest into the shared app state, and re-render only a visible page that the data affects. The
 * remaining helpers build cards, column grids, buttons, text blocks, navigation icons and logo
 * animations with fixed sizes, margins and the window's UiFactory brushes.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Media.Effects;
using SuperWatchDog.UI.Services;
using System.Collections.Generic;
using System.Windows.Input;
using System.Net.NetworkInformation;
using System.Text.Json;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Security;
using System.Text;
using System.Linq;
using Microsoft.Win32;
using WinForms = System.Windows.Forms;
using Point = System.Windows.Point;
using Panel = System.Windows.Controls.Panel;
using Button = System.Windows.Controls.Button;
using CheckBox = System.Windows.Controls.CheckBox;
using SuperWatchDog.Shared.Ipc;
using SuperWatchDog.Licensing;

namespace SuperWatchDog.UI.Views;

public partial class MainWindow
{
    /// <summary>
    /// Applies a Smart Trigger tray change as a complete policy snapshot.
    /// </summary>
    private async Task SetSmartTriggerFromTrayAsync(string payloadKey, bool enabled)
    {
        // This check comes first so a tray toggle never overwrites edits still open on the
        // Presence page; the window is shown with a warning instead, and nothing is sent to the
        // service.
        if (HasUnsavedTrayPolicyChanges(AppPage.Presence))
        {
            ShowTrayPolicyEditConflict(AppPage.Presence);
            return;
        }

        // License checks run only when enabling and before any IPC call, so switching a trigger
        // off is always allowed and a denied feature costs no round trip.
        if (enabled && !CanUseSmartTriggerFromTray(payloadKey))
        {
            return;
        }

        // The current settings are read fresh from the service rather than from local state, so
        // the update below is built on what the service holds now.
        IpcResponse queryResponse = await _ipcClient.SendAsync(new IpcRequest
        {
            Command = IpcCommands.QueryTriggerSettings
        });
        if (!queryResponse.Success)
        {
            NotifyTrayPolicyFailure("Presence.Title", queryResponse);
            return;
        }

        // A trigger without its prerequisite (a trusted device or a camera) is not saved; the user
        // is taken to the Presence page, where it can be configured.
        if (enabled && !HasTriggerPrerequisite(queryResponse.Payload, payloadKey))
        {
            ShowMainWindowFromTray();
            NavigateTo(AppPage.Presence, false);
            _trayIconService.ShowWarning(Text("Presence.Title"), Text("Tray.Policy.ConfigureRequired"));
            return;
        }

        // The copy keeps every key the service returned and overwrites only the toggled one.
        // Because the comparer ignores case, the indexer replaces an existing entry even if its
        // casing differs, so the update carries one changed value in an otherwise unchanged
        // snapshot.
        Dictionary<string, string> payload = new Dictionary<string, string>(queryResponse.Payload, StringComparer.OrdinalIgnoreCase)
        {
            [payloadKey] = enabled ? "true" : "false"
        };
        // Captured before anything changes, so a failed save can restore the manual trigger's
        // previous registration; a missing key counts as disabled.
        bool wasManualEnabled = Flag(queryResponse.Payload, "triggers.manual.enabled", false);
        bool isManual = string.Equals(
            payloadKey,
            "triggers.manual.enabled",
            StringComparison.OrdinalIgnoreCase);
        if (isManual)
        {
            // Falls back to the default combination when the service returned no hotkey.
            string candidateHotkey = Value(
                queryResponse.Payload,
                "triggers.manual.hotkey",
                "Ctrl + Alt + K");
            // The hotkey is registered with the requested enabled state before the settings are
            // saved. If registration fails, the warning uses the localized message key, with the
            // raw message as fallback, and the service is never updated.
            GlobalHotkeyService.RegistrationResult hotkeyResult =
                await RegisterProtectionHotkeyAsync(candidateHotkey, enabled);
            if (!hotkeyResult.Success)
            {
                _trayIconService.ShowWarning(Text("Presence.Title"), _i18n.GetString(hotkeyResult.MessageKey, hotkeyResult.Message));
                return;
            }
        }

        IpcResponse updateResponse = await _ipcClient.SendAsync(new IpcRequest
        {
            Command = IpcCommands.UpdateTriggerSettings,
            Payload = payload
        });
        if (!updateResponse.Success)
        {
            // Rollback for the manual trigger: the same hotkey is passed again with the enabled
            // state it had before the toggle, so the local registration matches the settings the
            // service kept. Its result is not checked, because the failure is reported either way.
            if (isManual)
            {
                string previousHotkey = Value(
                    queryResponse.Payload,
                    "triggers.manual.hotkey",
                    "Ctrl + Alt + K");
                await RegisterProtectionHotkeyAsync(previousHotkey, wasManualEnabled);
            }

            NotifyTrayPolicyFailure("Presence.Title", updateResponse);
            return;
        }

        // The payload applied is the one the service sent back after the update, not the locally
        // built dictionary.
        ApplyTriggerSettingsPayloadFromUi(updateResponse.Payload);
        await _presenceMonitorService.RefreshAsync();
        // Re-rendering only when Presence is the visible page avoids replacing whatever other page
        // the user is looking at.
        if (_currentPage == AppPage.Presence)
        {
            RenderCurrentPage();
        }

        // The label for the notification comes from the tray menu's Smart Trigger entries, matched
        // by payload key.
        NotifyTrayPolicySaved(payloadKey, enabled, TrayPolicyMenuSnapshot().SmartTriggers);
    }

    private bool CanUseSmartTriggerFromTray(string payloadKey)
    {
        // Bluetooth and camera/idle triggers need one feature each, and gesture needs both
        // presence detection and gesture. Any other key, such as USB or manual, returns true
        // without a license check.
        if (string.Equals(payloadKey, "triggers.bluetooth.enabled", StringComparison.OrdinalIgnoreCase))
        {
            return EnsureTrayFeature(LicenseFeature.BluetoothTrigger);
        }

        if (string.Equals(payloadKey, "triggers.camera.enabled", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(payloadKey, "triggers.idle.enabled", StringComparison.OrdinalIgnoreCase))
        {
            return EnsureTrayFeature(LicenseFeature.PresenceDetection);
        }

        return !string.Equals(payloadKey, "triggers.gesture.enabled", StringComparison.OrdinalIgnoreCase) ||
            EnsureTrayFeature(LicenseFeature.PresenceDetection) && EnsureTrayFeature(LicenseFeature.GestureTrigger);
    }

    private static bool HasTriggerPrerequisite(
        IReadOnlyDictionary<string, string> payload,
        string payloadKey)
    {
        // USB and Bluetooth need at least one trusted device parsed from their device list; a
        // missing list becomes an empty string and parses to zero devices, so enabling is refused.
        if (string.Equals(payloadKey, "triggers.usb.enabled", StringComparison.OrdinalIgnoreCase))
        {
            return TrustedDeviceSerializer.ParseDevices(
                Value(payload, "triggers.usb.devices", string.Empty),
                string.Empty,
                "usb").Count > 0;
        }

        if (string.Equals(payloadKey, "triggers.bluetooth.enabled", StringComparison.OrdinalIgnoreCase))
        {
            return TrustedDeviceSerializer.ParseDevices(
                Value(payload, "triggers.bluetooth.devices", string.Empty),
                string.Empty,
                "bluetooth").Count > 0;
        }

        // For example, camera or gesture with an empty or whitespace camera device returns false;
        // camera with any device name returns true; idle or manual skips the camera test and
        // returns true.
        return (!string.Equals(payloadKey, "triggers.camera.enabled", StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(payloadKey, "triggers.gesture.enabled", StringComparison.OrdinalIgnoreCase)) ||
            !string.IsNullOrWhiteSpace(Value(payload, "triggers.camera.device", string.Empty));
    }

    private bool EnsureTrayFeature(LicenseFeature feature)
    {
        // When the feature is already usable, this returns without surfacing the window, so
        // permitted tray toggles stay silent.
        if (_featureGate.CanUse(feature))
        {
            return true;
        }

        // The window is shown first so the gate's prompt is tied to a visible owner window; the
        // gate's answer decides whether the toggle proceeds.
        ShowMainWindowFromTray();
        return _featureGate.EnsureFeature(feature, this);
    }

    private bool HasUnsavedTrayPolicyChanges(AppPage page)
    {
        // Returns false whenever another page is current; otherwise it returns true if any child
        // of the content panel that implements IUnsavedChangesPage reports pending edits.
        return _currentPage == page &&
            ContentPanel.Children.OfType<IUnsavedChangesPage>().Any(static item => item.HasUnsavedChanges);
    }

    private void ShowTrayPolicyEditConflict(AppPage page)
    {
        ShowMainWindowFromTray();
        _trayIconService.ShowWarning(
            Text(page == AppPage.Policy ? "Policy.Title" : "Presence.Title"),
            Text("Tray.Policy.UnsavedChanges"));
    }

    private void NotifyTrayPolicyFailure(string titleKey, IpcResponse response)
    {
        _trayIconService.ShowWarning(Text(titleKey), MessageFromResponse(response));
    }

    private void NotifyTrayPolicySaved(
        string payloadKey,
        bool enabled,
        IReadOnlyList<TrayPolicyMenuEntry> entries)
    {
        // If no menu entry matches, the application title is used as the label, so the
        // notification is still shown.
        TrayPolicyMenuEntry? entry = entries.FirstOrDefault(item => string.Equals(
            item.PayloadKey,
            payloadKey,
            StringComparison.OrdinalIgnoreCase));
        string label = entry is null ? Text("App.Title") : Text(entry.TextKey);
        _trayIconService.ShowInfo(
            Text("App.Title"),
            string.Format(Text(enabled ? "Tray.Policy.Enabled" : "Tray.Policy.Disabled"), label));
    }

    /// <summary>
    /// Both manage actions only bring the window forward and navigate, then return a completed task
    /// so they fit the asynchronous tray-action shape.
    /// </summary>
    private Task ManageProtectionActionsFromTrayAsync()
    {
        ShowMainWindowFromTray();
        NavigateTo(AppPage.Policy, false);
        return Task.CompletedTask;
    }

    private Task ManageSmartTriggersFromTrayAsync()
    {
        ShowMainWindowFromTray();
        NavigateTo(AppPage.Presence, false);
        return Task.CompletedTask;
    }

    private static ControlTemplate CreateRoundedButtonTemplate(double radius)
    {
        // The border is named Root so the hover trigger's setter can target it by TargetName. Its
        // background, border brush and thickness are template-bound, so each button's own
        // properties still show through the rounded shape.
        var border = new FrameworkElementFactory(typeof(Border));
        border.Name = "Root";
        border.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
        border.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(Control.BorderBrushProperty));
        border.SetValue(Border.BorderThicknessProperty, new TemplateBindingExtension(Control.BorderThicknessProperty));
        border.SetValue(Border.CornerRadiusProperty, new CornerRadius(radius));
        border.SetValue(SnapsToDevicePixelsProperty, true);

        var content = new FrameworkElementFactory(typeof(ContentPresenter));
        content.SetValue(HorizontalAlignmentProperty, new TemplateBindingExtension(Control.HorizontalContentAlignmentProperty));
        content.SetValue(VerticalAlignmentProperty, new TemplateBindingExtension(Control.VerticalContentAlignmentProperty));
        // The button's Padding becomes the presenter's margin, which keeps content inset from the
        // rounded corners.
        content.SetValue(MarginProperty, new TemplateBindingExtension(Control.PaddingProperty));
        // Lets an underscore in the button text act as an access key.
        content.SetValue(ContentPresenter.RecognizesAccessKeyProperty, true);
        border.AppendChild(content);

        var template = new ControlTemplate(typeof(Button))
        {
            VisualTree = border
        };

        var hover = new Trigger
        {
            Property = UIElement.IsMouseOverProperty,
            Value = true
        };
        // On hover only the border brush changes, to the shared hover brush; background and
        // content stay as the button set them.
        hover.Setters.Add(new Setter(Border.BorderBrushProperty, UiFactoryButtonHoverBorderBrush) { TargetName = "Root" });

        var pressed = new Trigger
        {
            Property = Button.IsPressedProperty,
            Value = true
        };

        template.Triggers.Add(hover);
        template.Triggers.Add(pressed);
        return template;
    }

    private void ConfigureAppLogoAnimation()
    {
        // Local starting values are set before the animations begin, so the logo shows its dimmed
        // and shrunken state from the first frame.
        AppLogoHost.Opacity = 0.75;
        AppLogoScale.ScaleX = 0.96;
        AppLogoScale.ScaleY = 0.96;
        AppLogoShadow.Opacity = 0;

        var duration = TimeSpan.FromMilliseconds(420);
        var wholeDuration = new Duration(duration);
        AppLogoHost.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0.75, 1, wholeDuration));
        AppLogoScale.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleXProperty, new DoubleAnimation(0.96, 1, wholeDuration));
        AppLogoScale.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleYProperty, new DoubleAnimation(0.96, 1, wholeDuration));
        // The shadow rises from 0 to 0.16 at the midpoint (210 ms of 420 ms) and fades back to 0,
        // giving a brief glow while the logo settles at full size and opacity.
        AppLogoShadow.BeginAnimation(
            DropShadowEffect.OpacityProperty,
            new DoubleAnimationUsingKeyFrames
            {
                KeyFrames =
                {
                    new LinearDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.Zero)),
                    new LinearDoubleKeyFrame(0.16, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(210))),
                    new LinearDoubleKeyFrame(0, KeyTime.FromTimeSpan(duration))
                }
            });
    }

    private void AppLogoHost_OnMouseEnter(object sender, MouseEventArgs e)
    {
        var duration = new Duration(TimeSpan.FromMilliseconds(160));
        // These animations give only a target value, so each starts from the current animated
        // value. Entering or leaving mid-animation continues smoothly instead of jumping.
        AppLogoScale.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleXProperty, new DoubleAnimation(1.025, duration));
        AppLogoScale.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleYProperty, new DoubleAnimation(1.025, duration));
        AppLogoShadow.BeginAnimation(DropShadowEffect.OpacityProperty, new DoubleAnimation(0.16, duration));
    }

    private void AppLogoHost_OnMouseLeave(object sender, MouseEventArgs e)
    {
        var duration = new Duration(TimeSpan.FromMilliseconds(180));
        AppLogoScale.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleXProperty, new DoubleAnimation(1, duration));
        AppLogoScale.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleYProperty, new DoubleAnimation(1, duration));
        AppLogoShadow.BeginAnimation(DropShadowEffect.OpacityProperty, new DoubleAnimation(0, duration));
    }

    private Border CreateCard()
    {
        // The 18-unit bottom margin applies only when a card is stacked on its own; the column
        // grid replaces it.
        return new Border
        {
            Margin = new Thickness(0, 0, 0, 18),
            Padding = new Thickness(16),
            CornerRadius = new CornerRadius(8),
            Background = Brushes.White,
            BorderBrush = UiFactoryCardBorderBrush,
            BorderThickness = new Thickness(1)
        };
    }

    private UIElement CreateThreeColumnCards(params Border[] cards)
    {
        return CreateColumnCards(3, cards);
    }

    private UIElement CreateTwoColumnCards(params Border[] cards)
    {
        return CreateColumnCards(2, cards);
    }

    private UIElement CreateColumnCards(int nColumns, params Border[] cards)
    {
        // Every column is star-sized, so with fewer cards than columns the trailing columns stay
        // empty but keep their share of the width.
        Grid grid = new Grid
        {
            Margin = new Thickness(0, 0, 0, 12)
        };

        for (int i = 0; i < nColumns; i++)
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition());
        }

        for (int i = 0; i < cards.Length; i++)
        {
            // The outer edges stay flush and the gap between neighbours is 8 + 8 = 16. With three
            // cards, the margins are (0,0,8,0), (8,0,8,0) and (8,0,0,0); a single card is both
            // first and last, so it gets no side margin.
            cards[i].Margin = new Thickness(i == 0 ? 0 : 8, 0, i == cards.Length - 1 ? 0 : 8, 0);
            // A card index past the last column is placed by Grid in the final column, so extra
            // cards overlap there instead of adding columns.
            Grid.SetColumn(cards[i], i);
            grid.Children.Add(cards[i]);
        }

        return grid;
    }

    private Border CreateInfoCard(string titleKey, string value, string detail)
    {
        var card = CreateCard();
        // The title is localized from its key, while value and detail are shown as given.
        card.Child = CreateStack(
            CreateMutedText(Text(titleKey)),
            CreateValueText(value),
            CreateMutedText(detail));
        return card;
    }

    private Border CreateSection(string titleKey, string content)
    {
        var card = CreateCard();
        card.Child = CreateStack(CreateValueText(Text(titleKey)), CreateMutedText(content));
        return card;
    }

    private StackPanel CreateActionRow(params string[] keys)
    {
        var panel = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            Margin = new Thickness(0, 4, 0, 18)
        };

        foreach (var key in keys)
        {
            panel.Children.Add(CreateCommandButton(key));
        }

        return panel;
    }

    private Button CreateCommandButton(string key)
    {
        // Fixed height and minimum width keep rows of command buttons aligned. FindResource throws
        // if the style key is missing. The locally set brushes and weight take precedence over the
        // same setters in that style.
        return new Button
        {
            Content = Text(key),
            MinWidth = 128,
            Height = 38,
            Margin = new Thickness(0, 0, 12, 0),
            Style = (Style)FindResource("SwdButtonAccentOutlineStyle"),
            Background = Brushes.White,
            Foreground = UiFactoryCommandAccentBrush,
            BorderBrush = UiFactoryCardBorderBrush,
            BorderThickness = new Thickness(1),
            FontWeight = FontWeights.SemiBold
        };
    }

    private static TextBox CreateTextBox(string text)
    {
        // Returns a white, single-line-height input with the text centred vertically, a minimum
        // width of 220, and a right margin that separates it from inline neighbours.
        return new TextBox
        {
            Text = text,
            Height = 38,
            MinWidth = 220,
            Margin = new Thickness(0, 6, 8, 12),
            Padding = new Thickness(12, 4, 12, 4),
            VerticalContentAlignment = System.Windows.VerticalAlignment.Center,
            BorderBrush = UiFactoryInputBorderBrush,
            BorderThickness = new Thickness(1),
            Background = Brushes.White,
            Foreground = UiFactoryInputTextBrush
        };
    }

    private CheckBox CreateCheckBox(string key, bool isChecked)
    {
        return new CheckBox
        {
            Content = Text(key),
            IsChecked = isChecked,
            Margin = new Thickness(0, 8, 0, 4),
            Foreground = UiFactoryTextBrush
        };
    }

    private StackPanel CreateLabelAndControl(string labelKey, UIElement control)
    {
        return CreateStack(CreateMutedText(Text(labelKey)), control);
    }

    private static StackPanel CreateInlinePanel(params UIElement[] children)
    {
        var panel = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            Margin = new Thickness(0, 2, 0, 8)
        };
        foreach (var child in children)
        {
            panel.Children.Add(child);
        }

        return panel;
    }

    private static StackPanel CreateDashboardInlinePanel(params UIElement[] children)
    {
        var panel = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            Margin = new Thickness(0, 0, 0, 4),
            VerticalAlignment = System.Windows.VerticalAlignment.Center
        };
        foreach (var child in children)
        {
            panel.Children.Add(child);
        }

        return panel;
    }

    private static StackPanel CreateStack(params UIElement[] children)
    {
        var panel = new StackPanel();
        foreach (var child in children)
        {
            panel.Children.Add(child);
        }

        return panel;
    }

    private Button CreateCommandButtonFromText(string text, RoutedEventHandler? clickHandler = null)
    {
        // Built from the standard command button so the size and style match, then the localized
        // caption is replaced with the given text. The click handler is attached only when one is
        // supplied.
        var button = CreateCommandButton("Action.ProtectNow");
        button.Content = text;
        if (clickHandler is not null)
        {
            button.Click += clickHandler;
        }

        return button;
    }

    private static TextBlock CreateHeroText(string text)
    {
        // Uses the shared accent colour; the overload creates a new brush from the colour on each
        // call.
        return CreateHeroText(text, UiFactoryAccentColor);
    }

    private static TextBlock CreateHeroText(string text, Color color)
    {
        return new TextBlock
        {
            Text = text,
            FontSize = 26,
            FontWeight = FontWeights.SemiBold,
            Foreground = new SolidColorBrush(color),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            Margin = new Thickness(0, 0, 0, 10)
        };
    }

    private static TextBlock CreateValueText(string text)
    {
        return new TextBlock
        {
            Text = text,
            FontSize = 16,
            FontWeight = FontWeights.SemiBold,
            Foreground = UiFactoryTextBrush,
            TextWrapping = System.Windows.TextWrapping.Wrap,
            Margin = new Thickness(0, 6, 0, 4)
        };
    }

    private static TextBlock CreateDashboardValueText(string text)
    {
        return new TextBlock
        {
            Text = text,
            FontSize = 15,
            FontWeight = FontWeights.SemiBold,
            Foreground = UiFactoryTextBrush,
            TextWrapping = System.Windows.TextWrapping.Wrap,
            Margin = new Thickness(0, 1, 0, 2)
        };
    }

    private static TextBlock CreateDashboardMutedText(string text)
    {
        return new TextBlock
        {
            Text = text,
            Foreground = UiFactoryMutedTextBrush,
            TextWrapping = System.Windows.TextWrapping.Wrap,
            FontSize = 13,
            Margin = new Thickness(0, 1, 0, 0)
        };
    }

    private static TextBlock CreateMutedText(string text)
    {
        return new TextBlock
        {
            Text = text,
            Foreground = UiFactoryMutedTextBrush,
            TextWrapping = System.Windows.TextWrapping.Wrap,
            Margin = new Thickness(0, 4, 0, 0)
        };
    }

    private static TextBlock CreateCenteredMutedText(string text)
    {
        // Starts from the muted style, then enlarges it, centres it and removes the top margin for
        // standalone centred messages.
        TextBlock textBlock = CreateMutedText(text);
        textBlock.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
        textBlock.TextAlignment = TextAlignment.Center;
        textBlock.FontSize = 15;
        textBlock.Margin = new Thickness(0, 0, 0, 0);
        return textBlock;
    }

    private static Image CreateNavigationIcon(AppPage page)
    {
        var bitmap = new BitmapImage();
        bitmap.BeginInit();
        // OnLoad decodes the image during EndInit. DecodePixelWidth 80 decodes the 256-pixel asset
        // at a smaller size for a 24-unit icon, and freezing makes the bitmap immutable and
        // shareable.
        bitmap.CacheOption = BitmapCacheOption.OnLoad;
        bitmap.DecodePixelWidth = 80;
        bitmap.UriSource = new Uri("pack://application:,,,/Assets/Icons/Navigation/" + NavigationIconFileName(page), UriKind.Absolute);
        bitmap.EndInit();
        bitmap.Freeze();

        var image = new Image
        {
            Source = bitmap,
            Width = 24,
            Height = 24,
            Stretch = Stretch.Uniform,
            SnapsToDevicePixels = true,
            UseLayoutRounding = true,
            IsHitTestVisible = false,
            Opacity = 0.82
        };
        RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.HighQuality);
        return image;
    }

    private static string NavigationIconFileName(AppPage page)
    {
        // Pages without a mapping fall back to the status icon, so every page resolves to an
        // existing asset name.
        return page switch
        {
            AppPage.Status => "nav_status_256.png",
            AppPage.Vault => "nav_vault_256.png",
            AppPage.Policy => "nav_policy_256.png",
            AppPage.Presence => "nav_presence_256.png",
            AppPage.SuperHide => "nav_super_hide_256.png",
            AppPage.SuperShred => "nav_super_shred_256.png",
            AppPage.Recovery => "nav_recovery_256.png",
            AppPage.Logs => "nav_logs_256.png",
            AppPage.Settings => "nav_settings_256.png",
            AppPage.About => "nav_about_256.png",
            _ => "nav_status_256.png"
        };
    }

    private static SolidColorBrush CreateBrush(byte r, byte g, byte b)
    {
        return new SolidColorBrush(Color.FromRgb(r, g, b));
    }

    private void ConfigureVaultCarousel()
    {
        // Every three seconds, a tick advances to the next vault and reloads status, but only on
        // the Status page, when the carousel is not paused and when there are at least two vaults
        // to rotate through.
        _vaultCarouselTimer.Interval = TimeSpan.FromSeconds(3);
        _vaultCarouselTimer.Tick += async (_, _) =>
        {
            if (_currentPage != AppPage.Status || _isVaultCarouselPaused)
            {
                return;
            }

            if (CurrentVaults().Count <= 1)
            {
                return;
            }

            // Moves the selection one vault forward before status is reloaded for the new
            // selection.
            SelectAdjacentVault(1);
            await LoadStatusAsync(null);
        };
        _vaultCarouselTimer.Start();
    }

    private void RenderVaultPage()
    {
        SetPageHeader("Vault.Title", "Vault.Subtitle");
        ContentPanel.Children.Add(CreateVaultWorkspace());
    }

    /// <summary>
    /// Refreshes status and protection policy, then renders once against a stable window state.
    /// </summary>
    private async Task RefreshVaultStatusAndPolicySnapshotAndRenderAsync(AppPage page)
    {
        // The status query starts before the policy refresh is awaited, so the two overlap.
        // Rendering waits for both, then happens only if the status result was current and the
        // user is still on the page that asked for it.
        Task<bool> statusTask = RefreshVaultStatusSnapshotAsync();
        await RefreshProtectionPolicySnapshotAsync();
        if (await statusTask && _currentPage == page)
        {
            RenderCurrentPage();
        }
    }

    /// <summary>
    /// Refreshes service-backed fields and repaints the visible shell only when a full
    /// vault form is not actively being edited.
    /// </summary>
    private async Task RefreshVaultStatusSnapshotAndRenderAsync()
    {
        // Rendering needs a current status result, a visible window, and the Status or Vault page
        // being shown.
        bool shouldRender = await RefreshVaultStatusSnapshotAsync()
            && IsVisible
            && _currentPage is AppPage.Status or AppPage.Vault;

        // On the Vault page, a vault creation in progress blocks the repaint so the form being
        // filled in is not rebuilt.
        if (shouldRender && (_currentPage != AppPage.Vault || !_isCreatingVault))
        {
            RenderCurrentPage();
        }
    }

    /// <summary>
    /// Updates status fields observed by tray actions without replacing the visible form.
    /// Returns whether the observation is still current enough to affect this window.
    /// </summary>
    private async Task<bool> RefreshVaultStatusSnapshotAsync()
    {
        // While a preview capture is requested, no query is made and false tells callers not to
        // render.
        if (IsPreviewCaptureRequested())
        {
            return false;
        }

        VaultStatusQueryResult result = await _vaultStatusQueryService.QueryAsync();
        // A result the query service no longer considers current is discarded without touching
        // state, so an older reply cannot overwrite a newer one.
        if (!_vaultStatusQueryService.IsCurrent(result))
        {
            return false;
        }

        _vaultStatusAvailable = result.IsAvailable;
        if (result.IsAvailable)
        {
            // An available result copies every payload entry into app state, key by key.
            foreach (KeyValuePair<string, string> item in result.Payload)
            {
                _appState.Set(item.Key, item.Value);
            }
        }
        else
        {
            // When the service is unavailable, only the health and advice fields are taken from
            // the payload; other state keeps its previous values.
            _appState.TrySetFromPayload(result.Payload, "serviceHealth", "serviceHealth");
            _appState.TrySetFromPayload(result.Payload, "serviceAdvice", "serviceAdvice");
        }

        // Runs after either branch, so displayed state text follows whatever state was just
        // updated.
        ApplyLocalizedStateText();
        return true;
    }

    private List<VaultItem> CurrentVaults()
    {
        // The vault list is parsed again from the stored JSON on each call, and
        // EnsureSelectedVault runs against that fresh list before it is returned.
        List<VaultItem> vaults = VaultListParser.Parse(Value("vaultListJson")).ToList();
        EnsureSelectedVault(vaults);
        return vaults;
    }
}
