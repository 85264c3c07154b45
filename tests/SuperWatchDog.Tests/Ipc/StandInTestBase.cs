using SuperWatchDog.Shared.Ipc;
using SuperWatchDog.Stubs;

namespace SuperWatchDog.Tests.Ipc;

/// <summary>
/// Runs the service stand-in in this process on the fixed pipe names, with the UI's own log in a
/// temporary data root. Subclasses join the EnvironmentCollection, since both are process-wide.
/// </summary>
public abstract class StandInTestBase : IAsyncLifetime
{
    private readonly string _dataRoot = Directory.CreateTempSubdirectory("swd-standin-").FullName;

    protected NamedPipeIpcClient Client { get; } = new();

    protected ServiceStandIn StandIn { get; set; } = new();

    public Task InitializeAsync()
    {
        Environment.SetEnvironmentVariable("SWD_UI_DATA_ROOT", _dataRoot);
        StandIn.Start();
        return Task.CompletedTask;
    }

    public async Task DisposeAsync()
    {
        await StandIn.DisposeAsync();
        Environment.SetEnvironmentVariable("SWD_UI_DATA_ROOT", null);
        Directory.Delete(_dataRoot, true);
    }
}
