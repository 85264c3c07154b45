// Stand-in for the SuperWatchDog background service and the vision agent, not the real ones: it
// keeps its state in memory and does no vault encryption, device watching or protection of its own.
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using SuperWatchDog.Shared.Ipc;

namespace SuperWatchDog.Stubs;

/// <summary>
/// Serves the service pipe and the vision agent's pipe, one request line and one reply line per
/// connection, until Stop or the StopService command.
/// </summary>
public sealed partial class ServiceStandIn : IAsyncDisposable
{
    public const string ServicePipeName = NamedPipeIpcClient.PipeName;
    public const string AgentPipeName = "SuperWatchDog.VisionAgent";
    public const string NotifyPipeName = "SuperWatchDog.UI.Notify";
    private const int MaxLogEntries = 500;
    private static readonly TimeSpan JobDuration = TimeSpan.FromMilliseconds(300);
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private static readonly UTF8Encoding Utf8 = new(false);

    private readonly CancellationTokenSource _stop = new();
    // One lock for all state: requests are short, and jobs run their work under it too.
    private readonly object _sync = new();
    private readonly Dictionary<string, Task<IpcResponse>> _jobs = new();
    private readonly List<object> _log = new();

    public Task Completion { get; private set; } = Task.CompletedTask;

    public void Start()
    {
        Completion = Task.WhenAll(
            Task.Run(() => ServeAsync(ServicePipeName, HandleServiceLine)),
            Task.Run(() => ServeAsync(AgentPipeName, HandleAgentLine)));
    }

    public void Stop() => _stop.Cancel();

    public async ValueTask DisposeAsync()
    {
        Stop();
        await Completion;
    }

    private async Task ServeAsync(string pipeName, Func<string, string> handle)
    {
        var clients = new List<Task>();
        var pipe = NewServerInstance(pipeName);
        while (true)
        {
            try
            {
                await pipe.WaitForConnectionAsync(_stop.Token);
            }
            catch (OperationCanceledException)
            {
                await pipe.DisposeAsync();
                break;
            }

            // The next instance exists before the connected one can close: on Unix the last
            // instance to close takes the listening socket, and clients queued on it, with it.
            var connected = pipe;
            pipe = NewServerInstance(pipeName);
            clients.RemoveAll(client => client.IsCompleted);
            clients.Add(AnswerAsync(connected, handle));
        }

        // A reply already being written (StopService's own) still goes out before the end.
        await Task.WhenAll(clients);
    }

