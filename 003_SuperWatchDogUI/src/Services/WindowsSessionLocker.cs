using System.ComponentModel;
using System.Runtime.InteropServices;

namespace SuperWatchDog.UI.Services;

/// <summary>
/// The session calls of a protection run; each throws when Windows refuses it.
/// </summary>
internal interface IWindowsSessionLocker
{
    void Lock();

    void TurnOffDisplay();
}

internal sealed class WindowsSessionLocker : IWindowsSessionLocker
{
    private static readonly IntPtr BroadcastWindow = new(0xffff);
    private const uint SystemCommandMessage = 0x0112;
    private const int MonitorPowerCommand = 0xF170;
    private const int MonitorPowerOff = 2;

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool LockWorkStation();

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool PostMessage(IntPtr windowHandle, uint message, IntPtr wParam, IntPtr lParam);

    public void Lock()
    {
        if (!LockWorkStation())
        {
            throw new Win32Exception(Marshal.GetLastWin32Error());
        }
    }

    public void TurnOffDisplay()
    {
        // Posted rather than sent, so a hung top-level window cannot block the protection run.
        if (!PostMessage(BroadcastWindow, SystemCommandMessage, MonitorPowerCommand, MonitorPowerOff))
        {
            throw new Win32Exception(Marshal.GetLastWin32Error());
        }
    }
}
