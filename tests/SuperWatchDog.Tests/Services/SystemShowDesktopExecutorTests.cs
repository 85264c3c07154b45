/*
 * Runs SystemShowDesktopExecutor against a fake platform whose shell show-desktop request always
 * fails, so every window has to be minimized one by one. Each window yields gently, only to a
 * forced request, or never, and the result's counts show how many attempts and forced requests it
 * took.
 */
using SuperWatchDog.UI.Services;

namespace SuperWatchDog.Tests.Services;

public sealed class SystemShowDesktopExecutorTests
{
    private enum Yields
    {
        Gently,
        OnlyToForce,
        Never
    }

    [Fact]
    public void WindowsThatGiveWayPassAndOnlyTheLastAttemptForces()
    {
        var platform = new FakeWindowPlatform(true, (1, Yields.Gently), (2, Yields.OnlyToForce));

        var result = new SystemShowDesktopExecutor(platform).ShowDesktop();

        Assert.Equal(ShowDesktopStatus.Pass, result.Status);
        Assert.Equal(2, result.TargetWindowCount);
        // Window 2 gives way only when forced, and the single forced request is enough for zero
        // windows to remain.
        Assert.Equal(1, result.ForceMinimizeRequestedCount);
        Assert.Equal(0, result.RemainingVisibleCount);
    }

    [Fact]
    public void AWindowThatStaysVisibleAfterEveryAttemptIsAMiss()
    {
        var platform = new FakeWindowPlatform(true, (1, Yields.Gently), (2, Yields.Never));

        var result = new SystemShowDesktopExecutor(platform).ShowDesktop();

        Assert.Equal(ShowDesktopStatus.Miss, result.Status);
        Assert.Equal(1, result.RemainingVisibleCount);
        // Window 2 never goes, so after three retries one window is still visible and the result
        // is Miss.
        Assert.Equal(3, result.RetryCount);
    }

    [Fact]
    public void WindowsThatCannotBeListedAreUnavailableAndNothingIsMinimised()
    {
        var platform = new FakeWindowPlatform(false, (1, Yields.Gently));

        var result = new SystemShowDesktopExecutor(platform).ShowDesktop();

        Assert.Equal(ShowDesktopStatus.Unavailable, result.Status);
        // An unavailable snapshot lists no windows, so no minimize request is sent.
        Assert.Equal(0, result.MinimizeRequestedCount);
    }

    private sealed class FakeWindowPlatform(bool available, params (nint Handle, Yields Yields)[] windows) : IDesktopWindowPlatform
    {
        private readonly Dictionary<nint, Yields> _visible = windows.ToDictionary(window => window.Handle, window => window.Yields);

        public bool TryRequestShellShowDesktop() => false;

        public DesktopWindowSnapshot CaptureVisibleApplicationWindows(bool includeMinimized) =>
            new(available, _visible.Count, available ? _visible.Keys.ToList() : []);

        /// <summary>
        /// Always reports success, so the executor can tell a window is gone only by capturing the
        /// visible windows again.
        /// </summary>
        public bool RequestMinimize(IntPtr windowHandle, bool force)
        {
            if (_visible[windowHandle] == Yields.Gently || (force && _visible[windowHandle] == Yields.OnlyToForce))
            {
                _visible.Remove(windowHandle);
            }
            return true;
        }

        public void WaitForWindowStateChange()
        {
        }

        public void WaitForDelayedWindowRestore()
        {
        }

        public string ProcessNameOf(IntPtr windowHandle) => throw new NotSupportedException();

        public bool RequestHide(IntPtr windowHandle) => throw new NotSupportedException();

        public bool RequestShow(IntPtr windowHandle) => throw new NotSupportedException();
    }
}
