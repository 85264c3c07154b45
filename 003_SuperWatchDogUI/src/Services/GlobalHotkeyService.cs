/*
 * Registers one system-wide keyboard shortcut on a WPF window's handle and runs a callback when it
 * fires. Attach stores the callback and hooks the window's message loop once its handle exists.
 * Register must come after that: it parses text such as "Ctrl + Alt + K" into modifier flags and a
 * key, then calls the Win32 RegisterHotKey. Every registration uses the same fixed id, so at most
 * one shortcut is held at a time, and a failed change tries to put the previous one back. Dispose
 * unregisters the shortcut and removes the message hook.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;

namespace SuperWatchDog.UI.Services;

[SuppressMessage("Style", "IDE0060:Remove unused parameter", Justification = "Win32 WndProc signature requires fixed parameters.")]
public sealed class GlobalHotkeyService : IDisposable
{
    /// <summary>
    /// This fixed id is passed to every register and unregister call and checked in WndProc, so a
    /// new shortcut always replaces the old one.
    /// </summary>
    private const int HotkeyId = 0x534457;
    private const int WmHotkey = 0x0312;
    private const uint ModAlt = 0x0001;
    private const uint ModControl = 0x0002;
    private const uint ModShift = 0x0004;
    private const uint ModWin = 0x0008;
    private const string DefaultHotkey = "Ctrl + Alt + K";

    private HwndSource? _source;
    private IntPtr _handle;
    private Func<Task>? _onTriggered;
    /// <summary>
    /// _currentHotkey holds the text of the last successful registration and is kept after
    /// Unregister. _isRegistered says whether that shortcut is currently held.
    /// </summary>
    private string _currentHotkey = DefaultHotkey;
    private bool _isRegistered;

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool RegisterHotKey(IntPtr hWnd, int id, uint fsModifiers, uint vk);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool UnregisterHotKey(IntPtr hWnd, int id);

    public void Attach(Window window, Func<Task> onTriggered)
    {
        _onTriggered = onTriggered;

        // A loaded window already has its handle. Otherwise the hook is added on
        // SourceInitialized, when the handle is first created.
        if (window.IsLoaded)
        {
            AttachToHandle(window);
        }
        else
        {
            window.SourceInitialized += (_, _) => AttachToHandle(window);
        }
    }

    public RegistrationResult Register(string? hotkeyText)
    {
        var hotkey = string.IsNullOrWhiteSpace(hotkeyText) ? DefaultHotkey : hotkeyText;
        // Until Attach has reached a handle, nothing can be registered and the caller gets the
        // WindowNotReady key.
        if (_handle == IntPtr.Zero)
        {
            return new RegistrationResult(false, "The window is not ready, so the hotkey was not registered.", "Policy.Hotkey.WindowNotReady");
        }

        if (!TryParseHotkey(hotkey, out var modifiers, out var key))
        {
            return new RegistrationResult(false, "The hotkey format is invalid. Set it again.", "Policy.Hotkey.Invalid");
        }

        // The comparison is on the raw text with case ignored, so "Ctrl+Alt+K" and "Ctrl + Alt +
        // K" count as different, and the second one re-registers.
        if (_isRegistered && string.Equals(hotkey, _currentHotkey, StringComparison.OrdinalIgnoreCase))
        {
            return new RegistrationResult(true, "The hotkey is active.", "Policy.Hotkey.Registered");
        }

        // The old shortcut's text and state are saved before it is freed. They are needed to
        // restore it if the new registration fails.
        var previousHotkey = _currentHotkey;
        var previousRegistered = _isRegistered;
        // The old shortcut must be freed first, because the new one reuses the same id.
        UnregisterHotKey(_handle, HotkeyId);
        _isRegistered = false;
        var virtualKey = (uint)KeyInterop.VirtualKeyFromKey(key);
        if (!RegisterHotKey(_handle, HotkeyId, modifiers, virtualKey))
        {
            // The error is read right after the failed call, before RestorePreviousHotkey makes
            // another Win32 call that could overwrite the last error.
            var errorCode = Marshal.GetLastWin32Error();
            if (previousRegistered)
            {
                _isRegistered = RestorePreviousHotkey(previousHotkey);
            }
            // Error 1409 is reported as a combination already taken by another app. Any other code
            // is shown as a number.
            var reason = errorCode == 1409 ? "The hotkey is already used by another app. Choose another combination." : $"Failed to register the hotkey. System error code: {errorCode}.";
            return new RegistrationResult(false, reason, errorCode == 1409 ? "Policy.Hotkey.InUse" : "Policy.Hotkey.RegisterFailed");
        }

        _currentHotkey = hotkey;
        _isRegistered = true;
        return new RegistrationResult(true, "The hotkey is active.", "Policy.Hotkey.Registered");
    }

    public void Unregister()
    {
        if (_handle != IntPtr.Zero)
        {
            UnregisterHotKey(_handle, HotkeyId);
        }

        _isRegistered = false;
    }

    public void Dispose()
    {
        Unregister();
        _source?.RemoveHook(WndProc);
    }

    private void AttachToHandle(Window window)
    {
        _handle = new WindowInteropHelper(window).Handle;
        _source = HwndSource.FromHwnd(_handle);
        _source?.AddHook(WndProc);
    }

    public sealed record RegistrationResult(bool Success, string Message, string MessageKey);

    private bool RestorePreviousHotkey(string previousHotkey)
    {
        if (_handle == IntPtr.Zero || !TryParseHotkey(previousHotkey, out var modifiers, out var key))
        {
            return false;
        }

        return RegisterHotKey(_handle, HotkeyId, modifiers, (uint)KeyInterop.VirtualKeyFromKey(key));
    }

    private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        // Only WM_HOTKEY messages that carry this service's id are handled. Setting handled stops
        // later hooks from processing them. The callback's task is started and not awaited.
        if (msg == WmHotkey && wParam.ToInt32() == HotkeyId)
        {
            handled = true;
            _onTriggered?.Invoke();
        }

        return IntPtr.Zero;
    }

    private static bool TryParseHotkey(string value, out uint modifiers, out Key key)
    {
        modifiers = 0;
        key = Key.None;
        // Empty pieces and spaces around '+' are ignored, so "Ctrl++K" and "ctrl + k" both parse
        // to Ctrl and K.
        var parts = value.Split('+', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        foreach (var part in parts)
        {
            if (part.Equals("Ctrl", StringComparison.OrdinalIgnoreCase) || part.Equals("Control", StringComparison.OrdinalIgnoreCase))
            {
                modifiers |= ModControl;
                continue;
            }

            if (part.Equals("Alt", StringComparison.OrdinalIgnoreCase))
            {
                modifiers |= ModAlt;
                continue;
            }

            if (part.Equals("Shift", StringComparison.OrdinalIgnoreCase))
            {
                modifiers |= ModShift;
                continue;
            }

            if (part.Equals("Win", StringComparison.OrdinalIgnoreCase) || part.Equals("Windows", StringComparison.OrdinalIgnoreCase))
            {
                modifiers |= ModWin;
                continue;
            }

            // Any non-modifier part is taken as the key. If several appear, the last one wins. A
            // digit names its key (D1 for 1), since the enum would read it as a numeric value.
            if (!Enum.TryParse(part.All(char.IsAsciiDigit) ? "D" + part : part, true, out key))
            {
                // An unknown name rejects the whole text and the method returns false.
                return false;
            }
        }

        // A key and at least one modifier are both required. "Ctrl + Shift + 1" gives flags 0x0002
        // | 0x0004 = 0x0006 and key D1, while "K" alone or "Ctrl + Alt" fails.
        return key != Key.None && modifiers != 0;
    }
}
