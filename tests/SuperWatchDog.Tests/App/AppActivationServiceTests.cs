using SuperWatchDog.UI.Services;

namespace SuperWatchDog.Tests.App;

/// <summary>
/// The activation pipe has a fixed name, so these tests run alone.
/// </summary>
[Collection(EnvironmentCollection.Name)]
public sealed class AppActivationServiceTests
{
    [Fact]
    public async Task SecondLaunchHandsItsVaultToTheRunningInstance()
    {
        var received = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        using var runningInstance = new AppActivationService();
        runningInstance.Start(path =>
        {
            received.TrySetResult(path);
            return Task.CompletedTask;
        });

        await AppActivationService.ForwardVaultAsync(@"D:\Vaults\work.dogvault");

        Assert.Equal(@"D:\Vaults\work.dogvault", await received.Task.WaitAsync(TimeSpan.FromSeconds(10)));
    }

    [Fact]
    public async Task ForwardingWithNoRunningInstanceEndsQuietly()
    {
        // The second launch shuts down right after forwarding, so a missing listener must not throw.
        await AppActivationService.ForwardVaultAsync(@"D:\Vaults\work.dogvault").WaitAsync(TimeSpan.FromSeconds(10));
    }
}
