/*
 * Turns the service's status reply into a localized presence snapshot for the UI, fetched over
 * IPC. The constructor sets a localized NotInstalled snapshot and starts a first refresh without
 * awaiting it. Later refreshes are started by callers. A refresh that actually runs stores its
 * snapshot under a lock for CurrentSnapshot readers and then raises SnapshotChanged. A refresh
 * that arrives while another is running, or after disposal, returns without publishing. Each
 * factory on the snapshot record pairs a PresenceState with localized state text and a detail
 * string.
 */
using SuperWatchDog.Shared.Ipc;

namespace SuperWatchDog.UI.Services;

public sealed record PresenceMonitorSnapshot(
    PresenceState State,
    string StateText,
    string Detail)
{
    /// <summary>
    /// Uses the keys themselves as text. The field initializer relies on this because _i18n is not
    /// set yet, and the constructor then replaces the snapshot with a localized one.
    /// </summary>
    public static PresenceMonitorSnapshot NotInstalled() => NotInstalled(key => key);

    /// <summary>
    /// Unlike the other factories, this one also localizes its own detail; the others take detail
    /// text ready-made.
    /// </summary>
    public static PresenceMonitorSnapshot NotInstalled(Func<string, string> text) =>
        new(PresenceState.NotInstalled, text("Presence.Monitor.State.NotInstalled"), text("Presence.Monitor.Detail.NotInstalled"));

    public static PresenceMonitorSnapshot Disabled(Func<string, string> text, string detail) =>
        new(PresenceState.Disabled, text("Presence.Monitor.State.Disabled"), detail);

    public static PresenceMonitorSnapshot Installed(Func<string, string> text, string detail) =>
        new(PresenceState.Installed, text("Presence.Monitor.State.Installed"), detail);

    public static PresenceMonitorSnapshot Preparing(Func<string, string> text, string detail) =>
        new(PresenceState.Preparing, text("Presence.Monitor.State.Preparing"), detail);

    public static PresenceMonitorSnapshot Running(Func<string, string> text, string detail) =>
        new(PresenceState.Running, text("Presence.Monitor.State.Running"), detail);

    public static PresenceMonitorSnapshot CameraUnavailable(Func<string, string> text, string detail) =>
        new(PresenceState.CameraUnavailable, text("Presence.Monitor.State.CameraUnavailable"), detail);

    public static PresenceMonitorSnapshot AgentUnavailable(Func<string, string> text, string detail) =>
        new(PresenceState.AgentUnavailable, text("Presence.Monitor.State.AgentUnavailable"), detail);

    public static PresenceMonitorSnapshot Unavailable(Func<string, string> text, string detail) =>
        new(PresenceState.Unavailable, text("Presence.Monitor.State.Unavailable"), detail);
}

/// <summary>
/// Samples App-owned presence status through IPC only. It never reads camera frames
/// or evidence pixels in the UI process.
/// </summary>
public sealed class PresenceMonitorService : IDisposable
{
    private readonly IIpcClient _ipcClient;
    private readonly I18nService _i18n;
    /// <summary>
    /// Lock object for writes and reads of _currentSnapshot, which happen on the refreshing task
    /// and on CurrentSnapshot callers.
    /// </summary>
    private readonly object _syncRoot = new();
    private PresenceMonitorSnapshot _currentSnapshot = PresenceMonitorSnapshot.NotInstalled();
    /// <summary>
    /// Stays set while a refresh is in progress, so overlapping RefreshAsync calls return at once
    /// instead of sending a second query.
    /// </summary>
    private bool _queryRunning;
    private bool _disposed;

    public event Action<PresenceMonitorSnapshot>? SnapshotChanged;

    public PresenceMonitorSnapshot CurrentSnapshot
    {
        get
        {
            lock (_syncRoot)
            {
                return _currentSnapshot;
            }
        }
    }

    public PresenceMonitorService(IIpcClient ipcClient, I18nService? i18n = null)
    {
        _ipcClient = ipcClient;
        _i18n = i18n ?? new I18nService("auto");
        _currentSnapshot = PresenceMonitorSnapshot.NotInstalled(Text);
        // The constructor does not wait for this query, so CurrentSnapshot starts as NotInstalled.
        // If the reply arrives synchronously, subscribers added after construction miss that first
        // publish.
        _ = RefreshAsync();
    }

