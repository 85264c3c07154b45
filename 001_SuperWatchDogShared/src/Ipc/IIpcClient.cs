namespace SuperWatchDog.Shared.Ipc;

public interface IIpcClient
{
    Task<IpcResponse> SendAsync(IpcRequest request, CancellationToken cancellationToken = default);
}
