/*
 * Tests that UserSessionProtectionActionService sends each enabled action key to its matching
 * executor and logs how a lock attempt ended. The service is built with three fakes that append
 * their own name to the shared _calls list, so a test can see which executors ran and how many
 * times. The lock fake can also throw, to simulate a refused lock. Each test instance points
 * SWD_UI_DATA_ROOT at a fresh temp folder, so log entries written during the test land there and
 * are deleted in Dispose.
 */
using SuperWatchDog.UI.Services;

namespace SuperWatchDog.Tests.Services;

/// <summary>
/// The actions log through LocalOperationLog, whose folder comes from SWD_UI_DATA_ROOT.
/// </summary>
[Collection(EnvironmentCollection.Name)]
public sealed class UserSessionProtectionActionServiceTests : IDisposable
{
    /// <summary>
    /// The first theory puts all of these keys into the payload and turns on only one of them, so
    /// an executor reached by a disabled key would show up in _calls.
    /// </summary>
    private static readonly string[] ActionKeys =
    [
        "actions.lockWindows", "actions.turnOffDisplay", "actions.minimizeDesktopWindows",
        "actions.closeVaultExplorerWindows", "actions.clearClipboard", "actions.clearWindowsActivity",
        "actions.clearBrowserActivity", "actions.clearRecentFolderHistory"
    ];

    private readonly string _root = Directory.CreateTempSubdirectory("swd-session-").FullName;
    private readonly List<string> _calls = new();

    public UserSessionProtectionActionServiceTests()
    {
        // This is set in the constructor, so it is already in place before any service is built
        // inside a test body.
        Environment.SetEnvironmentVariable("SWD_UI_DATA_ROOT", _root);
    }

    public void Dispose()
    {
        // SWD_E2E_ROOT is cleared as well because the lock theory may set it, and a value left
        // behind would change how later tests in the collection run.
        Environment.SetEnvironmentVariable("SWD_UI_DATA_ROOT", null);
        Environment.SetEnvironmentVariable("SWD_E2E_ROOT", null);
        Directory.Delete(_root, true);
    }

    [Theory]
    [InlineData("actions.lockWindows", "Lock")]
    [InlineData("actions.turnOffDisplay", "TurnOffDisplay")]
    [InlineData("actions.minimizeDesktopWindows", "ShowDesktop")]
    [InlineData("actions.clearClipboard", "PrivacyCleanup")]
    [InlineData("actions.clearRecentFolderHistory", "PrivacyCleanup")]
    public async Task EachActionKeyReachesOnlyItsOwnExecutor(string enabledKey, string executor)
    {
        // For example, with enabledKey "actions.clearClipboard" that key gets "true" and the other
        // seven get "false", so the expected call list is ["PrivacyCleanup"].
        var payload = ActionKeys.ToDictionary(key => key, key => key == enabledKey ? "true" : "false");

        await Service().ExecuteBeforeServiceProtection(payload, "manual");

        // Comparing whole lists checks that the executor ran exactly once and that nothing else
        // ran. Two different clear keys both expect PrivacyCleanup.
        Assert.Equal([executor], _calls);
    }

    [Theory]
    [InlineData(false, false, "LockWindowsRequested")]
    [InlineData(true, false, "LockWindowsFailed")]
    [InlineData(false, true, "LockWindowsSkippedForE2E")]
    public async Task LockOutcomeIsLoggedAsTheLogPageExpects(bool lockFails, bool endToEndRun, string expectedEvent)
    {
        // The third case expects LockWindowsSkippedForE2E whenever this variable names a folder.
        // The other cases set it to null.
        Environment.SetEnvironmentVariable("SWD_E2E_ROOT", endToEndRun ? _root : null);

        await Service(lockFails).ExecuteBeforeServiceProtection(
            new Dictionary<string, string> { ["actions.lockWindows"] = "true" },
            "usb");

        // This reads today's log, filtered to type "Protection", as page 0 with up to 10 items.
        // Assert.Single requires the lock to have produced exactly one such entry.
        var entry = Assert.Single(LocalOperationLog.Query(new LocalOperationLogQuery(DateTime.Today, "Protection", 0, 10)).Items);
        Assert.Equal(expectedEvent, entry.Event);
        // Only a failed lock is logged as a Warning. A requested lock and a skipped lock are both
        // logged at Info.
        Assert.Equal(lockFails ? "Warning" : "Info", entry.Level);
    }

    /// <summary>
    /// The first two arguments are an identity function on keys and a callback that does nothing.
    /// All three fakes write to the same _calls list.
    /// </summary>
    private UserSessionProtectionActionService Service(bool lockFails = false) => new(
        key => key,
        (_, _) => { },
        new FakeShowDesktopExecutor(_calls),
        new FakeSessionLocker(_calls, lockFails),
        new FakePrivacyCleanupService(_calls));

    private sealed class FakeShowDesktopExecutor(List<string> calls) : IShowDesktopExecutor
    {
        public ShowDesktopResult ShowDesktop()
        {
            calls.Add("ShowDesktop");
            // These tests never read the values in this result; only the recorded call is checked.
            return new ShowDesktopResult(ShowDesktopStatus.Pass, true, 3, 2, 2, 0, 0, 0, 0, 5);
        }
    }

    private sealed class FakeSessionLocker(List<string> calls, bool lockFails) : IWindowsSessionLocker
    {
        public void Lock()
        {
            // The call is recorded before the throw, so a failing lock still shows up in _calls.
            calls.Add("Lock");
            if (lockFails)
            {
                throw new InvalidOperationException("Locking is not allowed.");
            }
        }

        public void TurnOffDisplay() => calls.Add("TurnOffDisplay");
    }

    private sealed class FakePrivacyCleanupService(List<string> calls) : IPrivacyCleanupService
    {
        public Task<PrivacyCleanupSummary> ExecuteAsync(IReadOnlyDictionary<string, string> payload, CancellationToken cancellationToken = default)
        {
            calls.Add("PrivacyCleanup");
            return Task.FromResult(new PrivacyCleanupSummary([]));
        }
    }
}
