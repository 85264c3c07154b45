/*
 * Hides the visible application windows to reveal the desktop and reports what happened.
 * ShowDesktop first asks the shell to show the desktop, then runs rounds of capture and minimize
 * through an IDesktopWindowPlatform, waiting after each round and forcing the minimize on the last
 * one. An empty capture is not trusted straight away: the code pauses, captures again, then waits
 * longer and captures once more, because windows can come back after a delay. Every platform call
 * is synchronous, so the method blocks through all of its waits. The outcome and its counters are
 * returned in a ShowDesktopResult.
 */
using System.Diagnostics;
using Microsoft.Win32;

namespace SuperWatchDog.UI.Services;

/// <summary>
/// TargetWindowCount counts distinct windows seen across all captures. RemainingVisibleCount is the
/// count in the last capture taken. The minimize counters count requests, so one window minimized
/// in three rounds adds three.
/// </summary>
internal sealed record ShowDesktopResult(
    ShowDesktopStatus Status,
    bool ShellRequested,
    int EnumeratedWindowCount,
    int TargetWindowCount,
    int MinimizeRequestedCount,
    int ForceMinimizeRequestedCount,
    int MinimizeFailedCount,
    int RemainingVisibleCount,
    int RetryCount,
    long DurationMs);

/// <summary>
/// Available set to false means the capture failed, and ShowDesktop then stops with
/// ShowDesktopStatus.Unavailable. TargetWindows holds the windows the executor should minimize.
/// </summary>
internal sealed record DesktopWindowSnapshot(
    bool Available,
    int EnumeratedWindowCount,
    IReadOnlyList<nint> TargetWindows);

internal sealed class SystemShowDesktopExecutor : IShowDesktopExecutor
{
    /// <summary>
    /// Attempts 0 to 2 send normal minimize requests and each adds one retry, while attempt 3
    /// forces, so RetryCount is at most 3.
    /// </summary>
    private const int MaximumAttempts = 4;
    private readonly IDesktopWindowPlatform _platform;

    public SystemShowDesktopExecutor()
        : this(new WindowsDesktopWindowPlatform())
    {
    }

    /// <summary>
    /// Lets a different IDesktopWindowPlatform be supplied; the parameterless constructor passes
    /// WindowsDesktopWindowPlatform.
    /// </summary>
    internal SystemShowDesktopExecutor(IDesktopWindowPlatform platform)
    {
        _platform = platform;
    }

