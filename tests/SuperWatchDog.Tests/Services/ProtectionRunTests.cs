/*
 * Runs ExecuteProtection through IpcJobAwaiter with the power action deferred, then hands the
 * response to ProtectionCommandService, which applies the user-session requests through
 * SuperHideWindowService and afterwards runs the power action by itself. The actions and the
 * SuperHide list are stored on the service first, and every step uses the one Client. The fake
 * window platform throws from its unused methods, so the run may only list windows, read process
 * names and hide.
 */
using SuperWatchDog.Shared.Ipc;
using SuperWatchDog.Tests.Ipc;
using SuperWatchDog.UI.Services;

namespace SuperWatchDog.Tests.Services;

/// <summary>
/// A protection run the way MainWindow makes it, against the service stand-in on the fixed pipe
/// names; only the window platform behind SuperHide is a fake.
/// </summary>
[Collection(EnvironmentCollection.Name)]
public sealed class ProtectionRunTests : StandInTestBase
{
    [Fact]
    public async Task ReplyRequestsReachSuperHideAndTheLogAndThePowerActionRunsAlone()
    {
        // The response is kept for the terminal step, which takes this stored action payload.
        var actions = await Send("UpdateProtectionActions", new()
        {
            ["actions.lockWindows"] = "true",
            ["actions.runSuperHide"] = "true",
            ["actions.lockVault"] = "true",
            ["actions.powerAction"] = "restart"
        });
        // Names are matched without regard to case or a .exe ending: notepad (1) and winword (3)
        // are hidden, explorer (2) is not.
        await Send("UpdateSuperHide", new() { [SuperHideWindowService.WindowProcessNamesKey] = "Notepad.exe\nWINWORD" });
        var platform = new FakeWindowPlatform((1, "notepad"), (2, "explorer"), (3, "winword"));
        var operationLog = new List<string>();
        var i18n = new I18nService("en-US");
        var protection = new ProtectionCommandService(
            Client,
            new SuperHideWindowService(Client, i18n, platform),
            i18n.GetString,
            (category, detail) => operationLog.Add($"{category}: {detail}"));
        var completed = false;
        // Set by the event and checked only after both the apply and the power steps.
        protection.ProtectionCompleted += () => completed = true;

        // deferPowerAction keeps the restart out of this job so that it runs only in the separate
        // terminal step below.
        var response = await IpcJobAwaiter.SendAndAwaitCompletionAsync(Client, new IpcRequest
        {
            Command = "ExecuteProtection",
            Payload = new() { ["triggerSource"] = "usb", ["deferPowerAction"] = "true" }
        });
        await protection.ApplyProtectionUiRequestsFromResponseAsync(response);
        var power = await protection.ExecuteTerminalPowerActionAsync(actions.Payload, "usb");

        Assert.True(response.Success);
        Assert.Equal([1, 3], platform.Hidden.Order());
        Assert.Equal([$"{i18n.GetString("SuperHide.Title")}: {i18n.GetString("Logs.Result.Completed")}"], operationLog);
        // The requests also reach the local log as one UserSessionResponseRequests entry carrying
        // requestLockWindows and triggerSource.
        var requests = Assert.Single(
            LocalOperationLog.Query(new LocalOperationLogQuery(DateTime.Today, "Protection", 0, 10)).Items,
            entry => entry.Event == "UserSessionResponseRequests");
        Assert.Equal("true", requests.MessageArgs!["requestLockWindows"]);
        Assert.Equal("usb", requests.MessageArgs["triggerSource"]);
        Assert.True(completed);
        Assert.True(power.Success);
        // The power response carries actions.powerAction "restart" with every other action set to
        // "false", so the restart runs alone.
        Assert.Equal("restart", power.Payload["actions.powerAction"]);
        Assert.All(
            power.Payload.Where(item => item.Key.StartsWith("actions.") && item.Key != "actions.powerAction"),
            item => Assert.Equal("false", item.Value));
    }

    private async Task<IpcResponse> Send(string command, Dictionary<string, string> payload)
    {
        var response = await Client.SendAsync(new IpcRequest { Command = command, Payload = payload });
        // The command name is the failure message, so a failed setup step names itself.
        Assert.True(response.Success, command);
        return response;
    }

    private sealed class FakeWindowPlatform(params (nint Handle, string ProcessName)[] windows) : IDesktopWindowPlatform
    {
        public List<nint> Hidden { get; } = new();

        /// <summary>
        /// The last window is minimized, as the minimize action leaves it before SuperHide runs.
        /// </summary>
        public DesktopWindowSnapshot CaptureVisibleApplicationWindows(bool includeMinimized) =>
            new(true, windows.Length, windows.SkipLast(includeMinimized ? 0 : 1).Select(window => window.Handle).ToList());

        public string ProcessNameOf(IntPtr windowHandle) => windows.Single(window => window.Handle == windowHandle).ProcessName;

        public bool RequestHide(IntPtr windowHandle)
        {
            Hidden.Add(windowHandle);
            return true;
        }

        public bool TryRequestShellShowDesktop() => throw new NotSupportedException();

        public bool RequestMinimize(IntPtr windowHandle, bool force) => throw new NotSupportedException();

        public void WaitForWindowStateChange() => throw new NotSupportedException();

        public void WaitForDelayedWindowRestore() => throw new NotSupportedException();

        public bool RequestShow(IntPtr windowHandle) => throw new NotSupportedException();
    }
}
