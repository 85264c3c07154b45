using System.Windows.Controls;
using Microsoft.Win32;
using SuperWatchDog.Licensing;
using SuperWatchDog.Shared.Ipc;
using SuperWatchDog.UI.Services;
using SuperWatchDog.UI.Services.Licensing;

namespace SuperWatchDog.UI.Views.Pages;

/// <summary>
/// The SuperHide settings: the applications whose windows protection hides, and the folders and
/// files it disguises as system items. Hiding can also be run and undone here by hand.
/// </summary>
internal sealed class SuperHidePage : UserControl
{
    /// <summary>
    /// SuperHide setting holding the disguise targets in FileDisguiseTargetCodec's text form.
    /// </summary>
    private const string DisguiseTargetsKey = "superHide.disguiseTargets";

    private readonly IIpcClient _ipcClient;
    private readonly I18nService _i18n;
    private readonly SuperHideWindowService _superHideWindowService;
    private readonly FeatureGate _featureGate;
    private readonly IReadOnlyList<FileDisguiseTemplate> _templates;
    private readonly TabControl _tabs = new() { Margin = new Thickness(0, 10, 0, 10) };
    private readonly TabItem _disguiseTab;
    private readonly TextBlock _automaticText = DialogUi.CreateMutedText(string.Empty);
    private readonly TextBox _processNamesBox = new();
    private readonly TextBlock _windowResultText = DialogUi.CreateMutedText(string.Empty);
    private readonly StackPanel _targetList = new();
    private readonly TextBlock _noticeText = DialogUi.CreateMutedText(string.Empty);
    private readonly Button _saveButton;
    private Dictionary<string, string> _settings = new(StringComparer.OrdinalIgnoreCase);
    private List<FileDisguiseTargetState> _targets = [];
    private bool? _previewAutomaticStatus;

