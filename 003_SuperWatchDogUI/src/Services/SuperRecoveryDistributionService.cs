/*
 * Finds, downloads and starts the SuperRecovery tool. FindInstallation reads the machine-wide
 * uninstall key, and Launch starts the exe it reports. GetLatestAsync and DownloadAsync both go
 * through readReleaseAsync, which fetches and checks a JSON release index from two index URLs.
 * DownloadAsync then streams the setup file from each candidate URL into a randomly named file and
 * keeps it as SuperRecoverySetup.exe only when its SHA-256 matches the index. LaunchInstaller
 * hashes that file again before starting it, so callers should pass it the path and hash from the
 * download result.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Win32;
using SuperWatchDog.Shared.Diagnostics;

namespace SuperWatchDog.UI.Services;

internal sealed partial class SuperRecoveryDistributionService
{
    /// <summary>
    /// Tried together with FallbackIndexUrl in the order HttpsEndpointFailover.Order returns, and
    /// each outcome is reported back through ReportSuccess or ReportFailure.
    /// </summary>
    private const string PrimaryIndexUrl =
        "https://downloads.example/super-recovery/release-index/stable.json";
    private const string FallbackIndexUrl =
        "https://203.0.113.10/super-recovery/release-index/stable.json";

    /// <summary>
    /// Every instance built with the parameterless constructor shares this one client.
    /// </summary>
    private static readonly HttpClient SharedHttpClient = new() { Timeout = TimeSpan.FromSeconds(30) };
    private readonly HttpClient _httpClient;
    /// <summary>
    /// Opened under HKEY_LOCAL_MACHINE and read-only, so the lookup reflects a machine-wide
    /// install.
    /// </summary>
    private const string UninstallRegistryPath =
        @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\SuperRecovery";

    internal SuperRecoveryDistributionService() : this(SharedHttpClient)
    {
    }

    /// <summary>
    /// Tests hand in a client whose handler answers in the process, so no request leaves it.
    /// </summary>
    internal SuperRecoveryDistributionService(HttpClient httpClient)
    {
        _httpClient = httpClient;
    }

    /// <summary>
    /// Reports an installation only when SuperRecovery.exe exists inside InstallLocation. Version
    /// is an empty string when DisplayVersion is missing, even if the exe is found.
    /// </summary>
    internal SuperRecoveryInstallation FindInstallation()
    {
        try
        {
            using var uninstall = Registry.LocalMachine.OpenSubKey(UninstallRegistryPath, writable: false);
            var location = uninstall?.GetValue("InstallLocation") as string;
            var version = uninstall?.GetValue("DisplayVersion") as string ?? string.Empty;
            // A missing or blank InstallLocation gives an empty path, and File.Exists returns
            // false for that, so the result is "not installed".
            var executable = string.IsNullOrWhiteSpace(location)
                ? string.Empty
                : Path.GetFullPath(Path.Combine(location, "SuperRecovery.exe"));
            return File.Exists(executable)
                ? new SuperRecoveryInstallation(true, executable, version)
                : new SuperRecoveryInstallation(false, string.Empty, string.Empty);
        }
        // 已安装入口不是可信边界；注册表异常不能阻断安全方舟自带工具的发布与校验链路。
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException or ArgumentException or System.Security.SecurityException)
        {
            return new SuperRecoveryInstallation(false, string.Empty, string.Empty);
        }
    }

    /// <summary>
    /// The Process object is disposed right away, which releases only the handle and leaves the
    /// started program running. The result says only whether a Process object was returned.
    /// </summary>
    internal bool Launch(string executablePath)
    {
        using var process = launch(executablePath, string.Empty);
        return process is not null;
    }

    /// <summary>
    /// Completes with null when no index endpoint yields a valid release.
    /// </summary>
    internal Task<SuperRecoveryRelease> GetLatestAsync(CancellationToken cancellationToken)
    {
        return readReleaseAsync(cancellationToken);
    }

    /// <summary>
    /// Returns Failed when no release is found or the path checks fail. Otherwise it tries each
    /// candidate URL in turn until one gives a file with the expected hash, and returns Failed if
    /// none does.
    /// </summary>
    internal async Task<SuperRecoveryDownloadResult> DownloadAsync(
        IProgress<int> progress,
        CancellationToken cancellationToken)
    {
        var release = await readReleaseAsync(cancellationToken);
        if (release is null)
            return SuperRecoveryDownloadResult.Failed;
        // The folder is per user, under LocalApplicationData\SuperWatchDog\SuperRecovery\download.
        var parent = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "SuperWatchDog", "SuperRecovery", "download");
        Directory.CreateDirectory(parent);
        var setupPath = Path.Combine(parent, "SuperRecoverySetup.exe");
        var partialPath = setupPath + ".part";
        // 随机后缀避免多个遗留进程或攻击者预创建固定名称造成跨次下载权限混淆。
        var randomPart = partialPath + "." + Convert.ToHexString(
            RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
        // After canonicalisation, both files must sit directly in the folder, and the temporary
        // name must extend "<setup>.part.". Any mismatch fails before any network request.
        var canonicalParent = Path.GetFullPath(parent);
        var canonicalSetup = Path.GetFullPath(setupPath);
        var canonicalRandom = Path.GetFullPath(randomPart);
        if (!string.Equals(Path.GetDirectoryName(canonicalSetup), canonicalParent, StringComparison.OrdinalIgnoreCase)
            || !string.Equals(Path.GetDirectoryName(canonicalRandom), canonicalParent, StringComparison.OrdinalIgnoreCase)
            || !string.Equals(Path.GetFileName(canonicalSetup), "SuperRecoverySetup.exe", StringComparison.OrdinalIgnoreCase)
            || !canonicalRandom.StartsWith(canonicalSetup + ".part.", StringComparison.OrdinalIgnoreCase))
        {
            return SuperRecoveryDownloadResult.Failed;
        }
        // Each setup URL may expand into several official endpoints. Distinct drops repeated URIs
        // before the failover ordering.
        foreach (var endpoint in HttpsEndpointFailover.Order([.. release.SetupUrls.SelectMany(expandOfficialEndpoints).Distinct()]))
        {
        // Reset for every endpoint. While it stays false, the finally block removes the temporary
        // file.
        var installerCommitted = false;
        try
        {
            // ResponseHeadersRead lets the body stream straight to disk instead of being buffered
            // in memory first.
            using var response = await _httpClient.GetAsync(
                endpoint,
                HttpCompletionOption.ResponseHeadersRead,
                cancellationToken);
            response.EnsureSuccessStatusCode();
            using var source = await response.Content.ReadAsStreamAsync(cancellationToken);
            // CreateNew throws IOException if the name already exists. That is caught below as a
            // failure of this endpoint.
            await using (var target = new FileStream(
                             randomPart,
                             FileMode.CreateNew,
                             FileAccess.Write,
                             FileShare.None,
                             81920,
                             FileOptions.Asynchronous))
            {
                // The body streams to disk with no length limit; only the hash check below decides
                // whether it is kept. Progress is measured against the size the index gives.
                var buffer = new byte[81920];
                long received = 0;
                int read;
                while ((read = await source.ReadAsync(buffer, cancellationToken)) > 0)
                {
                    await target.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                    received += read;
                    // SizeBytes is always above zero after readReleaseAsync validation. For
                    // example, 50 MB received of 200 MB reports 25, and any overrun is capped at
                    // 100.
                    progress.Report((int)Math.Min(100, received * 100 / release.SizeBytes));
                }
            }
            // On a mismatch, continue still runs the finally block, which deletes the file. The
            // endpoint is not reported as failed.
            if (!await hasExpectedHashAsync(randomPart, release.Sha256, cancellationToken))
            {
                // 校验必须发生在公开文件显现前；校验失败后不能留下任何可启动入口。
                continue;
            }
            // The flag is set only after the move returns, so a move that throws still leaves the
            // temporary file to be deleted.
            moveKnownRandomInstaller(randomPart, setupPath);
            installerCommitted = true;
            HttpsEndpointFailover.ReportSuccess(endpoint);
            return new SuperRecoveryDownloadResult(true, setupPath, release.Sha256);
        }
        catch (Exception exception) when (
            exception is HttpRequestException or JsonException or IOException or TaskCanceledException)
        {
            // Cancellation by the caller propagates. A TaskCanceledException without a cancelled
            // token, such as a client timeout, counts as an endpoint failure.
            if (exception is TaskCanceledException && cancellationToken.IsCancellationRequested)
                throw;
            HttpsEndpointFailover.ReportFailure(endpoint);
        }
        finally
        {
            // File.Delete does not throw for a missing file, so this also covers the case where
            // the stream was never created.
            if (!installerCommitted)
            {
                Exception? deleteFailure = null;
                try
                {
                    File.Delete(randomPart);
                }
                catch (IOException exception)
                {
                    deleteFailure = exception;
                }
                catch (UnauthorizedAccessException exception)
                {
                    deleteFailure = exception;
                }
                // A failed delete is rethrown with its original stack. That ends the whole
                // download instead of trying further endpoints.
                if (deleteFailure is not null)
                    ExceptionDispatchInfo.Capture(deleteFailure).Throw();
            }
        }
        }
        // Reached only after every candidate endpoint failed or gave a file with the wrong hash.
        return SuperRecoveryDownloadResult.Failed;
    }

    /// <summary>
    /// Hashes the file again just before starting it. It returns null for a wrong hash, a missing
    /// or unreadable file, or a failed start. The caller owns the returned Process. update adds the
    /// "/update" argument.
    /// </summary>
    internal Process? LaunchInstaller(string setupPath, string expectedSha256, bool update)
    {
        return hasExpectedHash(setupPath, expectedSha256)
            ? launch(setupPath, update ? "/update" : string.Empty)
            : null;
    }

    /// <summary>
    /// Returns the first index that passes every check and has a parseable version. It returns null
    /// when no endpoint gives one.
    /// </summary>
    private async Task<SuperRecoveryRelease> readReleaseAsync(CancellationToken cancellationToken)
    {
        foreach (var endpoint in HttpsEndpointFailover.Order([
                     new Uri(PrimaryIndexUrl),
                     new Uri(FallbackIndexUrl)
                 ]))
        {
        try
        {
            using var response = await _httpClient.GetAsync(endpoint, cancellationToken);
            response.EnsureSuccessStatusCode();
            // 索引一定很小；先有界缓冲读取，避免异常端点以无界响应占用管理员进程内存。
            await response.Content.LoadIntoBufferAsync(1024 * 1024);
            await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
            var index = await JsonSerializer.DeserializeAsync<ReleaseIndex>(
                stream,
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true },
                cancellationToken);
            // Product and channel compare case-sensitively. The size must be 1 to 2147483648 bytes
            // (2 GiB). The hash must be 64 hex characters after normalisation.
            if (index?.Schema == 1
                && index.Product == "SuperRecovery"
                && index.Channel == "stable"
                && index.Setup is not null
                && Uri.TryCreate(index.Setup.Url, UriKind.Absolute, out var setupUri)
                && isAllowedHttps(setupUri)
                && index.Setup.SizeBytes > 0
                && index.Setup.SizeBytes <= 2147483648
                && tryNormalizeHash(index.Setup.Sha256, out var hash))
            {
                // Success is reported before the version is parsed. An unparseable version moves
                // on to the next endpoint without a failure report.
                HttpsEndpointFailover.ReportSuccess(endpoint);
                if (System.Version.TryParse(index.Version, out var version))
                {
                    // The main URL always comes first. A mirror is added only if it passes the
                    // same host rules and differs from the main URL.
                    var locations = new List<Uri> { setupUri };
                    // 镜像即使在发布索引中篡改，也必须继续遵守同一 TLS 域名与 SHA-256 契约。
                    if (Uri.TryCreate(index.Setup.MirrorUrl, UriKind.Absolute, out var mirrorUri)
                        && isAllowedHttps(mirrorUri)
                        && !locations.Contains(mirrorUri))
                        locations.Add(mirrorUri);
                    return new SuperRecoveryRelease(version, locations, index.Setup.SizeBytes, hash);
                }
                continue;
            }
            HttpsEndpointFailover.ReportFailure(endpoint);
        }
        catch (Exception exception) when (
            exception is HttpRequestException or JsonException or IOException or TaskCanceledException)
        {
            if (exception is TaskCanceledException && cancellationToken.IsCancellationRequested)
                throw;
            HttpsEndpointFailover.ReportFailure(endpoint);
        }
        }
        return null;
    }

    /// <summary>
    /// Shape of the release index JSON. Property names are matched case-insensitively during
    /// deserialisation.
    /// </summary>
    internal sealed class ReleaseIndex
    {
        public int Schema { get; init; }
        public string Product { get; init; } = string.Empty;
        public string Channel { get; init; } = string.Empty;
        public string Version { get; init; } = string.Empty;
        public SetupInfo? Setup { get; init; }
    }

    internal sealed class SetupInfo
    {
        public string Url { get; init; } = string.Empty;
        public string MirrorUrl { get; init; } = string.Empty;
        public string Sha256 { get; init; } = string.Empty;
        public long SizeBytes { get; init; }
    }

    /// <summary>
    /// A URL on an official host with no query or fragment is replaced by the endpoint list that
    /// HttpsEndpointFailover.OfficialEndpoints builds for its path. Any other URL is used as is.
    /// </summary>
    private static IReadOnlyList<Uri> expandOfficialEndpoints(Uri setupUri)
    {
        // 只重排本产品可信目录内的官方 HTTPS 端点；其他域名仍由发布索引自身决定。
        if (isOfficialHost(setupUri.Host)
            && string.IsNullOrWhiteSpace(setupUri.Query)
            && string.IsNullOrWhiteSpace(setupUri.Fragment))
            return HttpsEndpointFailover.OfficialEndpoints(setupUri.AbsolutePath);
        return [setupUri];
    }

    private static bool isAllowedHttps(Uri uri)
    {
        return string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)
               && uri.IsDefaultPort
               && string.IsNullOrWhiteSpace(uri.UserInfo)
               && (isOfficialHost(uri.Host)
                   || string.Equals(uri.Host, "github.com", StringComparison.OrdinalIgnoreCase)
                   || string.Equals(
                       uri.Host, "objects.githubusercontent.com", StringComparison.OrdinalIgnoreCase));
    }

    private static bool isOfficialHost(string host)
    {
        return string.Equals(host, "downloads.example", StringComparison.OrdinalIgnoreCase)
               || string.Equals(host, "www.downloads.example", StringComparison.OrdinalIgnoreCase)
               || string.Equals(host, "203.0.113.10", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Trims and lowercases the value, so " ABC…" with 64 hex digits becomes "abc…". Anything of
    /// another length or with non-hex characters fails.
    /// </summary>
    private static bool tryNormalizeHash(string value, out string normalized)
    {
        normalized = value.Trim().ToLowerInvariant();
        return normalized.Length == 64 && normalized.All(Uri.IsHexDigit);
    }

    /// <summary>
    /// File errors propagate to the caller. In DownloadAsync, an IOException counts as an endpoint
    /// failure.
    /// </summary>
    private static async Task<bool> hasExpectedHashAsync(
        string path,
        string expected,
        CancellationToken cancellationToken)
    {
        await using var stream = new FileStream(
            path,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read,
            81920,
            FileOptions.Asynchronous);
        var hash = await SHA256.HashDataAsync(stream, cancellationToken);
        // Convert.ToHexString gives uppercase, so the lowercase expected hash is compared ignoring
        // case.
        return string.Equals(Convert.ToHexString(hash), expected, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// This synchronous copy turns IO and access errors into false instead of throwing.
    /// </summary>
    private static bool hasExpectedHash(string path, string expected)
    {
        try
        {
            using var stream = new FileStream(
                path,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read,
                81920,
                FileOptions.None);
            // 启动前复核文件内容，防止下载和用户点击之间的替换绕过发布清单。
            var hash = SHA256.HashData(stream);
            return string.Equals(Convert.ToHexString(hash), expected, StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>
    /// Returns null for a missing file or a failed start. Because it uses the shell, paths are
    /// opened as documents would be, not through CreateProcess directly.
    /// </summary>
    private static Process? launch(string path, string arguments)
    {
        if (!File.Exists(path)) return null;
        try
        {
            return Process.Start(new ProcessStartInfo
            {
                FileName = path,
                Arguments = arguments,
                UseShellExecute = true
            });
        }
        catch (Exception exception) when (exception is InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            return null;
        }
    }
}
