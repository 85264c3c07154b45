// Stand-in for the SuperWatchDog background service and the vision agent, not the real ones: it
// lets the program's code run without them (see ServiceStandIn).
using System.Diagnostics;
using SuperWatchDog.Shared.Ipc;
using SuperWatchDog.Stubs;

if (args.Contains("--ensure-service", StringComparer.OrdinalIgnoreCase))
{
    return await EnsureServiceAsync();
}

await using var standIn = new ServiceStandIn();
standIn.Start();
Console.WriteLine($"Service stand-in on pipes {ServiceStandIn.ServicePipeName} and {ServiceStandIn.AgentPipeName}; Ctrl+C or StopService ends it.");
Console.CancelKeyPress += (_, e) =>
{
    e.Cancel = true;
    standIn.Stop();
};
await standIn.Completion;
return 0;

// ServiceBootstrapper runs "--ensure-service" and reads exit code 0 as a running service.
static async Task<int> EnsureServiceAsync()
{
    var client = new NamedPipeIpcClient();
    if ((await client.SendAsync(new IpcRequest { Command = IpcCommands.QueryStatus })).Success)
    {
        return 0;
    }

    var self = Environment.ProcessPath!;
    var start = new ProcessStartInfo(self) { UseShellExecute = false, CreateNoWindow = true };
    // Under "dotnet SuperWatchDog.Service.dll" the new instance needs the dll as its argument.
    if (Path.GetFileNameWithoutExtension(self) == "dotnet")
    {
        start.ArgumentList.Add(typeof(ServiceStandIn).Assembly.Location);
    }

    Process.Start(start)?.Dispose();
    for (var attempt = 0; attempt < 10; attempt++)
    {
        if ((await client.SendAsync(new IpcRequest { Command = IpcCommands.QueryStatus })).Success)
        {
            return 0;
        }

        await Task.Delay(500);
    }

    return 1;
}
