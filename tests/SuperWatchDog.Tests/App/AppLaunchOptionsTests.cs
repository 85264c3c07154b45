/*
 * Start-hidden counts only as the exact --start-hidden argument, in any case and position;
 * "--start-hidden=false" and a dashless form do not.
 */
using SuperWatchDog.UI;

namespace SuperWatchDog.Tests.App;

public sealed class AppLaunchOptionsTests
{
    [Theory]
    [InlineData(new[] { "C:\\Work.dogvault", "--Start-Hidden" }, true)]
    [InlineData(new[] { "--start-hidden=false", "start-hidden" }, false)]
    public void StartHiddenIsTheExactFlagAnywhereInAnyCase(string[] args, bool expected)
    {
        Assert.Equal(expected, AppLaunchOptions.IsStartHiddenRequested(args));
    }
}
