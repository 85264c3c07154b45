/*
 * Listens on a named pipe for one-line JSON notifications about pending protection and raises
 * PendingProtectionChanged for each one that is valid. Start launches a background loop. On each
 * pass the loop creates a fresh inbound pipe instance, waits for a client, reads a single line,
 * handles it, and disposes the pipe before listening again. Dispose cancels the shared token
 * source, which interrupts the wait, read or delay and ends the loop. IO, access and JSON errors
 * are logged and followed by a short pause.
 */
using System.IO.Pipes;
using System.Text.Json;

namespace SuperWatchDog.UI.Services;

/// <summary>
/// IsCancelled is true for a PendingProtectionCancelled command and false for
/// PendingProtectionChanged.
/// </summary>
internal sealed record PendingProtectionNotification(
    string TriggerEventId,
    string TriggerSource,
    bool IsCancelled);

internal sealed class PendingProtectionNotifyServer : IDisposable
{
    /// <summary>
    /// The sending side must connect using this exact pipe name.
    /// </summary>
    private const string PipeName = "SuperWatchDog.UI.Notify";

    private readonly CancellationTokenSource _cancellation = new();
    private Task? _listenTask;
    private bool _disposed;

    public event EventHandler<PendingProtectionNotification>? PendingProtectionChanged;

    public void Start()
    {
        // Repeated calls to Start are no-ops, so at most one listen loop runs per instance.
        if (_listenTask != null)
        {
            return;
        }

        _listenTask = Task.Run(ListenLoopAsync);
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        // Cancelling makes the awaited connection wait, line read or delay throw
        // OperationCanceledException, and the loop treats that as its exit signal.
        _cancellation.Cancel();
        _cancellation.Dispose();
    }

    private async Task ListenLoopAsync()
    {
        while (!_cancellation.IsCancellationRequested)
        {
            try
            {
                // The pipe is recreated for every connection, and only one message is read from
                // each.
                await using var pipe = new NamedPipeServerStream(
                    PipeName,
                    PipeDirection.In,
                    NamedPipeServerStream.MaxAllowedServerInstances,
                    PipeTransmissionMode.Byte,
                    PipeOptions.Asynchronous);
                await pipe.WaitForConnectionAsync(_cancellation.Token);
                // Encoding is detected from the stream, and -1 selects the default buffer size.
                // leaveOpen lets the pipe's own await using dispose it. Anything after the first
                // line is discarded together with the pipe.
                using var reader = new StreamReader(pipe, null, true, -1, leaveOpen: true);
                var line = await reader.ReadLineAsync(_cancellation.Token);
                HandleMessage(line);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
            {
                LocalOperationLog.AppendEvent(
                    "Protection",
                    "PendingProtectionNotifyFailed",
                    "Logs.EventDetail.BackgroundActionFailed",
                    level: "Warning",
                    technicalDetail: ex.Message);
                // The 250 ms pause keeps a persistently failing pipe from spinning. Cancellation
                // during this delay escapes the catch block and ends the task.
                await Task.Delay(250, _cancellation.Token).ConfigureAwait(false);
            }
        }
    }

    private void HandleMessage(string? line)
    {
        // A client that disconnects without sending a line yields null here and is ignored.
        if (string.IsNullOrWhiteSpace(line))
        {
            return;
        }

        using var document = System.Text.Json.JsonDocument.Parse(line);
        var root = document.RootElement;
        if (!root.TryGetProperty("command", out var commandElement))
        {
            return;
        }

        var command = commandElement.GetString();
        // Commands are matched exactly and case-sensitively. Any other value, or a missing
        // command, is dropped.
        var isPending = string.Equals(
            command,
            "PendingProtectionChanged",
            StringComparison.Ordinal);
        var isCancelled = string.Equals(
            command,
            "PendingProtectionCancelled",
            StringComparison.Ordinal);
        if (!isPending && !isCancelled)
        {
            return;
        }

        // A message without a non-blank triggerEventId is dropped. triggerSource is optional and
        // defaults to empty.
        var triggerEventId = root.TryGetProperty("triggerEventId", out var triggerElement)
            ? triggerElement.GetString() ?? string.Empty
            : string.Empty;
        if (string.IsNullOrWhiteSpace(triggerEventId))
        {
            return;
        }

        var triggerSource = root.TryGetProperty("triggerSource", out var sourceElement)
            ? sourceElement.GetString() ?? string.Empty
            : string.Empty;
        // Runs on the listener's thread-pool thread, so handlers execute off the UI thread.
        PendingProtectionChanged?.Invoke(
            this,
            new PendingProtectionNotification(triggerEventId, triggerSource, isCancelled));
    }
}
