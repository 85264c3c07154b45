/*
 * Runs PrivacyCleanupService with cleaners that record their call in a shared list and then
 * succeed, throw or report failure. It checks which request keys start a cleaner and that each
 * item's outcome is reported on its own.
 */
using SuperWatchDog.UI.Services;

namespace SuperWatchDog.Tests.Services;

public sealed class PrivacyCleanupServiceTests
{
    [Fact]
    public async Task EachRequestedItemRunsAndIsReportedWithItsOwnOutcome()
    {
        var cleared = new List<string>();
        var service = new PrivacyCleanupService(
            new FakeWindowsCleaner(cleared),
            new FakeBrowserCleaner(cleared),
            () =>
            {
                lock (cleared)
                {
                    cleared.Add("Clipboard");
                }
                return Task.CompletedTask;
            });

        // Both "actions." and "request" keys are read, and "1" and "TRUE" count as on, while
        // "false" leaves recent-folder history untouched.
        var summary = await service.ExecuteAsync(new Dictionary<string, string>
        {
            ["actions.clearClipboard"] = "true",
            ["requestClearWindowsActivity"] = "1",
            ["actions.clearBrowserActivity"] = "TRUE",
            ["actions.clearRecentFolderHistory"] = "false"
        });

        // Every add is locked and the calls are compared sorted, so the check does not depend on
        // call order or thread; the results, by contrast, come in a fixed order.
        Assert.Equal(["Browser", "Clipboard", "WindowsActivity"], cleared.Order());
        Assert.Equal(
            [
                new PrivacyCleanupItemResult("ClearClipboard", true),
                new PrivacyCleanupItemResult("ClearWindowsActivity", false, "registry locked"),
                new PrivacyCleanupItemResult("ClearBrowserActivity", false, "History in use")
            ],
            summary.Items);
        // One failed item makes the whole run fail.
        Assert.False(summary.Success);
    }

    private sealed class FakeWindowsCleaner(List<string> cleared) : IWindowsPrivacyCleaner
    {
        public void ClearWindowsActivity()
        {
            lock (cleared)
            {
                cleared.Add("WindowsActivity");
            }
            // The thrown exception becomes a failed item carrying its message, "registry locked".
            throw new UnauthorizedAccessException("registry locked");
        }

        public void ClearRecentFolderHistory()
        {
            lock (cleared)
            {
                cleared.Add("RecentFolders");
            }
        }
    }

    private sealed class FakeBrowserCleaner(List<string> cleared) : IBrowserPrivacyCleaner
    {
        public PrivacyCleanupItemResult Clear()
        {
            lock (cleared)
            {
                cleared.Add("Browser");
            }
            return new PrivacyCleanupItemResult("ClearBrowserActivity", false, "History in use");
        }
    }
}
