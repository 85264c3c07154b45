using System.Reflection;
using System.Text.Json;
using SuperWatchDog.Shared.Diagnostics;

namespace SuperWatchDog.UI.Services;

/// <summary>
/// Reads this app's release index, which has the shape of the SuperRecovery index and is read
/// with its classes, and compares its version with the running one.
/// </summary>
internal static class UpdateCheckService
{
    private const string IndexPath = "/super-watchdog/release-index/stable.json";
    private static readonly HttpClient HttpClient = new() { Timeout = TimeSpan.FromSeconds(30) };

    public static string CurrentAppVersion()
    {
        var version = typeof(UpdateCheckService).Assembly
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? "0.0.0";
        // The SDK appends the source revision after '+'; callers want the plain version.
        return version.Split('+')[0];
    }

    /// <summary>
    /// The running version without a pre-release suffix, as the release index compares it.
    /// </summary>
    internal static Version CurrentVersion()
    {
        return Version.Parse(CurrentAppVersion().Split('-')[0]);
    }

    internal static bool IsNewer(SuperRecoveryRelease release)
    {
        return release.Version > CurrentVersion();
    }

    /// <summary>
    /// Endpoints configured beside the app replace the official ones entirely.
    /// </summary>
    internal static IReadOnlyList<Uri> Endpoints(string applicationDirectory)
    {
        var configured = HttpsEndpointFailover.LoadConfiguredEndpoints(applicationDirectory, "update-check.json", IndexPath);
        return configured.Count > 0 ? configured : HttpsEndpointFailover.OfficialEndpoints(IndexPath);
    }

    /// <summary>
    /// Null when no endpoint gives a valid index; cancellation by the caller is rethrown.
    /// </summary>
    internal static async Task<SuperRecoveryRelease?> GetLatestAsync(CancellationToken cancellationToken)
    {
        foreach (var endpoint in HttpsEndpointFailover.Order(Endpoints(AppContext.BaseDirectory)))
        {
            try
            {
                using var response = await HttpClient.GetAsync(endpoint, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
                response.EnsureSuccessStatusCode();
                // The index is small; a bounded buffer keeps a faulty endpoint from filling memory.
                await response.Content.LoadIntoBufferAsync(1024 * 1024, cancellationToken);
                var release = ReadRelease(await response.Content.ReadAsStringAsync(cancellationToken));
                if (release is not null)
                {
                    HttpsEndpointFailover.ReportSuccess(endpoint);
                    return release;
                }
            }
            catch (Exception exception) when (
                exception is HttpRequestException or IOException or TaskCanceledException)
            {
                // A timeout also raises TaskCanceledException and counts as an endpoint failure.
                if (exception is TaskCanceledException && cancellationToken.IsCancellationRequested)
                    throw;
            }
            HttpsEndpointFailover.ReportFailure(endpoint);
        }
        return null;
    }

    /// <summary>
    /// Null unless every field the update dialog relies on matches; the setup URL is opened in
    /// the browser, so only https is accepted.
    /// </summary>
    internal static SuperRecoveryRelease? ReadRelease(string json)
    {
        try
        {
            var index = JsonSerializer.Deserialize<SuperRecoveryDistributionService.ReleaseIndex>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            if (index?.Schema == 1
                && index.Product == "SuperWatchDog"
                && index.Channel == "stable"
                && index.Setup is not null
                && Uri.TryCreate(index.Setup.Url, UriKind.Absolute, out var setupUri)
                && setupUri.Scheme == Uri.UriSchemeHttps
                && Version.TryParse(index.Version, out var version))
            {
                return new SuperRecoveryRelease(version, [setupUri], index.Setup.SizeBytes, index.Setup.Sha256);
            }
        }
        catch (JsonException)
        {
        }
        return null;
    }
}
