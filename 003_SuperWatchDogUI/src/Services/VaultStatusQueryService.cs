using SuperWatchDog.Shared.Ipc;

namespace SuperWatchDog.UI.Services;

/// <summary>
/// Sequence orders the queries as they were started, so a slow reply can be told from a newer one.
/// </summary>
internal sealed record VaultStatusQueryResult(
    bool IsAvailable,
    Dictionary<string, string> Payload,
    long Sequence);

/// <summary>
/// Reads vault and service state with QueryStatus; several pages refresh at once, so replies can
/// arrive out of order.
/// </summary>
internal sealed class VaultStatusQueryService
{
    private readonly IIpcClient _ipcClient;
    private readonly object _syncRoot = new();
    private long _lastStartedSequence;
    private long _lastAppliedSequence;

    public VaultStatusQueryService(IIpcClient ipcClient)
    {
        _ipcClient = ipcClient;
    }

    public async Task<VaultStatusQueryResult> QueryAsync(CancellationToken cancellationToken = default)
    {
        var sequence = Interlocked.Increment(ref _lastStartedSequence);
        var response = await _ipcClient.SendAsync(new IpcRequest { Command = IpcCommands.QueryStatus }, cancellationToken);
        var payload = new Dictionary<string, string>(response.Payload, StringComparer.OrdinalIgnoreCase);
        // MainWindow copies serviceHealth even from a failed reply, so a lost service must say so.
        if (!response.Success)
        {
            payload.TryAdd("serviceHealth", "Unavailable");
        }
        return new VaultStatusQueryResult(response.Success, payload, sequence);
    }

    /// <summary>
    /// True unless a newer result was already accepted; the caller applies an accepted result at
    /// once, so accepting it here marks it as the newest applied.
    /// </summary>
    public bool IsCurrent(VaultStatusQueryResult result)
    {
        lock (_syncRoot)
        {
            if (result.Sequence < _lastAppliedSequence)
            {
                return false;
            }
            _lastAppliedSequence = result.Sequence;
            return true;
        }
    }
}
