using Microsoft.Win32;

namespace SuperWatchDog.UI.Services;

/// <summary>
/// Starts the program hidden at sign-in through the current user's Run key.
/// </summary>
internal sealed class AutoStartSettingsService
{
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "SuperWatchDog";

    /// <summary>
    /// An entry left by a copy of the program elsewhere does not count, since it would not start
    /// this one.
    /// </summary>
    public bool IsEnabled()
    {
        using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath);
        return string.Equals(key?.GetValue(ValueName) as string, StartupCommand(), StringComparison.OrdinalIgnoreCase);
    }

    public void SetEnabled(bool enabled)
    {
        using var key = Registry.CurrentUser.CreateSubKey(RunKeyPath, writable: true);
        if (enabled)
        {
            key.SetValue(ValueName, StartupCommand());
        }
        else
        {
            key.DeleteValue(ValueName, throwOnMissingValue: false);
        }
    }

    private static string StartupCommand()
    {
        var executablePath = Environment.ProcessPath
            ?? throw new InvalidOperationException("The program's own path is unknown.");
        return $"\"{executablePath}\" --start-hidden";
    }
}