    public ShowDesktopResult ShowDesktop()
    {
        var stopwatch = Stopwatch.StartNew();
        // Only this first shell request is recorded in ShellRequested.
        var shellRequested = _platform.TryRequestShellShowDesktop();

        // A set, so a handle seen in several captures is counted once in TargetWindowCount.
        var targetWindows = new HashSet<nint>();
        var minimizeRequested = 0;
        var forceMinimizeRequested = 0;
        var minimizeFailed = 0;
        var enumeratedWindowCount = 0;
        var retryCount = 0;
        DesktopWindowSnapshot? finalSnapshot = null;

        for (var attempt = 0; attempt < MaximumAttempts; attempt++)
        {
            var snapshot = _platform.CaptureVisibleApplicationWindows();
            // Keeps the largest enumeration count seen in any capture, not the latest one.
            enumeratedWindowCount = Math.Max(enumeratedWindowCount, snapshot.EnumeratedWindowCount);
            finalSnapshot = snapshot;

            // A failed capture ends the run at once, with the counts gathered so far.
            if (!snapshot.Available)
            {
                stopwatch.Stop();
                return new ShowDesktopResult(
                    ShowDesktopStatus.Unavailable,
                    shellRequested,
                    enumeratedWindowCount,
                    targetWindows.Count,
                    minimizeRequested,
                    forceMinimizeRequested,
                    minimizeFailed,
                    snapshot.TargetWindows.Count,
                    retryCount,
                    stopwatch.ElapsedMilliseconds);
            }

            foreach (var window in snapshot.TargetWindows)
            {
                targetWindows.Add(window);
            }

            // An empty capture may be only a moment's state. The code pauses and captures again;
            // if that is still empty it waits for delayed restores and checks a third time before
            // it returns Pass.
            if (snapshot.TargetWindows.Count == 0)
            {
                _platform.WaitForWindowStateChange();
                var afterEmptyPause = _platform.CaptureVisibleApplicationWindows();
                enumeratedWindowCount = Math.Max(enumeratedWindowCount, afterEmptyPause.EnumeratedWindowCount);

                if (!afterEmptyPause.Available)
                {
                    stopwatch.Stop();
                    return new ShowDesktopResult(
                        ShowDesktopStatus.Unavailable,
                        shellRequested,
                        enumeratedWindowCount,
                        targetWindows.Count,
                        minimizeRequested,
                        forceMinimizeRequested,
                        minimizeFailed,
                        afterEmptyPause.TargetWindows.Count,
                        retryCount,
                        stopwatch.ElapsedMilliseconds);
                }

                foreach (var window in afterEmptyPause.TargetWindows)
                {
                    targetWindows.Add(window);
                }

                if (afterEmptyPause.TargetWindows.Count == 0)
                {
                    _platform.WaitForDelayedWindowRestore();
                    var afterDelayedRestore = _platform.CaptureVisibleApplicationWindows();
                    enumeratedWindowCount = Math.Max(enumeratedWindowCount, afterDelayedRestore.EnumeratedWindowCount);

                    if (!afterDelayedRestore.Available)
                    {
                        stopwatch.Stop();
                        return new ShowDesktopResult(
                            ShowDesktopStatus.Unavailable,
                            shellRequested,
                            enumeratedWindowCount,
                            targetWindows.Count,
                            minimizeRequested,
                            forceMinimizeRequested,
                            minimizeFailed,
                            afterDelayedRestore.TargetWindows.Count,
                            retryCount,
                            stopwatch.ElapsedMilliseconds);
                    }

                    foreach (var window in afterDelayedRestore.TargetWindows)
                    {
                        targetWindows.Add(window);
                    }

                    // A window came back after the longer wait, so the shell is asked again. That
                    // result is discarded. The loop then goes on to minimize the windows in this
                    // capture.
                    if (afterDelayedRestore.TargetWindows.Count != 0)
                    {
                        _platform.TryRequestShellShowDesktop();
                        finalSnapshot = afterDelayedRestore;
                    }
                    else
                    {
                        stopwatch.Stop();
                        return new ShowDesktopResult(
                            ShowDesktopStatus.Pass,
                            shellRequested,
                            enumeratedWindowCount,
                            targetWindows.Count,
                            minimizeRequested,
                            forceMinimizeRequested,
                            minimizeFailed,
                            0,
                            retryCount,
                            stopwatch.ElapsedMilliseconds);
                    }
                }
                else
                {
                    // Windows showed up after the short pause, and these are the ones minimized in
                    // this round.
                    finalSnapshot = afterEmptyPause;
                }

                // Exits with Pass if the capture chosen for this round holds no windows, so the
                // minimize step below only runs when there is something to minimize.
                if (finalSnapshot.TargetWindows.Count == 0)
                {
                    stopwatch.Stop();
                    return new ShowDesktopResult(
                        ShowDesktopStatus.Pass,
                        shellRequested,
                        enumeratedWindowCount,
                        targetWindows.Count,
                        minimizeRequested,
                        forceMinimizeRequested,
                        minimizeFailed,
                        0,
                        retryCount,
                        stopwatch.ElapsedMilliseconds);
                }
            }

            // Only the last round forces. For example, a window that stays visible through rounds
            // 0 to 2 gets a forced request in round 3, which adds to both minimizeRequested and
            // forceMinimizeRequested.
            var isFinalAttempt = attempt == MaximumAttempts - 1;
            foreach (var window in finalSnapshot.TargetWindows)
            {
                if (_platform.RequestMinimize(window, force: isFinalAttempt))
                {
                    minimizeRequested++;
                    if (isFinalAttempt)
                    {
                        forceMinimizeRequested++;
                    }
                }
                else
                {
                    // A refused request is counted and the loop moves on to the next window; the
                    // window can be tried again in a later round.
                    minimizeFailed++;
                }
            }

            // Waits after every round, including the last, so the capture that follows sees
            // windows after their state has settled.
            _platform.WaitForWindowStateChange();
            if (attempt < MaximumAttempts - 1)
            {
                retryCount++;
            }
        }

        // Takes a last capture after the rounds. If it is empty, it is checked again with the same
        // two waits used inside the loop, so a window that restores late turns Pass into Miss.
        finalSnapshot = _platform.CaptureVisibleApplicationWindows();
        enumeratedWindowCount = Math.Max(enumeratedWindowCount, finalSnapshot.EnumeratedWindowCount);
        foreach (var window in finalSnapshot.TargetWindows)
        {
            targetWindows.Add(window);
        }

        if (finalSnapshot.Available && finalSnapshot.TargetWindows.Count == 0)
        {
            _platform.WaitForWindowStateChange();
            finalSnapshot = _platform.CaptureVisibleApplicationWindows();
            enumeratedWindowCount = Math.Max(enumeratedWindowCount, finalSnapshot.EnumeratedWindowCount);
            foreach (var window in finalSnapshot.TargetWindows)
            {
                targetWindows.Add(window);
            }

            if (finalSnapshot.Available && finalSnapshot.TargetWindows.Count == 0)
            {
                _platform.WaitForDelayedWindowRestore();
                finalSnapshot = _platform.CaptureVisibleApplicationWindows();
                enumeratedWindowCount = Math.Max(enumeratedWindowCount, finalSnapshot.EnumeratedWindowCount);
                foreach (var window in finalSnapshot.TargetWindows)
                {
                    targetWindows.Add(window);
                }
            }
        }
        stopwatch.Stop();

        // The last capture decides the status: a failed capture gives Unavailable, an empty one
        // gives Pass, and any window still listed gives Miss.
        var status = finalSnapshot.Available
            ? finalSnapshot.TargetWindows.Count == 0
                ? ShowDesktopStatus.Pass
                : ShowDesktopStatus.Miss
            : ShowDesktopStatus.Unavailable;

        return new ShowDesktopResult(
            status,
            shellRequested,
            enumeratedWindowCount,
            targetWindows.Count,
            minimizeRequested,
            forceMinimizeRequested,
            minimizeFailed,
            finalSnapshot.TargetWindows.Count,
            retryCount,
            stopwatch.ElapsedMilliseconds);
    }
}
