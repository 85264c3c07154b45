using System.Runtime.InteropServices;
using SuperWatchDog.Shared.Ipc;

namespace SuperWatchDog.UI.Services;

/// <summary>
/// Tells the service how long the user has been idle. The service runs outside the user's session
/// and cannot see keyboard or mouse input, so the idle trigger depends on these reports.
/// </summary>
internal sealed class UserIdleMonitorService : IDisposable
{
    private static readonly TimeSpan ReportInterval = TimeSpan.FromSeconds(10);
    private readonly IIpcClient _ipcClient;
    private readonly CancellationTokenSource _cancellation = new();
    private bool _disposed;

    [DllImport("user32.dll")]
    private static extern bool GetLastInputInfo(ref LastInputInfo info);

    public UserIdleMonitorService(IIpcClient ipcClient)
    {
        _ipcClient = ipcClient;
        // MainWindow only creates and disposes this service, so it starts itself.
        var cancellationToken = _cancellation.Token;
        _ = Task.Run(() => ReportLoopAsync(cancellationToken));
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        _cancellation.Cancel();
        _cancellation.Dispose();
    }

    private async Task ReportLoopAsync(CancellationToken cancellationToken)
    {
        try
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                var info = new LastInputInfo { Size = (uint)Marshal.SizeOf<LastInputInfo>() };
                if (GetLastInputInfo(ref info))
                {
                    // Both counters are milliseconds since boot and wrap together after 49 days,
                    // so the unsigned difference stays right across the wrap.
                    var idleMilliseconds = unchecked((uint)Environment.TickCount - info.Time);
                    await _ipcClient.SendAsync(new IpcRequest
                    {
                        Command = IpcCommands.ReportUserIdleState,
                        Payload = new Dictionary<string, string>
                        {
                            ["idleSeconds"] = (idleMilliseconds / 1000).ToString()
                        }
                    }, cancellationToken);
                }
                await Task.Delay(ReportInterval, cancellationToken);
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct LastInputInfo
    {
        public uint Size;
        public uint Time;
    }
}
