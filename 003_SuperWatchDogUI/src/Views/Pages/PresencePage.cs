using System.Text.Json;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using SuperWatchDog.Licensing;
using SuperWatchDog.Shared.Ipc;
using SuperWatchDog.UI.Services;
using SuperWatchDog.UI.Services.Licensing;

namespace SuperWatchDog.UI.Views.Pages;

/// <summary>
/// The smart triggers: trusted USB and Bluetooth devices, the manual hotkey, the camera with its
/// gesture, and idle time, under the presence agent's state. Saved settings go to MainWindow the
/// way PolicyPage hands over protection actions.
/// </summary>
internal sealed class PresencePage : UserControl, IUnsavedChangesPage
{
    private const string DefaultHotkey = "Ctrl + Alt + K";

    private readonly IIpcClient _ipcClient;
    private readonly I18nService _i18n;
    private readonly PresenceMonitorService _presenceMonitor;
    private readonly FeatureGate _featureGate;
    private readonly DeviceEnumerationService _deviceEnumeration = new();
    private readonly VisionAgentIpcClient _visionAgent = new();
    private readonly VisionPreviewSharedMemoryReader _previewReader = new();
    private readonly DispatcherTimer _previewTimer = new() { Interval = TimeSpan.FromMilliseconds(150) };
    private readonly TextBlock _agentStateText = DialogUi.CreateTitle(string.Empty);
    private readonly TextBlock _agentDetailText = DialogUi.CreateMutedText(string.Empty);
    private readonly StackPanel _editor = new() { IsEnabled = false };
    private readonly CheckBox _usbBox;
    private readonly CheckBox _bluetoothBox;
    private readonly CheckBox _manualBox;
    private readonly CheckBox _cameraBox;
    private readonly CheckBox _gestureBox;
    private readonly CheckBox _idleBox;
    private readonly StackPanel _usbList = new();
    private readonly StackPanel _bluetoothList = new();
    private readonly TextBox _hotkeyBox = new();
    private readonly ComboBox _cameraComboBox = new() { Width = 260, Height = 32, VerticalContentAlignment = VerticalAlignment.Center };
    private readonly TextBlock _cameraStatusText = DialogUi.CreateMutedText(string.Empty);
    private readonly Image _previewImage = new() { Stretch = Stretch.Uniform };
    private readonly Border _previewBorder;
    private readonly Button _previewButton;
    private readonly Button _saveButton;
    private readonly TextBlock _noticeText = DialogUi.CreateMutedText(string.Empty);
    private Dictionary<string, string> _settings = new(StringComparer.OrdinalIgnoreCase);
    private List<TrustedDeviceItem> _usbDevices = [];
    private List<TrustedDeviceItem> _bluetoothDevices = [];
    private string _cameraDevice = string.Empty;
    private string _savedFingerprint = string.Empty;
    private bool _isApplying;
    private bool _isSaving;
    private bool _isReadingFrame;

