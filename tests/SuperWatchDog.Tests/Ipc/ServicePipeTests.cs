/*
 * Drives the UI-side pipe classes (ServiceBootstrapper, PendingProtectionNotifyServer with
 * PendingProtectionEventCoordinator, IpcJobAwaiter and VisionAgentIpcClient) against the
 * ServiceStandIn that StandInTestBase starts before each test and disposes after it. Every test
 * talks through the shared Client, so state a test sets on the service, such as protection
 * actions, lasts only until that instance is disposed. One test swaps the StandIn instance partway
 * through so that the service forgets a job it was given.
 */
using SuperWatchDog.Shared.Ipc;
using SuperWatchDog.Stubs;
using SuperWatchDog.UI.Services;

namespace SuperWatchDog.Tests.Ipc;

/// <summary>
/// The UI's pipe classes against the service stand-in, run in this process on the fixed pipe
/// names. The UI's own log goes to a temporary data root.
/// </summary>
[Collection(EnvironmentCollection.Name)]
public sealed class ServicePipeTests : StandInTestBase
{
    [Fact]
    public async Task BootstrapperFindsTheRunningServiceWithoutStartingIt()
    {
        // The service is already listening before the test starts, so success here means the
        // bootstrapper found it rather than launched it.
        var result = await new ServiceBootstrapper(Client).EnsureStartedAsync();

        Assert.True(result.Success);
        Assert.Equal("Service.Start.Succeeded", result.MessageKey);
    }

    [Fact]
    public async Task QueuedManualTriggerIsNotifiedClaimedKeptAndCancelled()
    {
        // RunContinuationsAsynchronously keeps the awaiting test code off the thread that raises
        // the notify server's event.
        var notified = new TaskCompletionSource<PendingProtectionNotification>(TaskCreationOptions.RunContinuationsAsynchronously);
        using var notifyServer = new PendingProtectionNotifyServer();
        notifyServer.PendingProtectionChanged += (_, notification) => notified.TrySetResult(notification);
        // The server must listen before the trigger is queued, or the notification could go out
        // with nothing to receive it.
        notifyServer.Start();
        var coordinator = new PendingProtectionEventCoordinator(Client);
        // Enabling lockVault with a 5-second countdown first lets the claimed payload be checked
        // for those same values.
        await Client.SendAsync(new IpcRequest
        {
            Command = "UpdateProtectionActions",
            Payload = new() { ["actions.lockVault"] = "true", ["execution.countdownSeconds"] = "5" }
        });

        var queued = await Client.SendAsync(new IpcRequest { Command = "QueueManualProtectionTrigger" });
        // The ten-second limit turns a lost notification into a TimeoutException instead of a hung
        // test.
        var notification = await notified.Task.WaitAsync(TimeSpan.FromSeconds(10));
        // An empty id asks to claim whatever is pending; passing the now-claimed id back then
        // reports Existing, and after the cancel (cancelledCount 1) the same id reports None.
        var claimed = await coordinator.ReconcileAsync(string.Empty);
        var existing = await coordinator.ReconcileAsync(notification.TriggerEventId);
        var cancel = await Client.SendAsync(new IpcRequest
        {
            Command = "CancelPendingTriggerEvent",
            Payload = new() { ["triggerEventId"] = notification.TriggerEventId }
        });
        var afterCancel = await coordinator.ReconcileAsync(notification.TriggerEventId);

        Assert.True(queued.Success);
        Assert.Equal("manual", notification.TriggerSource);
        Assert.Equal(PendingProtectionReconcileState.Claimed, claimed.State);
        Assert.Equal(notification.TriggerEventId, claimed.Payload["triggerEventId"]);
        Assert.Equal("true", claimed.Payload["actions.lockVault"]);
        Assert.Equal("5", claimed.Payload["execution.countdownSeconds"]);
        Assert.Equal(PendingProtectionReconcileState.Existing, existing.State);
        Assert.Equal("1", cancel.Payload["cancelledCount"]);
        Assert.Equal(PendingProtectionReconcileState.None, afterCancel.State);
    }

    [Fact]
    public async Task JobAwaiterFailsWhenTheTimeoutPasses()
    {
        // The test expects a zero timeout to end the wait with SWD_JOB_TIMEOUT rather than with a
        // completed job.
        var response = await IpcJobAwaiter.SendAndAwaitCompletionAsync(Client, CreateVaultRequest(), timeout: TimeSpan.Zero);

        Assert.False(response.Success);
        Assert.Equal("SWD_JOB_TIMEOUT", response.Code);
    }

    [Fact]
    public async Task JobAwaiterFailsWhenTheServiceNoLongerKnowsTheJob()
    {
        var waiting = IpcJobAwaiter.SendAndAwaitCompletionAsync(Client, CreateVaultRequest());
        // Polls the log every 20 ms until it records a CreateVault command, so the job exists on
        // the old instance before that instance goes away.
        while (!(await Client.SendAsync(new IpcRequest { Command = "QueryLogs" })).Payload["logsJson"].Contains("command=CreateVault"))
        {
            await Task.Delay(20);
        }

        // A restarted service has lost the job the awaiter polls for.
        await StandIn.DisposeAsync();
        // Assigning the new instance to StandIn hands it to the base class, whose DisposeAsync
        // then disposes this one at the end of the test.
        StandIn = new ServiceStandIn();
        StandIn.Start();

        var response = await waiting;

        Assert.False(response.Success);
        Assert.Equal("SWD_JOB_NOT_FOUND", response.Code);
    }

    [Fact]
    public async Task VisionAgentClientReadsStatusAndCameras()
    {
        var agent = new VisionAgentIpcClient();

        var cameras = await agent.ListCameraDevicesAsync();
        // Selects by the first device's SymbolicLink; the status read afterwards is expected to
        // name that same device.
        var selected = await agent.SelectCameraDeviceAsync(cameras.Devices[0].SymbolicLink);
        var status = await agent.QueryStatusAsync();

        Assert.True(cameras.Success);
        // Single also pins the camera list to exactly one device.
        Assert.False(string.IsNullOrWhiteSpace(cameras.Devices.Single().FriendlyName));
        Assert.True(selected.Success);
        Assert.True(status.Success);
        Assert.Equal("Running", status.Status);
        Assert.Equal(cameras.Devices[0].FriendlyName, status.CameraName);
    }

    private static IpcRequest CreateVaultRequest() => new()
    {
        Command = "CreateVault",
        Payload = new() { ["vaultName"] = "Work", ["vaultPath"] = "/tmp/work.dogvault", ["mountLetter"] = "S", ["passwordValue"] = "correct horse" }
    };
}
