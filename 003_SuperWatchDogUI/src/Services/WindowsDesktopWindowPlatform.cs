/*
 * Finds the visible top-level application windows on the desktop and hides, minimizes or shows
 * them through Win32 user32 and DWM calls. It also has a fallback that asks the Windows shell to
 * minimize everything through its COM automation object. Window capture lists every top-level
 * window and checks each one for visibility, minimized state, cloaking and shell class. Owned
 * windows are folded into their root owner, so a set of dialogs reports a single handle. No state
 * is kept between calls, and the wait methods let callers give asynchronous show requests time to
 * take effect.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace SuperWatchDog.UI.Services;

internal sealed class WindowsDesktopWindowPlatform : IDesktopWindowPlatform
{
    /// <summary>
    /// This is the tool-window extended style bit. Windows that carry it are hidden rather than
    /// minimized.
    /// </summary>
    private const long ExtendedStyleToolWindow = 0x00000080;
    /// <summary>
    /// These are the desktop and taskbar window classes, which are never reported as application
    /// windows. Ordinal comparison means a class name must match exactly, including case.
    /// </summary>
    private static readonly HashSet<string> ShellWindowClasses = new(StringComparer.Ordinal)
    {
        "Progman",
        "WorkerW",
        "Shell_TrayWnd",
        "Shell_SecondaryTrayWnd"
    };

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool EnumWindows(EnumWindowsProc callback, IntPtr parameter);

    [DllImport("user32.dll")]
    private static extern bool IsWindowVisible(IntPtr windowHandle);

    [DllImport("user32.dll")]
    private static extern bool IsIconic(IntPtr windowHandle);

    [DllImport("user32.dll")]
    private static extern bool ShowWindowAsync(IntPtr windowHandle, WindowCommand command);

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(IntPtr windowHandle, out uint processId);

    [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")]
    private static extern IntPtr GetWindowLongPtr(IntPtr windowHandle, WindowLongIndex index);

    [DllImport("user32.dll")]
    private static extern IntPtr GetAncestor(IntPtr windowHandle, GetAncestorFlag flags);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetClassName(
        IntPtr windowHandle,
        StringBuilder className,
        int maximumCount);

    [DllImport("dwmapi.dll")]
    private static extern int DwmGetWindowAttribute(
        IntPtr windowHandle,
        DwmWindowAttribute attribute,
        out int value,
        int valueSize);

    public bool TryRequestShellShowDesktop()
    {
        object? shellApplication = null;
        try
        {
            // The shell object is bound late through its ProgID, so a missing registration returns
            // false instead of failing to load.
            var shellType = Type.GetTypeFromProgID("Shell.Application");
            if (shellType is null)
            {
                return false;
            }

            shellApplication = Activator.CreateInstance(shellType);
            // A true result only means the call was made, not that any window actually minimized.
            // Any exception from creation or invocation becomes false.
            shellType.InvokeMember(
                "MinimizeAll",
                BindingFlags.InvokeMethod,
                binder: null,
                shellApplication,
                args: Array.Empty<object?>());
            return true;
        }
        catch (Exception)
        {
            return false;
        }
        finally
        {
            if (shellApplication is not null &&
                Marshal.IsComObject(shellApplication))
            {
                // Releasing every wrapper reference here keeps the shell object from living until
                // garbage collection, and the finally block does this on failure paths too.
                Marshal.FinalReleaseComObject(shellApplication);
            }
        }
    }

    public DesktopWindowSnapshot CaptureVisibleApplicationWindows(bool includeMinimized = false)
    {
        var enumeratedWindowCount = 0;
        var targets = new HashSet<IntPtr>();
        // The callback always returns true, so enumeration visits every window. The counter
        // includes rejected windows. The set collapses duplicates, so three dialogs owned by one
        // main window yield one handle.
        var enumerationSucceeded = EnumWindows(
            (windowHandle, _) =>
            {
                enumeratedWindowCount += 1;
                var target = NormalizeApplicationWindow(windowHandle, includeMinimized);
                if (target != IntPtr.Zero)
                {
                    targets.Add(target);
                }

                return true;
            },
            IntPtr.Zero);

        return new DesktopWindowSnapshot(
            enumerationSucceeded,
            enumeratedWindowCount,
            targets.ToArray());
    }

    public bool RequestMinimize(IntPtr windowHandle, bool force)
    {
        // An invalid handle yields a style of zero, which falls through to an ordinary minimize.
        var style = GetWindowLongPtr(windowHandle, WindowLongIndex.ExtendedStyle).ToInt64();
        // The asynchronous call posts the request and returns at once, so the window may not have
        // changed state yet.
        return ShowWindowAsync(windowHandle, SelectWindowCommand(style, force));
    }

    /// <summary>
    /// For example, a style of 0x00040080 has bit 0x80 set and gives Hide even when force is true.
    /// A style of 0x00040000 with force gives ForceMinimize.
    /// </summary>
    internal static WindowCommand SelectWindowCommand(long extendedStyle, bool force)
    {
        if ((extendedStyle & ExtendedStyleToolWindow) != 0)
        {
            return WindowCommand.Hide;
        }

        return force ? WindowCommand.ForceMinimize : WindowCommand.Minimize;
    }

    public string ProcessNameOf(IntPtr windowHandle)
    {
        // A zero thread id means the handle no longer names a window, so no process can be
        // resolved.
        if (GetWindowThreadProcessId(windowHandle, out var processId) == 0)
        {
            return string.Empty;
        }

        try
        {
            using var process = Process.GetProcessById((int)processId);
            return process.ProcessName;
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException)
        {
            // The process ended between the window capture and this lookup.
            return string.Empty;
        }
    }

    public bool RequestHide(IntPtr windowHandle)
    {
        return ShowWindowAsync(windowHandle, WindowCommand.Hide);
    }

    public bool RequestShow(IntPtr windowHandle)
    {
        // Shown without activation, so restoring many windows does not pull each to the front.
        return ShowWindowAsync(windowHandle, WindowCommand.ShowNoActivate);
    }

    public void WaitForWindowStateChange()
    {
        // This fixed pause blocks the calling thread to give posted show commands time to apply.
        Thread.Sleep(150);
    }

    public void WaitForDelayedWindowRestore()
    {
        Thread.Sleep(500);
    }

    private static IntPtr NormalizeApplicationWindow(IntPtr windowHandle, bool includeMinimized)
    {
        if (!IsEligibleVisibleWindow(windowHandle, includeMinimized))
        {
            return IntPtr.Zero;
        }

        // A visible dialog owned by a visible main window resolves to the main window. If the
        // owner itself is not eligible, for example because it is minimized and includeMinimized
        // is false, the dialog is kept instead.
        var owner = GetAncestor(windowHandle, GetAncestorFlag.RootOwner);
        if (owner != IntPtr.Zero && IsEligibleVisibleWindow(owner, includeMinimized))
        {
            return owner;
        }

        return windowHandle;
    }

    private static bool IsEligibleVisibleWindow(IntPtr windowHandle, bool includeMinimized)
    {
        // Windows that DWM reports as cloaked pass the visibility check but are not actually
        // shown, so they are excluded.
        if (windowHandle == IntPtr.Zero ||
            !IsWindowVisible(windowHandle) ||
            (!includeMinimized && IsIconic(windowHandle)) ||
            IsWindowCloaked(windowHandle))
        {
            return false;
        }

        return !ShellWindowClasses.Contains(GetWindowClassName(windowHandle));
    }

    private static bool IsWindowCloaked(IntPtr windowHandle)
    {
        // If the attribute query fails with a nonzero result, the window is treated as not
        // cloaked.
        return DwmGetWindowAttribute(
            windowHandle,
            DwmWindowAttribute.Cloaked,
            out var cloakReasons,
            sizeof(int)) == 0 && cloakReasons != 0;
    }

    private static string GetWindowClassName(IntPtr windowHandle)
    {
        // When the class name cannot be read, the empty string is not in the shell set, so the
        // window stays eligible.
        var buffer = new StringBuilder(256);
        return GetClassName(windowHandle, buffer, buffer.Capacity) > 0
            ? buffer.ToString()
            : string.Empty;
    }

    private delegate bool EnumWindowsProc(IntPtr windowHandle, IntPtr parameter);

    /// <summary>
    /// These values are the standard ShowWindow command codes passed straight to the native call.
    /// </summary>
    internal enum WindowCommand
    {
        Hide = 0,
        Minimize = 6,
        ShowNoActivate = 8,
        ForceMinimize = 11
    }

    private enum GetAncestorFlag : uint
    {
        RootOwner = 3
    }

    private enum WindowLongIndex
    {
        /// <summary>
        /// This is the standard index for reading a window's extended style.
        /// </summary>
        ExtendedStyle = -20
    }

    private enum DwmWindowAttribute : uint
    {
        Cloaked = 14
    }
}
