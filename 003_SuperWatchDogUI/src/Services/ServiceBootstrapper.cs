using System.Diagnostics;
using SuperWatchDog.Shared.Ipc;

namespace SuperWatchDog.UI.Services;

public sealed class ServiceBootstrapper
{
    private readonly IIpcClient _ipcClient;
    private readonly SemaphoreSlim _ensureStartedGate = new(1, 1);

    public ServiceBootstrapper(IIpcClient ipcClient)
    {
        _ipcClient = ipcClient;
    }

    public async Task<ServiceBootstrapResult> EnsureStartedAsync(CancellationToken cancellationToken = default)
    {
        await _ensureStartedGate.WaitAsync(cancellationToken);
        try
        {
            var status = await _ipcClient.SendAsync(new IpcRequest { Command = IpcCommands.QueryStatus }, cancellationToken);
            if (status.Success)
            {
                return ServiceBootstrapResult.Succeeded();
            }

            var servicePath = ResolveServiceExecutablePath();
            if (servicePath is null)
            {
                return ServiceBootstrapResult.Failed("Service.Bootstrap.BinaryMissing", "Service executable was not found.");
            }

            try
            {
                var startInfo = new ProcessStartInfo
                {
                    FileName = servicePath,
                    Arguments = "--ensure-service",
                    UseShellExecute = true,
                    Verb = "runas",
                    WindowStyle = ProcessWindowStyle.Hidden
                };

                using var process = Process.Start(startInfo);
                if (process is null)
                {
                    return ServiceBootstrapResult.Failed("Service.Start.Failed", "Unable to start the service bootstrap process.");
                }

                await process.WaitForExitAsync(cancellationToken);
                if (process.ExitCode != 0)
                {
                    return ServiceBootstrapResult.Failed("Service.Start.Failed", $"Service bootstrap process exited with code {process.ExitCode}.");
                }
            }
            catch (System.ComponentModel.Win32Exception exception) when (exception.NativeErrorCode == 1223)
            {
                return ServiceBootstrapResult.Failed("Service.Bootstrap.Cancelled", "Administrator approval was cancelled.");
            }
            catch (Exception exception) when (exception is IOException or System.ComponentModel.Win32Exception or InvalidOperationException)
            {
                return ServiceBootstrapResult.Failed("Service.Start.Failed", exception.Message);
            }

            var afterStart = await _ipcClient.SendAsync(new IpcRequest { Command = IpcCommands.QueryStatus }, cancellationToken);
            if (!afterStart.Success)
            {
                return ServiceBootstrapResult.Failed("Service.Start.Failed", afterStart.TechnicalDetail);
            }

            return ServiceBootstrapResult.Succeeded();
        }
        finally
        {
            _ensureStartedGate.Release();
        }
    }

    private static string? ResolveServiceExecutablePath()
    {
        var sibling = Path.Combine(AppContext.BaseDirectory, "SuperWatchDog.Service.exe");
        if (File.Exists(sibling))
        {
            return sibling;
        }

        return null;
    }

    private static string? FindWorkspaceRoot(string startDirectory)
    {
        for (var current = new DirectoryInfo(startDirectory); current is not null; current = current.Parent)
        {
            if (File.Exists(Path.Combine(current.FullName, "src", "SuperWatchDog.sln")))
            {
                return current.FullName;
            }

            if (File.Exists(Path.Combine(current.FullName, "SuperWatchDog.sln")))
            {
                return current.Parent?.FullName;
            }
        }

        return null;
    }

    private static bool IsDebugBuild()
    {
#if DEBUG
        return true;
#else
        return false;
#endif
    }
}

public sealed record ServiceBootstrapResult(bool Success, string MessageKey, string TechnicalDetail)
{
    public static ServiceBootstrapResult Succeeded()
        => new(true, "Service.Start.Succeeded", string.Empty);

    public static ServiceBootstrapResult Failed(string messageKey, string technicalDetail)
        => new(false, messageKey, technicalDetail);
}
