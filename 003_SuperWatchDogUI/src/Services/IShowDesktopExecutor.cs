namespace SuperWatchDog.UI.Services;

/// <summary>
/// Pass: no application window is left visible; Miss: some stayed visible after every attempt;
/// Unavailable: the windows could not be listed.
/// </summary>
internal enum ShowDesktopStatus
{
    Pass,
    Miss,
    Unavailable
}

internal interface IShowDesktopExecutor
{
    ShowDesktopResult ShowDesktop();
}