    /// <summary>
    /// The UI starts this program elevated (--ensure-service runs as administrator), so on
    /// Windows the pipes let signed-in users in, as a service's pipes must.
    /// </summary>
    private static NamedPipeServerStream NewServerInstance(string pipeName)
    {
        if (!OperatingSystem.IsWindows())
        {
            return new(pipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        }

        var security = new PipeSecurity();
        security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null), PipeAccessRights.ReadWrite, AccessControlType.Allow));
        security.AddAccessRule(new PipeAccessRule(WindowsIdentity.GetCurrent().User!, PipeAccessRights.FullControl, AccessControlType.Allow));
        return NamedPipeServerStreamAcl.Create(pipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 0, 0, security);
    }

    private static async Task AnswerAsync(NamedPipeServerStream pipe, Func<string, string> handle)
    {
        await using (pipe)
        {
            try
            {
                using var reader = new StreamReader(pipe, Utf8, false, 4096, leaveOpen: true);
                var line = await reader.ReadLineAsync();
                if (line is null)
                {
                    return;
                }

                await pipe.WriteAsync(Utf8.GetBytes(handle(line) + "\n"));
                await pipe.FlushAsync();
                if (OperatingSystem.IsWindows())
                {
                    pipe.WaitForPipeDrain();
                }
            }
            catch (IOException)
            {
                // The client left before its reply; there is no one to tell.
            }
        }
    }

    private string HandleServiceLine(string line)
    {
        IpcRequest? request = null;
        try
        {
            request = JsonSerializer.Deserialize<IpcRequest>(line, JsonOptions);
        }
        catch (JsonException)
        {
        }

        var response = request is null
            ? Fail("SWD_REQUEST_INVALID", "Service.Request.Invalid")
            : Dispatch(request.Command, request.Payload ?? new());
        Log(request?.Command ?? "-", response.Success, response.Code);
        return JsonSerializer.Serialize(response, JsonOptions);
    }

    /// <summary>
    /// Long commands answer at once with a job id; the work runs after a short delay and
    /// QueryServiceJob returns its result.
    /// </summary>
    private IpcResponse StartJob(string command, Dictionary<string, string> payload)
    {
        var jobId = "job-" + Guid.NewGuid().ToString("N");
        _jobs[jobId] = Task.Run(async () =>
        {
            await Task.Delay(JobDuration);
            lock (_sync)
            {
                return RunJob(command, payload);
            }
        });
        return JobRunning(jobId);
    }

    private IpcResponse QueryJob(Dictionary<string, string> payload)
    {
        var jobId = Value(payload, "jobId");
        if (!_jobs.TryGetValue(jobId, out var job))
        {
            return Fail("SWD_JOB_NOT_FOUND", "Service.Job.NotFound", ("jobId", jobId));
        }

        if (!job.IsCompleted)
        {
            return JobRunning(jobId);
        }

        var result = job.Result;
        result.Payload["jobId"] = jobId;
        result.Payload["jobState"] = result.Success ? "Completed" : "Failed";
        return result;
    }

    private static IpcResponse JobRunning(string jobId) =>
        Ok(new() { ["jobId"] = jobId, ["jobState"] = "Running" }, "Service.Job.Running");

    /// <summary>
    /// The service's own request log for QueryLogs, in the form of the UI's operation log entries.
    /// Payloads are left out, since they may hold passwords.
    /// </summary>
    private void Log(string command, bool success, string code)
    {
        lock (_sync)
        {
            _log.Add(new
            {
                timestamp = DateTimeOffset.Now,
                source = "Service",
                type = "IPC",
                level = success ? "Info" : "Warning",
                message = $"IPC operation completed command={command} success={Bool(success)} code={code}",
                code
            });
            if (_log.Count > MaxLogEntries)
            {
                _log.RemoveAt(0);
            }
        }
    }

    private static async Task NotifyUiAsync(string triggerEventId, string triggerSource)
    {
        try
        {
            await using var pipe = new NamedPipeClientStream(".", NotifyPipeName, PipeDirection.Out, PipeOptions.Asynchronous);
            await pipe.ConnectAsync(1000);
            var line = JsonSerializer.Serialize(new { command = "PendingProtectionChanged", triggerEventId, triggerSource });
            await pipe.WriteAsync(Utf8.GetBytes(line + "\n"));
            await pipe.FlushAsync();
        }
        catch (Exception exception) when (exception is TimeoutException or IOException or UnauthorizedAccessException)
        {
            // No UI listens; it finds the event on its next reconcile.
        }
    }

    private static IpcResponse Ok(Dictionary<string, string> payload, string messageKey = "Service.Command.Succeeded", params (string Name, string Value)[] args) =>
        new() { Success = true, Code = "SWD_OK", MessageKey = messageKey, MessageArgs = Args(args), Payload = payload };

    private static IpcResponse Fail(string code, string messageKey, params (string Name, string Value)[] args) =>
        new() { Success = false, Code = code, MessageKey = messageKey, MessageArgs = Args(args) };

    private static Dictionary<string, string> Args((string Name, string Value)[] args) =>
        args.ToDictionary(arg => arg.Name, arg => arg.Value);

    private static string Value(Dictionary<string, string> payload, string key, string fallback = "") =>
        payload.TryGetValue(key, out var value) && !string.IsNullOrWhiteSpace(value) ? value : fallback;

    private static bool Flag(Dictionary<string, string> payload, string key) =>
        payload.TryGetValue(key, out var value) && (value.Equals("true", StringComparison.OrdinalIgnoreCase) || value == "1");

    private static string Bool(bool value) => value ? "true" : "false";
}
