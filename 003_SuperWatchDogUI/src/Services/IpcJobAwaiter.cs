using SuperWatchDog.Shared.Ipc;

namespace SuperWatchDog.UI.Services;

/// <summary>
/// Long service commands answer with a job id at once; this waits for the job's own result.
/// </summary>
internal static class IpcJobAwaiter
{
    private static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(500);
    private static readonly TimeSpan DefaultTimeout = TimeSpan.FromMinutes(5);

    public static async Task<IpcResponse> SendAndAwaitCompletionAsync(IIpcClient ipcClient, IpcRequest request, TimeSpan? timeout = null)
    {
        var response = await ipcClient.SendAsync(request);
        if (!response.Success || !response.Payload.TryGetValue("jobId", out var jobId) || string.IsNullOrWhiteSpace(jobId))
        {
            return response;
        }

        var deadline = DateTimeOffset.UtcNow + (timeout ?? DefaultTimeout);
        while (!IsFinished(response))
        {
            if (DateTimeOffset.UtcNow >= deadline)
            {
                return new IpcResponse
                {
                    Success = false,
                    Code = "SWD_JOB_TIMEOUT",
                    MessageKey = "Error.Job.Timeout",
                    TechnicalDetail = $"Job {jobId} ({request.Command}) did not finish in time."
                };
            }

            await Task.Delay(PollInterval);
            response = await ipcClient.SendAsync(new IpcRequest
            {
                Command = IpcCommands.QueryServiceJob,
                Payload = new Dictionary<string, string> { ["jobId"] = jobId }
            });
            // An unknown job or a lost service ends the wait with that failure.
            if (!response.Success && !IsFinished(response))
            {
                return response;
            }
        }

        return response;
    }

    private static bool IsFinished(IpcResponse response) =>
        response.Payload.TryGetValue("jobState", out var state) && state is "Completed" or "Failed";
}
