namespace SuperWatchDog.UI.Services;

/// <summary>
/// The Windows window calls behind show-desktop and SuperHide, so both can run against another
/// platform.
/// </summary>
internal interface IDesktopWindowPlatform
{
    bool TryRequestShellShowDesktop();

    /// <summary>
    /// SuperHide includes minimized windows, since the minimize action may run before it.
    /// </summary>
    DesktopWindowSnapshot CaptureVisibleApplicationWindows(bool includeMinimized = false);

    bool RequestMinimize(IntPtr windowHandle, bool force);

    void WaitForWindowStateChange();

    void WaitForDelayedWindowRestore();

    /// <summary>
    /// The executable name without ".exe", or empty when the owning process is gone.
    /// </summary>
    string ProcessNameOf(IntPtr windowHandle);

    bool RequestHide(IntPtr windowHandle);

    bool RequestShow(IntPtr windowHandle);
}
