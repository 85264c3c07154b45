using System.IO.Pipes;
using System.Text;
using System.Text.Json;

namespace SuperWatchDog.Shared.Ipc;

/// <summary>
/// Talks to the background service: one request per connection, one UTF-8 JSON line each way.
/// </summary>
public sealed class NamedPipeIpcClient : IIpcClient
{
    public const string PipeName = "SuperWatchDog.Service";
    private const int ConnectTimeoutMilliseconds = 3000;
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Callers read failures from Success, so transport faults come back as a failed reply;
    /// only cancellation is thrown.
    /// </summary>
    public async Task<IpcResponse> SendAsync(IpcRequest request, CancellationToken cancellationToken = default)
    {
        try
        {
            await using var pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
            await pipe.ConnectAsync(ConnectTimeoutMilliseconds, cancellationToken).ConfigureAwait(false);
            var encoding = new UTF8Encoding(false);
            await using var writer = new StreamWriter(pipe, encoding, leaveOpen: true);
            await writer.WriteLineAsync(JsonSerializer.Serialize(request, JsonOptions).AsMemory(), cancellationToken).ConfigureAwait(false);
            await writer.FlushAsync(cancellationToken).ConfigureAwait(false);
            using var reader = new StreamReader(pipe, encoding, false, 4096, leaveOpen: true);
            var line = await reader.ReadLineAsync(cancellationToken).ConfigureAwait(false);
            if (string.IsNullOrWhiteSpace(line))
            {
                throw new IOException("The service closed the pipe without a reply.");
            }

            return JsonSerializer.Deserialize<IpcResponse>(line, JsonOptions)
                ?? throw new IOException("The service sent an empty reply.");
        }
        catch (Exception exception) when (exception is TimeoutException or IOException or UnauthorizedAccessException or JsonException)
        {
            return new IpcResponse
            {
                Success = false,
                Code = "SWD_SERVICE_UNAVAILABLE",
                MessageKey = "Error.Service.Unavailable",
                TechnicalDetail = exception.Message
            };
        }
    }
}
