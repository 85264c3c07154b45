/*
 * Reconciles the UI's pending trigger event with the service over IPC. ReconcileAsync first asks
 * whether a trigger is pending. If the pending id matches the caller's id, it reports the event as
 * already known. Otherwise it claims the event and returns the claim reply. A one-slot semaphore
 * lets only one reconcile run at a time, and an overlapping caller gets Busy at once instead of
 * waiting. Every result carries a case-insensitive payload, which is empty unless the state is
 * Existing or Claimed.
 */
using SuperWatchDog.Shared.Ipc;

namespace SuperWatchDog.UI.Services;

/// <summary>
/// None means no trigger is pending. Existing means the pending id equals the caller's id, and
/// Claimed means a different pending event was claimed. Busy means another reconcile held the gate.
/// Unavailable covers a failed query or claim, and an active trigger reported without an id.
/// </summary>
internal enum PendingProtectionReconcileState
{
    None,
    Existing,
    Claimed,
    Busy,
    Unavailable
}

internal sealed record PendingProtectionReconcileResult(
    PendingProtectionReconcileState State,
    IReadOnlyDictionary<string, string> Payload)
{
    /// <summary>
    /// Uses case-insensitive keys so that lookups behave the same as on the Existing and Claimed
    /// payload copies.
    /// </summary>
    public static PendingProtectionReconcileResult Empty(PendingProtectionReconcileState state) =>
        new(state, new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase));
}

internal sealed class PendingProtectionEventCoordinator
{
    private readonly IIpcClient _ipcClient;
    private readonly SemaphoreSlim _gate = new(1, 1);

    public PendingProtectionEventCoordinator(IIpcClient ipcClient)
    {
        _ipcClient = ipcClient;
    }

    public async Task<PendingProtectionReconcileResult> ReconcileAsync(
        string currentTriggerEventId,
        CancellationToken cancellationToken = default)
    {
        // A zero timeout tries the gate without waiting. This return happens before the try, so
        // the finally never releases a gate that was not taken.
        if (!await _gate.WaitAsync(0, cancellationToken))
        {
            return PendingProtectionReconcileResult.Empty(PendingProtectionReconcileState.Busy);
        }

        try
        {
            // Exceptions from SendAsync are not caught here. They propagate to the caller after
            // the finally has released the gate.
            var queryResponse = await _ipcClient.SendAsync(
                new IpcRequest { Command = IpcCommands.QueryPendingTriggerEvent },
                cancellationToken);
            if (!queryResponse.Success)
            {
                return PendingProtectionReconcileResult.Empty(PendingProtectionReconcileState.Unavailable);
            }

            // The flag counts only when the key exists with the value "true" in any casing, so a
            // missing key or "1" reads as nothing pending.
            if (!Flag(queryResponse.Payload, "pendingTriggerActive"))
            {
                return PendingProtectionReconcileResult.Empty(PendingProtectionReconcileState.None);
            }

            var triggerEventId = Value(queryResponse.Payload, "triggerEventId");
            if (string.IsNullOrWhiteSpace(triggerEventId))
            {
                return PendingProtectionReconcileResult.Empty(PendingProtectionReconcileState.Unavailable);
            }

            // The comparison is ordinal, so the ids must match exactly. For example, a current id
            // of "abc" against a pending "ABC" is treated as a new event and claimed, and a null
            // current id always leads to a claim.
            if (string.Equals(currentTriggerEventId, triggerEventId, StringComparison.Ordinal))
            {
                return new PendingProtectionReconcileResult(
                    PendingProtectionReconcileState.Existing,
                    new Dictionary<string, string>(queryResponse.Payload, StringComparer.OrdinalIgnoreCase));
            }

            // The claim sends back the same id that the query just returned.
            var claimResponse = await _ipcClient.SendAsync(
                new IpcRequest
                {
                    Command = IpcCommands.ClaimPendingTriggerEvent,
                    Payload = new Dictionary<string, string> { ["triggerEventId"] = triggerEventId }
                },
                cancellationToken);
            if (!claimResponse.Success)
            {
                return PendingProtectionReconcileResult.Empty(PendingProtectionReconcileState.Unavailable);
            }

            return new PendingProtectionReconcileResult(
                PendingProtectionReconcileState.Claimed,
                new Dictionary<string, string>(claimResponse.Payload, StringComparer.OrdinalIgnoreCase));
        }
        finally
        {
            // Runs on every path once the gate is held, including thrown exceptions, so a failed
            // call never leaves later reconciles stuck at Busy.
            _gate.Release();
        }
    }

    private static bool Flag(IReadOnlyDictionary<string, string> payload, string key) =>
        payload.TryGetValue(key, out var value) && string.Equals(value, "true", StringComparison.OrdinalIgnoreCase);

    private static string Value(IReadOnlyDictionary<string, string> payload, string key) =>
        payload.TryGetValue(key, out var value) ? value : string.Empty;
}
