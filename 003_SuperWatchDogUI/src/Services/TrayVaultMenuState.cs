namespace SuperWatchDog.UI.Services;

/// <summary>
/// Listed in the order MainWindow decides them: the first that applies wins.
/// </summary>
internal enum TrayVaultMenuState
{
    Busy,
    Unavailable,
    Missing,
    Opened,
    Locked,
    Closed
}