    public PresencePage(IIpcClient ipcClient, I18nService i18n, PresenceMonitorService presenceMonitor, FeatureGate featureGate)
    {
        _ipcClient = ipcClient;
        _i18n = i18n;
        _presenceMonitor = presenceMonitor;
        _featureGate = featureGate;
        DialogUi.ApplyPageLayout(this);
        Height = 586;

        // Turning a trigger off is never gated, so a trigger kept from an earlier licence can
        // always be switched off.
        _usbBox = CreateTriggerBox("UnifiedDetection.USB.Short", null);
        _bluetoothBox = CreateTriggerBox("UnifiedDetection.Bluetooth.Short", () => Ensure(LicenseFeature.BluetoothTrigger));
        _manualBox = CreateTriggerBox("UnifiedDetection.Manual.Short", null);
        _cameraBox = CreateTriggerBox("UnifiedDetection.Camera.Short", () => Ensure(LicenseFeature.PresenceDetection));
        _gestureBox = CreateTriggerBox("UnifiedDetection.Gesture.Short", () => Ensure(LicenseFeature.PresenceDetection) && Ensure(LicenseFeature.GestureTrigger));
        _idleBox = CreateTriggerBox("UnifiedDetection.Idle.Short", () => Ensure(LicenseFeature.PresenceDetection));

        var guideButton = DialogUi.CreateButton(Text("Presence.TriggerGuide.Title"), "SwdButtonSecondaryStyle");
        guideButton.Click += (_, _) => new TriggerMethodGuideDialog(Window.GetWindow(this), Text).ShowDialog();
        var agentText = new StackPanel();
        agentText.Children.Add(_agentStateText);
        agentText.Children.Add(_agentDetailText);
        var agent = new DockPanel();
        DockPanel.SetDock(guideButton, Dock.Right);
        agent.Children.Add(guideButton);
        agent.Children.Add(agentText);

        DialogUi.StyleTextBox(_hotkeyBox);
        _hotkeyBox.IsReadOnly = true;
        _hotkeyBox.Width = 220;
        _hotkeyBox.Margin = new Thickness(10, 0, 0, 0);
        _hotkeyBox.PreviewKeyDown += HotkeyBox_OnPreviewKeyDown;
        var hotkeyRow = new StackPanel { Orientation = Orientation.Horizontal };
        hotkeyRow.Children.Add(DialogUi.CreateMutedText(Text("Presence.Manual.Hotkey")));
        hotkeyRow.Children.Add(_hotkeyBox);

        _cameraComboBox.SelectionChanged += CameraComboBox_OnSelectionChanged;
        _previewButton = DialogUi.CreateButton(Text("Presence.Camera.Preview.Start"), "SwdButtonSecondaryStyle");
        _previewButton.Click += PreviewButton_OnClick;
        var helpButton = DialogUi.CreateButton(Text("Presence.VisionHelp.Title"), "SwdButtonSecondaryStyle");
        helpButton.Click += (_, _) => new VisionDetectionHelpDialog(Window.GetWindow(this), Text).ShowDialog();
        var cameraRow = new StackPanel { Orientation = Orientation.Horizontal };
        cameraRow.Children.Add(_cameraComboBox);
        cameraRow.Children.Add(_previewButton);
        cameraRow.Children.Add(helpButton);
        _previewBorder = new Border { Width = 320, Height = 180, Background = Brushes.Black, HorizontalAlignment = HorizontalAlignment.Left, Visibility = Visibility.Collapsed, Child = _previewImage };
        _previewTimer.Tick += PreviewTimer_OnTick;

        _editor.Children.Add(CreateTriggerCard(_usbBox, "Presence.TriggerGuide.Usb.Detail", CreateDeviceEditor(false)));
        _editor.Children.Add(CreateTriggerCard(_bluetoothBox, "Presence.TriggerGuide.Bluetooth.Detail", CreateDeviceEditor(true)));
        _editor.Children.Add(CreateTriggerCard(_manualBox, "Presence.TriggerGuide.Manual.Detail", hotkeyRow));
        _editor.Children.Add(CreateTriggerCard(_cameraBox, "Presence.TriggerGuide.Camera.Detail", cameraRow, _cameraStatusText, _previewBorder,
            _gestureBox, DialogUi.CreateMutedText(Text("Presence.TriggerGuide.Gesture.Detail"))));
        _editor.Children.Add(CreateTriggerCard(_idleBox, "Presence.TriggerGuide.Idle.Detail"));
        var pageContent = new StackPanel();
        pageContent.Children.Add(DialogUi.CreateCard(agent));
        pageContent.Children.Add(_editor);

        _saveButton = DialogUi.CreateButton(Text("Common.SaveSettings"), "SwdButtonPrimaryStyle");
        _saveButton.IsEnabled = false;
        _saveButton.Click += async (_, _) => await SaveAsync(true);
        var saveRow = new DockPanel { Margin = new Thickness(0, 10, 0, 0) };
        DockPanel.SetDock(_saveButton, Dock.Right);
        saveRow.Children.Add(_saveButton);
        saveRow.Children.Add(_noticeText);

        var layout = new DockPanel { Height = 574 };
        DockPanel.SetDock(saveRow, Dock.Bottom);
        layout.Children.Add(saveRow);
        layout.Children.Add(new ScrollViewer { Content = pageContent, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        Content = layout;

        Loaded += async (_, _) =>
        {
            _presenceMonitor.SnapshotChanged += PresenceMonitor_OnSnapshotChanged;
            RenderSnapshot(_presenceMonitor.CurrentSnapshot);
            _ = _presenceMonitor.RefreshAsync();
            await LoadAsync();
            await LoadCamerasAsync();
        };
        // The page is built anew on every visit, so it lets go of the monitor and the camera when
        // it leaves.
        Unloaded += async (_, _) =>
        {
            _presenceMonitor.SnapshotChanged -= PresenceMonitor_OnSnapshotChanged;
            await StopPreviewAsync();
            _previewReader.Dispose();
        };
    }

    /// <summary>
    /// Before the settings have loaded there is nothing to save, so the page counts as clean.
    /// </summary>
    bool IUnsavedChangesPage.HasUnsavedChanges => _savedFingerprint.Length > 0 && _savedFingerprint != Fingerprint();

    Task<bool> IUnsavedChangesPage.SaveChangesAsync()
    {
        return SaveAsync(false);
    }

    private async Task LoadAsync()
    {
        var response = await _ipcClient.SendAsync(new IpcRequest { Command = IpcCommands.QueryTriggerSettings });
        if (response.Success)
        {
            ApplySettings(response.Payload);
        }
        else
        {
            _noticeText.Text = MessageFromResponse(response);
        }
    }

    /// <summary>
    /// Missing keys take the defaults the rest of the program reads them with: USB and the manual
    /// hotkey on, the others off.
    /// </summary>
    private void ApplySettings(Dictionary<string, string> payload)
    {
        _isApplying = true;
        _settings = new Dictionary<string, string>(payload, StringComparer.OrdinalIgnoreCase);
        _usbBox.IsChecked = Flag("triggers.usb.enabled", true);
        _usbDevices = TrustedDeviceSerializer.ParseDevices(Value("triggers.usb.devices", string.Empty), string.Empty, "usb");
        _bluetoothBox.IsChecked = Flag("triggers.bluetooth.enabled", false);
        _bluetoothDevices = TrustedDeviceSerializer.ParseDevices(Value("triggers.bluetooth.devices", string.Empty), string.Empty, "bluetooth");
        _manualBox.IsChecked = Flag("triggers.manual.enabled", true);
        _hotkeyBox.Text = Value("triggers.manual.hotkey", DefaultHotkey);
        _cameraBox.IsChecked = Flag("triggers.camera.enabled", false);
        _cameraDevice = Value("triggers.camera.device", string.Empty);
        _gestureBox.IsChecked = Flag("triggers.gesture.enabled", false);
        _idleBox.IsChecked = Flag("triggers.idle.enabled", false);
        _isApplying = false;
        RenderDevices(false);
        RenderDevices(true);
        _savedFingerprint = Fingerprint();
        _editor.IsEnabled = true;
        _saveButton.IsEnabled = true;
        _noticeText.Text = string.Empty;
    }

    /// <summary>
    /// Keys the page does not edit go back as the service sent them.
    /// </summary>
    private Dictionary<string, string> BuildPayload()
    {
        return new Dictionary<string, string>(_settings, StringComparer.OrdinalIgnoreCase)
        {
            ["triggers.usb.enabled"] = Bool(_usbBox),
            ["triggers.usb.devices"] = TrustedDeviceSerializer.SerializeDevices(_usbDevices),
            ["triggers.bluetooth.enabled"] = Bool(_bluetoothBox),
            ["triggers.bluetooth.devices"] = TrustedDeviceSerializer.SerializeDevices(_bluetoothDevices),
            ["triggers.manual.enabled"] = Bool(_manualBox),
            ["triggers.manual.hotkey"] = _hotkeyBox.Text,
            ["triggers.camera.enabled"] = Bool(_cameraBox),
            ["triggers.camera.device"] = _cameraDevice,
            ["triggers.idle.enabled"] = Bool(_idleBox),
            ["triggers.gesture.enabled"] = Bool(_gestureBox)
        };
    }

    private string Fingerprint()
    {
        return string.Join("|", BuildPayload().OrderBy(item => item.Key, StringComparer.Ordinal).Select(item => item.Key + "=" + item.Value));
    }

    private async Task<bool> SaveAsync(bool showSuccess)
    {
        // A second click, or the unsaved-changes prompt during a save, does not start another one.
        if (_isSaving)
        {
            return false;
        }

        _isSaving = true;
        _saveButton.IsEnabled = false;
        try
        {
            var response = await _ipcClient.SendAsync(new IpcRequest { Command = IpcCommands.UpdateTriggerSettings, Payload = BuildPayload() });
            var message = MessageFromResponse(response);
            var warn = !response.Success;
            if (response.Success)
            {
                ApplySettings(response.Payload);
                // MainWindow keeps the merged policy snapshot and owns the global hotkey; both
                // take what the service stored.
                if (Window.GetWindow(this) is MainWindow mainWindow)
                {
                    mainWindow.ApplyTriggerSettingsPayloadFromUi(response.Payload);
                    var hotkey = await mainWindow.RegisterProtectionHotkeyAsync(Value("triggers.manual.hotkey", DefaultHotkey), Flag("triggers.manual.enabled", true));
                    if (!hotkey.Success)
                    {
                        message = _i18n.GetString(hotkey.MessageKey, hotkey.Message);
                        warn = true;
                    }
                }
                _ = _presenceMonitor.RefreshAsync();
            }
            if (showSuccess || warn)
            {
                SwdMessageDialog.Show(Window.GetWindow(this), message, Text("Presence.Title"), MessageBoxButton.OK,
                    warn ? MessageBoxImage.Warning : MessageBoxImage.Information);
            }
            return response.Success;
        }
        finally
        {
            _isSaving = false;
            _saveButton.IsEnabled = true;
        }
    }

    private CheckBox CreateTriggerBox(string textKey, Func<bool>? gate)
    {
        var box = new CheckBox
        {
            Content = Text(textKey),
            FontSize = 14,
            FontWeight = FontWeights.SemiBold,
            Foreground = DialogUi.TextBrush,
            VerticalContentAlignment = VerticalAlignment.Center
        };
        box.Checked += (_, _) =>
        {
            if (!_isApplying && gate is not null && !gate())
            {
                box.IsChecked = false;
            }
        };
        return box;
    }

    private Border CreateTriggerCard(CheckBox box, string hintKey, params UIElement[] content)
    {
        var stack = new StackPanel();
        stack.Children.Add(box);
        stack.Children.Add(DialogUi.CreateMutedText(Text(hintKey)));
        foreach (var element in content)
        {
            ((FrameworkElement)element).Margin = new Thickness(0, 8, 0, 0);
            stack.Children.Add(element);
        }
        var card = DialogUi.CreateCard(stack);
        card.Margin = new Thickness(0, 10, 0, 0);
        return card;
    }

    private UIElement CreateDeviceEditor(bool bluetooth)
    {
        var addButton = DialogUi.CreateButton(Text("Presence.Device.Add"), "SwdButtonSecondaryStyle");
        addButton.Margin = new Thickness(0, 4, 0, 0);
        addButton.HorizontalAlignment = HorizontalAlignment.Left;
        addButton.Click += async (_, _) => await ShowDevicePickerAsync(addButton, bluetooth);
        var panel = new StackPanel();
        panel.Children.Add(bluetooth ? _bluetoothList : _usbList);
        panel.Children.Add(addButton);
        return panel;
    }

    /// <summary>
    /// The Free edition trusts one device, counted over USB and Bluetooth together.
    /// </summary>
    private async Task ShowDevicePickerAsync(Button button, bool bluetooth)
    {
        if ((bluetooth && !Ensure(LicenseFeature.BluetoothTrigger))
            || (_usbDevices.Count + _bluetoothDevices.Count > 0 && !Ensure(LicenseFeature.MultiTrustedDevice)))
        {
            return;
        }

        var labels = CategoryLabels();
        var connected = Text(bluetooth ? "Presence.Device.Paired" : "Presence.Device.Connected");
        var offline = Text("Presence.Device.Offline");
        // Enumeration walks every device Windows knows, so it stays off the UI thread.
        var found = await Task.Run(() => bluetooth
            ? _deviceEnumeration.EnumerateBluetoothDevices(connected, offline, labels)
            : _deviceEnumeration.EnumerateUsbDevices(connected, labels));
        var devices = bluetooth ? _bluetoothDevices : _usbDevices;
        var menu = DialogUi.CreateMenu();
        foreach (var device in found.Where(item => !devices.Any(trusted => string.Equals(trusted.Id, item.Id, StringComparison.OrdinalIgnoreCase))))
        {
            var item = DialogUi.CreateMenuItem($"{device.Name} · {device.Category} · {device.PickerSecondaryText}");
            item.Click += (_, _) =>
            {
                devices.Add(device);
                RenderDevices(bluetooth);
            };
            menu.Items.Add(item);
        }
        if (menu.Items.Count == 0)
        {
            menu.Items.Add(new MenuItem { Header = Text("Presence.Device.NoneFound"), IsEnabled = false });
        }
        menu.PlacementTarget = button;
        menu.IsOpen = true;
    }

    private void RenderDevices(bool bluetooth)
    {
        var list = bluetooth ? _bluetoothList : _usbList;
        var devices = bluetooth ? _bluetoothDevices : _usbDevices;
        list.Children.Clear();
        if (devices.Count == 0)
        {
            list.Children.Add(DialogUi.CreateMutedText(Text("Presence.Device.None")));
        }
        foreach (var device in devices)
        {
            var removeButton = DialogUi.CreateButton(Text("Common.Remove"), "SwdButtonSecondaryStyle");
            removeButton.Click += (_, _) =>
            {
                devices.Remove(device);
                RenderDevices(bluetooth);
            };
            var name = DialogUi.CreateTitle(device.Name);
            name.VerticalAlignment = VerticalAlignment.Center;
            var row = new DockPanel { Margin = new Thickness(0, 0, 0, 6) };
            DockPanel.SetDock(removeButton, Dock.Right);
            row.Children.Add(removeButton);
            row.Children.Add(name);
            list.Children.Add(row);
        }
    }

    private DeviceCategoryLabels CategoryLabels()
    {
        return new DeviceCategoryLabels(
            Text("Presence.Device.Category.UsbStorage"),
            Text("Presence.Device.Category.UsbInput"),
            Text("Presence.Device.Category.UsbMedia"),
            Text("Presence.Device.Category.UsbNetwork"),
            Text("Presence.Device.Category.UsbSecurity"),
            Text("Presence.Device.Category.Other"),
            Text("Presence.Device.UsbFallbackName"),
            Text("Presence.Device.Category.BluetoothAudio"),
            Text("Presence.Device.Category.BluetoothInput"),
            Text("Presence.Device.Category.Other"),
            Text("Presence.Device.BluetoothFallbackName"));
    }

    /// <summary>
    /// The pressed combination is written the way GlobalHotkeyService reads it, e.g.
    /// "Ctrl + Alt + K". Keys without a modifier pass on, so Tab still moves the focus.
    /// </summary>
    private void HotkeyBox_OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        var modifiers = Keyboard.Modifiers;
        if (modifiers == ModifierKeys.None
            || key is Key.LeftCtrl or Key.RightCtrl or Key.LeftAlt or Key.RightAlt or Key.LeftShift or Key.RightShift or Key.LWin or Key.RWin)
        {
            return;
        }

        e.Handled = true;
        var parts = new List<string>();
        if (modifiers.HasFlag(ModifierKeys.Control))
        {
            parts.Add("Ctrl");
        }
        if (modifiers.HasFlag(ModifierKeys.Alt))
        {
            parts.Add("Alt");
        }
        if (modifiers.HasFlag(ModifierKeys.Shift))
        {
            parts.Add("Shift");
        }
        if (modifiers.HasFlag(ModifierKeys.Windows))
        {
            parts.Add("Win");
        }
        parts.Add(key.ToString());
        _hotkeyBox.Text = string.Join(" + ", parts);
    }

    /// <summary>
    /// A saved camera the agent does not list now stays selectable under its stored id.
    /// </summary>
    private async Task LoadCamerasAsync()
    {
        var list = await TryAgentAsync(() => _visionAgent.ListCameraDevicesAsync());
        _isApplying = true;
        _cameraComboBox.Items.Clear();
        foreach (var device in list?.Devices ?? [])
        {
            _cameraComboBox.Items.Add(new ComboBoxItem { Content = device.FriendlyName, Tag = device.SymbolicLink });
        }
        if (_cameraDevice.Length > 0 && !_cameraComboBox.Items.OfType<ComboBoxItem>().Any(item => Equals(item.Tag, _cameraDevice)))
        {
            _cameraComboBox.Items.Add(new ComboBoxItem { Content = _cameraDevice, Tag = _cameraDevice });
        }
        _cameraComboBox.SelectedItem = _cameraComboBox.Items.OfType<ComboBoxItem>().FirstOrDefault(item => Equals(item.Tag, _cameraDevice));
        _isApplying = false;
        _cameraStatusText.Text = list is { Success: true } ? string.Empty : AgentFailureText(list?.MessageKey, list?.MessageArgs, list?.FallbackZhCN);
    }

    /// <summary>
    /// The agent switches at once, so the preview shows the chosen camera before it is saved.
    /// </summary>
    private async void CameraComboBox_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_isApplying || _cameraComboBox.SelectedItem is not ComboBoxItem { Tag: string symbolicLink })
        {
            return;
        }