    public async Task RefreshAsync()
    {
        if (_disposed || _queryRunning)
        {
            return;
        }

        _queryRunning = true;
        try
        {
            var response = await _ipcClient.SendAsync(new IpcRequest { Command = IpcCommands.QueryStatus });
            if (!response.Success)
            {
                Publish(PresenceMonitorSnapshot.Unavailable(Text, Text("Presence.Monitor.Detail.StatusUnavailable")));
                return;
            }

            // The installed flag accepts "true" in any casing or "1", and a missing key means
            // false.
            var installed = Flag(response.Payload, "visionAgentInstalled", false);
            var state = Value(response.Payload, "visionProtectionState", string.Empty);
            // A missing or blank agent status falls back to "Installed" or "NotInstalled". The
            // status arms below never match those values, so the final arm decides.
            var status = Value(response.Payload, "visionAgentStatus", installed ? "Installed" : "NotInstalled");
            // The protection state takes precedence over the agent status: a state of "Disabled"
            // with status "Running" yields Disabled. Status decides only when the state is empty
            // or unrecognized, picking Running with the LocalRunning detail, Preparing, or
            // CameraUnavailable. Otherwise the installed flag chooses between Installed and
            // NotInstalled. All matches are case-sensitive.
            var snapshot = state switch
            {
                "Disabled" => PresenceMonitorSnapshot.Disabled(Text, Text("Presence.Monitor.Detail.Disabled")),
                "Preparing" => PresenceMonitorSnapshot.Preparing(Text, Text("Presence.Monitor.Detail.Preparing")),
                "Protecting" => PresenceMonitorSnapshot.Running(Text, Text("Presence.Monitor.Detail.Running")),
                "CameraUnavailable" => PresenceMonitorSnapshot.CameraUnavailable(Text, Text("Presence.Monitor.Detail.CameraUnavailable")),
                "AgentUnavailable" => PresenceMonitorSnapshot.AgentUnavailable(Text, Text("Presence.Monitor.Detail.AgentUnavailable")),
                _ when status == "Running"
                    => PresenceMonitorSnapshot.Running(Text, Text("Presence.Monitor.Detail.LocalRunning")),
                _ when status is "Starting" or "StartingButNotReady"
                    => PresenceMonitorSnapshot.Preparing(Text, Text("Presence.Monitor.Detail.Preparing")),
                _ when status == "CameraUnavailable"
                    => PresenceMonitorSnapshot.CameraUnavailable(Text, Text("Presence.Monitor.Detail.CameraUnavailable")),
                _ => installed
                    ? PresenceMonitorSnapshot.Installed(Text, Text("Presence.Monitor.Detail.Installed"))
                    : PresenceMonitorSnapshot.NotInstalled(Text)
            };
            Publish(snapshot);
        }
        catch
        {
            Publish(PresenceMonitorSnapshot.Unavailable(Text, Text("Presence.Monitor.Detail.ReadFailed")));
        }
        finally
        {
            // Cleared on every path so that a later RefreshAsync can run after a failure.
            _queryRunning = false;
        }
    }

    /// <summary>
    /// The key doubles as its own fallback, so a missing translation shows the raw key.
    /// </summary>
    private string Text(string key) => _i18n.GetString(key, key);

    private void Publish(PresenceMonitorSnapshot snapshot)
    {
        lock (_syncRoot)
        {
            _currentSnapshot = snapshot;
        }

        // Raised outside the lock on whichever thread finished the query, so handlers never run
        // while the lock is held.
        SnapshotChanged?.Invoke(snapshot);
    }

    /// <summary>
    /// Unlike the coordinator's Flag, "1" also counts as true here, and a missing key returns the
    /// supplied fallback.
    /// </summary>
    private static bool Flag(Dictionary<string, string> payload, string key, bool fallback) =>
        payload.TryGetValue(key, out var value) ? string.Equals(value, "true", StringComparison.OrdinalIgnoreCase) || value == "1" : fallback;

    /// <summary>
    /// Blank values count as missing and return the fallback.
    /// </summary>
    private static string Value(Dictionary<string, string> payload, string key, string fallback) =>
        payload.TryGetValue(key, out var value) && !string.IsNullOrWhiteSpace(value) ? value : fallback;

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // Only stops future refreshes from starting. A query already in flight still publishes,
        // and SnapshotChanged subscribers are kept.
        _disposed = true;
    }
}