    public SuperHidePage(IIpcClient ipcClient, I18nService i18n, SuperHideWindowService superHideWindowService, FeatureGate featureGate)
    {
        _ipcClient = ipcClient;
        _i18n = i18n;
        _superHideWindowService = superHideWindowService;
        _featureGate = featureGate;
        DialogUi.ApplyPageLayout(this);
        Height = 586;

        // A folder disguised with a shell class id shows that class's own icon, so none is set.
        _templates =
        [
            new FileDisguiseTemplate("recycleBin", Text("SuperHide.Disguise.Template.RecycleBin"), "{645FF040-5081-101B-9F08-00AA002F954E}", string.Empty),
            new FileDisguiseTemplate("controlPanel", Text("SuperHide.Disguise.Template.ControlPanel"), "{21EC2020-3AEA-1069-A2DD-08002B30309D}", string.Empty)
        ];

        var automatic = new StackPanel();
        automatic.Children.Add(DialogUi.CreateTitle(Text("SuperHide.Automatic.Title")));
        automatic.Children.Add(_automaticText);

        DialogUi.StyleTextBox(_processNamesBox);
        _processNamesBox.AcceptsReturn = true;
        _processNamesBox.Height = 220;
        _processNamesBox.VerticalContentAlignment = VerticalAlignment.Top;
        _processNamesBox.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        _processNamesBox.Margin = new Thickness(0, 8, 0, 10);
        var hideButton = DialogUi.CreateButton(Text("SuperHide.Window.HideNow"), "SwdButtonAccentOutlineStyle");
        hideButton.Margin = new Thickness(0);
        hideButton.Click += HideButton_OnClick;
        var restoreButton = DialogUi.CreateButton(Text("SuperHide.Window.Restore"), "SwdButtonSecondaryStyle");
        restoreButton.Click += RestoreButton_OnClick;
        _windowResultText.Margin = new Thickness(12, 0, 0, 0);
        var windowButtons = new StackPanel { Orientation = Orientation.Horizontal };
        windowButtons.Children.Add(hideButton);
        windowButtons.Children.Add(restoreButton);
        windowButtons.Children.Add(_windowResultText);
        var windows = new StackPanel { Margin = new Thickness(4, 10, 4, 0) };
        windows.Children.Add(DialogUi.CreateMutedText(Text("SuperHide.Windows.Hint")));
        windows.Children.Add(_processNamesBox);
        windows.Children.Add(windowButtons);

        var addFolderButton = DialogUi.CreateButton(Text("SuperHide.Disguise.AddFolder"), "SwdButtonSecondaryStyle");
        addFolderButton.Margin = new Thickness(0);
        addFolderButton.Click += (_, _) => AddTarget(new OpenFolderDialog(), "folder");
        var addFileButton = DialogUi.CreateButton(Text("SuperHide.Disguise.AddFile"), "SwdButtonSecondaryStyle");
        addFileButton.Click += (_, _) => AddTarget(new OpenFileDialog(), "file");
        var disguiseButtons = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 10, 0, 0) };
        disguiseButtons.Children.Add(addFolderButton);
        disguiseButtons.Children.Add(addFileButton);
        var disguise = new DockPanel { Margin = new Thickness(4, 10, 4, 0) };
        var disguiseHint = DialogUi.CreateMutedText(Text("SuperHide.Disguise.Hint"));
        DockPanel.SetDock(disguiseHint, Dock.Top);
        DockPanel.SetDock(disguiseButtons, Dock.Bottom);
        disguise.Children.Add(disguiseHint);
        disguise.Children.Add(disguiseButtons);
        disguise.Children.Add(new ScrollViewer { Content = _targetList, Margin = new Thickness(0, 8, 0, 0), VerticalScrollBarVisibility = ScrollBarVisibility.Auto });

        _tabs.Items.Add(new TabItem { Header = Text("SuperHide.Tab.Windows"), Content = windows });
        _disguiseTab = new TabItem { Header = Text("SuperHide.Tab.Disguise"), Content = disguise };
        _tabs.Items.Add(_disguiseTab);

        _saveButton = DialogUi.CreateButton(Text("Common.SaveSettings"), "SwdButtonPrimaryStyle");
        _saveButton.IsEnabled = false;
        _saveButton.Click += async (_, _) => await SaveAsync(true);
        var saveRow = new DockPanel();
        DockPanel.SetDock(_saveButton, Dock.Right);
        saveRow.Children.Add(_saveButton);
        saveRow.Children.Add(_noticeText);

        var layout = new DockPanel { Height = 574 };
        var automaticCard = DialogUi.CreateCard(automatic);
        DockPanel.SetDock(automaticCard, Dock.Top);
        DockPanel.SetDock(saveRow, Dock.Bottom);
        layout.Children.Add(automaticCard);
        layout.Children.Add(saveRow);
        layout.Children.Add(_tabs);
        Content = layout;

        Loaded += async (_, _) => await LoadAsync();
    }

    public void SelectDisguiseTabForPreview()
    {
        _tabs.SelectedItem = _disguiseTab;
    }

    /// <summary>
    /// Kept over the loaded value, since the page loads only after preview capture has set this.
    /// </summary>
    public void SetAutomaticProtectionStatusForPreview(bool enabled)
    {
        _previewAutomaticStatus = enabled;
        RenderAutomaticStatus(enabled);
    }

    private async Task LoadAsync()
    {
        var superHideTask = _ipcClient.SendAsync(new IpcRequest { Command = IpcCommands.QuerySuperHide });
        var actionsTask = _ipcClient.SendAsync(new IpcRequest { Command = IpcCommands.QueryProtectionActions });
        await Task.WhenAll(superHideTask, actionsTask);
        var actions = actionsTask.Result;
        // Protection runs SuperHide only when the stored action says so; a missing key is off.
        RenderAutomaticStatus(_previewAutomaticStatus ?? (actions.Success ? Flag(actions.Payload, "actions.runSuperHide") : null));

        var response = superHideTask.Result;
        if (response.Success)
        {
            ApplySettings(response.Payload);
        }
        else
        {
            _noticeText.Text = MessageFromResponse(response);
        }
    }

    private void ApplySettings(Dictionary<string, string> payload)
    {
        _settings = new Dictionary<string, string>(payload, StringComparer.OrdinalIgnoreCase);
        _processNamesBox.Text = Value(SuperHideWindowService.WindowProcessNamesKey).Replace("\n", Environment.NewLine, StringComparison.Ordinal);
        _targets = FileDisguiseTargetCodec.Parse(Value(DisguiseTargetsKey));
        RenderTargets();
        _noticeText.Text = string.Empty;
        _saveButton.IsEnabled = true;
    }

    /// <summary>
    /// Keys the page does not edit go back as the service sent them.
    /// </summary>
    private Dictionary<string, string> BuildPayload()
    {
        return new Dictionary<string, string>(_settings, StringComparer.OrdinalIgnoreCase)
        {
            [SuperHideWindowService.WindowProcessNamesKey] = ProcessNames(),
            [DisguiseTargetsKey] = FileDisguiseTargetCodec.Serialize(_targets)
        };
    }

    private string ProcessNames()
    {
        return string.Join("\n", _processNamesBox.Text.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
    }

    private async Task<bool> SaveAsync(bool showSuccess)
    {
        if (!_featureGate.EnsureFeature(LicenseFeature.SuperHide, Window.GetWindow(this)))
        {
            return false;
        }

        _saveButton.IsEnabled = false;
        var response = await _ipcClient.SendAsync(new IpcRequest { Command = IpcCommands.UpdateSuperHide, Payload = BuildPayload() });
        _saveButton.IsEnabled = true;
        if (response.Success)
        {
            ApplySettings(response.Payload);
        }
        if (showSuccess || !response.Success)
        {
            SwdMessageDialog.Show(Window.GetWindow(this), MessageFromResponse(response), Text("SuperHide.Title"), MessageBoxButton.OK,
                response.Success ? MessageBoxImage.Information : MessageBoxImage.Warning);
        }
        return response.Success;
    }

    private async void HideButton_OnClick(object sender, RoutedEventArgs e)
    {
        if (!_featureGate.EnsureFeature(LicenseFeature.SuperHide, Window.GetWindow(this)))
        {
            return;
        }

        // Hiding reads the saved list from the service, so an edited list is saved first.
        if (ProcessNames() != Value(SuperHideWindowService.WindowProcessNamesKey) && !await SaveAsync(false))
        {
            return;
        }

        var result = await _superHideWindowService.HideConfiguredWindowsAsync();
        _windowResultText.Text = result.Success ? CountText("SuperHide.Window.Hidden", result.HiddenCount) : result.Message;
    }

    /// <summary>
    /// Showing windows again is never gated, so nothing stays hidden after a licence change.
    /// </summary>
    private void RestoreButton_OnClick(object sender, RoutedEventArgs e)
    {
        _windowResultText.Text = CountText("SuperHide.Window.Restored", _superHideWindowService.RestoreHiddenWindows().RestoredCount);
    }

    private void AddTarget(CommonItemDialog dialog, string targetType)
    {
        if (dialog.ShowDialog(Window.GetWindow(this)) != true)
        {
            return;
        }

        var path = dialog is OpenFolderDialog folderDialog ? folderDialog.FolderName : ((OpenFileDialog)dialog).FileName;
        if (_targets.Any(target => string.Equals(target.OriginalPath, path, StringComparison.OrdinalIgnoreCase)))
        {
            return;
        }

        _targets.Add(new FileDisguiseTargetState(Guid.NewGuid().ToString("N"), targetType, path, path, _templates[0].TemplateId, true, "normal", string.Empty));
        RenderTargets();
    }

    /// <summary>
    /// Rows are rebuilt on every add or remove, so the index each row captures stays valid.
    /// </summary>
    private void RenderTargets()
    {
        _targetList.Children.Clear();
        if (_targets.Count == 0)
        {
            _targetList.Children.Add(DialogUi.CreateMutedText(Text("SuperHide.Disguise.Empty")));
        }
        for (var index = 0; index < _targets.Count; index++)
        {
            var itemIndex = index;
            var target = _targets[index];
            var enabledBox = new CheckBox { IsChecked = target.Enabled, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 10, 0) };
            enabledBox.Click += (_, _) => _targets[itemIndex] = _targets[itemIndex] with { Enabled = enabledBox.IsChecked == true };
            var templateBox = new ComboBox
            {
                ItemsSource = _templates,
                DisplayMemberPath = nameof(FileDisguiseTemplate.DisplayName),
                SelectedValuePath = nameof(FileDisguiseTemplate.TemplateId),
                SelectedValue = target.TemplateId,
                Width = 150,
                Height = 30,
                VerticalContentAlignment = VerticalAlignment.Center
            };
            templateBox.SelectionChanged += (_, _) => _targets[itemIndex] = _targets[itemIndex] with { TemplateId = templateBox.SelectedValue as string ?? string.Empty };
            var removeButton = DialogUi.CreateButton(Text("Common.Remove"), "SwdButtonSecondaryStyle");
            removeButton.Click += (_, _) =>
            {
                _targets.RemoveAt(itemIndex);
                RenderTargets();
            };

            var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            text.Children.Add(DialogUi.CreateTitle(target.OriginalPath));
            if (target.LastMessage.Length > 0)
            {
                text.Children.Add(DialogUi.CreateMutedText(target.LastMessage));
            }
            var row = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
            DockPanel.SetDock(enabledBox, Dock.Left);
            DockPanel.SetDock(removeButton, Dock.Right);
            DockPanel.SetDock(templateBox, Dock.Right);
            row.Children.Add(enabledBox);
            row.Children.Add(removeButton);
            row.Children.Add(templateBox);
            row.Children.Add(text);
            _targetList.Children.Add(row);
        }
    }

    private void RenderAutomaticStatus(bool? enabled)
    {
        _automaticText.Text = enabled switch
        {
            true => Text("SuperHide.Automatic.On"),
            false => Text("SuperHide.Automatic.Off"),
            null => Text("UnifiedProtection.Summary.Unavailable")
        };
    }

    private string CountText(string key, int count)
    {
        return _i18n.Format(key, new Dictionary<string, string> { ["count"] = count.ToString() });
    }

    private string Value(string key)
    {
        return _settings.TryGetValue(key, out var value) ? value : string.Empty;
    }

    private static bool Flag(IReadOnlyDictionary<string, string> payload, string key)
    {
        return payload.TryGetValue(key, out var value)
            && (string.Equals(value, "true", StringComparison.OrdinalIgnoreCase) || value == "1");
    }

    private string MessageFromResponse(IpcResponse response)
    {
        return _i18n.MessageFromResponse(response.MessageKey, response.MessageArgs, response.FallbackZhCN);
    }

    private string Text(string key)
    {
        return _i18n.GetString(key);
    }
}
