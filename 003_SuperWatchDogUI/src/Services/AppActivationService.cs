using System.IO.Pipes;

namespace SuperWatchDog.UI.Services;

/// <summary>
/// Lets a second launch hand its vault file to the running instance: the second process writes the
/// path as one line on a named pipe, and the running one passes each line to its callback.
/// </summary>
internal sealed class AppActivationService : IDisposable
{
    private const string PipeName = "SuperWatchDog.UI.Activation";
    private const int ConnectTimeoutMs = 3000;

    private readonly CancellationTokenSource _cancellation = new();
    private Task? _listenTask;
    private bool _disposed;

    public static async Task ForwardVaultAsync(string vaultPath)
    {
        try
        {
            await using var pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.Out, PipeOptions.Asynchronous);
            await pipe.ConnectAsync(ConnectTimeoutMs).ConfigureAwait(false);
            await using var writer = new StreamWriter(pipe, leaveOpen: true);
            await writer.WriteLineAsync(vaultPath).ConfigureAwait(false);
            await writer.FlushAsync().ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is TimeoutException or IOException or UnauthorizedAccessException)
        {
            // The second launch exits right after forwarding, so a running instance that does not
            // listen (a preview run) only loses the hand-off.
        }
    }

    public void Start(Func<string, Task> onVaultPath)
    {
        // Repeated Start calls keep the single listen loop already running.
        if (_listenTask != null)
        {
            return;
        }

        // The token is taken here, so the loop never touches the source after Dispose.
        var token = _cancellation.Token;
        _listenTask = Task.Run(() => ListenLoopAsync(onVaultPath, token));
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

    private static async Task ListenLoopAsync(Func<string, Task> onVaultPath, CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            try
            {
                string? line;
                await using (var pipe = new NamedPipeServerStream(
                    PipeName,
                    PipeDirection.In,
                    NamedPipeServerStream.MaxAllowedServerInstances,
                    PipeTransmissionMode.Byte,
                    PipeOptions.Asynchronous))
                {
                    await pipe.WaitForConnectionAsync(token);
                    using var reader = new StreamReader(pipe, null, true, -1, leaveOpen: true);
                    line = await reader.ReadLineAsync(token);
                }

                // Paths are handled one at a time: the next connection is accepted once the
                // callback's task has finished.
                if (!string.IsNullOrWhiteSpace(line))
                {
                    await onVaultPath(line);
                }
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // A short pause keeps a repeatedly failing pipe from spinning the loop.
                await Task.Delay(250, token).ConfigureAwait(false);
            }
        }
    }
}