        _cameraDevice = symbolicLink;
        var result = await TryAgentAsync(() => _visionAgent.SelectCameraDeviceAsync(symbolicLink));
        _cameraStatusText.Text = result is { Success: true } ? string.Empty : AgentFailureText(result?.MessageKey, result?.MessageArgs, result?.FallbackZhCN);
    }

    private async void PreviewButton_OnClick(object sender, RoutedEventArgs e)
    {
        if (_previewTimer.IsEnabled)
        {
            await StopPreviewAsync();
            return;
        }

        var result = await TryAgentAsync(() => _visionAgent.StartPreviewAsync());
        if (result is not { Success: true })
        {
            _cameraStatusText.Text = AgentFailureText(result?.MessageKey, result?.MessageArgs, result?.FallbackZhCN);
            return;
        }

        _cameraStatusText.Text = string.Empty;
        _previewBorder.Visibility = Visibility.Visible;
        _previewButton.Content = Text("Presence.Camera.Preview.Stop");
        _previewTimer.Start();
    }

    private async Task StopPreviewAsync()
    {
        if (!_previewTimer.IsEnabled)
        {
            return;
        }

        _previewTimer.Stop();
        _previewImage.Source = null;
        _previewBorder.Visibility = Visibility.Collapsed;
        _previewButton.Content = Text("Presence.Camera.Preview.Start");
        await TryAgentAsync(() => _visionAgent.StopPreviewAsync());
    }

    /// <summary>
    /// Frames come from the agent's shared memory; when that cannot be read, the frame is asked
    /// for over the agent's pipe. A null frame means nothing new since the last tick.
    /// </summary>
    private async void PreviewTimer_OnTick(object? sender, EventArgs e)
    {
        if (_isReadingFrame)
        {
            return;
        }

        _isReadingFrame = true;
        VisionPreviewFrame? frame = _previewReader.Read();
        if (frame is { Success: false })
        {
            frame = await TryAgentAsync(() => _visionAgent.QueryPreviewFrameAsync());
        }
        _isReadingFrame = false;
        if (_previewTimer.IsEnabled && frame is { Success: true, Width: > 0, Height: > 0 } && frame.Data.Length >= frame.Stride * frame.Height)
        {
            _previewImage.Source = BitmapSource.Create(frame.Width, frame.Height, 96, 96, PixelFormats.Rgb24, null, frame.Data, frame.Stride);
        }
    }

    /// <summary>
    /// The agent is a program of its own that may be missing, busy or slow; when it cannot be
    /// reached or its reply cannot be read, the result is null and the page shows no answer.
    /// </summary>
    private static async Task<T?> TryAgentAsync<T>(Func<Task<T>> call) where T : class
    {
        try
        {
            return await call();
        }
        catch (Exception exception) when (exception is TimeoutException or IOException or UnauthorizedAccessException or OperationCanceledException or JsonException or InvalidOperationException)
        {
            return null;
        }
    }

    private string AgentFailureText(string? messageKey, IReadOnlyDictionary<string, string>? messageArgs, string? fallbackZhCN)
    {
        return string.IsNullOrEmpty(messageKey)
            ? Text("VisionAgent.Ipc.NoResponse")
            : _i18n.MessageFromResponse(messageKey, messageArgs ?? new Dictionary<string, string>(), fallbackZhCN ?? string.Empty);
    }

    /// <summary>
    /// The monitor may report from any thread.
    /// </summary>
    private void PresenceMonitor_OnSnapshotChanged(PresenceMonitorSnapshot snapshot)
    {
        Dispatcher.InvokeAsync(() => RenderSnapshot(snapshot));
    }

    private void RenderSnapshot(PresenceMonitorSnapshot snapshot)
    {
        _agentStateText.Text = _i18n.Format("Presence.Agent.State", new Dictionary<string, string> { ["state"] = snapshot.StateText });
        _agentDetailText.Text = snapshot.Detail;
    }

    private bool Ensure(LicenseFeature feature)
    {
        return _featureGate.EnsureFeature(feature, Window.GetWindow(this));
    }

    /// <summary>
    /// Only "true" in any case or "1" is on; the fallback applies only to a missing key.
    /// </summary>
    private bool Flag(string key, bool fallback)
    {
        return _settings.TryGetValue(key, out var value)
            ? string.Equals(value, "true", StringComparison.OrdinalIgnoreCase) || value == "1"
            : fallback;
    }

    private string Value(string key, string fallback)
    {
        return _settings.TryGetValue(key, out var value) && !string.IsNullOrWhiteSpace(value) ? value : fallback;
    }

    private static string Bool(CheckBox box)
    {
        return box.IsChecked == true ? "true" : "false";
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
