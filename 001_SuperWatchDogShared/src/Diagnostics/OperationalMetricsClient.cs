/*
 * Sends a single app_started event as JSON to the configured metrics endpoints, walking them in
 * failover order until one accepts it. The event goes out only when endpoints exist, the
 * installation ID file is valid and the version string is well formed; otherwise nothing happens.
 * No error reaches the caller, and the caller's own cancellation ends the loop silently. Every
 * failed attempt puts its endpoint into the cooldown shared with the crash-report client.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace SuperWatchDog.Shared.Diagnostics;

public static class OperationalMetricsClient
{
    /// <summary>
    /// IDs are "SWD-I-" followed by exactly 32 uppercase hex digits; lowercase hex does not match.
    /// </summary>
    private static readonly Regex InstallationIdPattern = new("^SWD-I-[A-F0-9]{32}$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Accepts "1.2.3", "1.2.3-beta.1" or "1.2.3+build5", with a suffix of at most 32 characters;
    /// "1.2" is rejected.
    /// </summary>
    private static readonly Regex VersionPattern = new(@"^[0-9]+\.[0-9]+\.[0-9]+(?:[-+][A-Za-z0-9.-]{1,32})?$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    public static IReadOnlyList<Uri> LoadEndpoints(string applicationDirectory)
    {
        return HttpsEndpointFailover.LoadConfiguredEndpoints(
            applicationDirectory,
            "operational-metrics.json",
            "/api/v1/operations/events");
    }

    public static Uri? LoadEndpoint(string applicationDirectory)
    {
        return LoadEndpoints(applicationDirectory).FirstOrDefault();
    }

    public static string? LoadInstallationId(string? commonApplicationData = null)
    {
        string root = string.IsNullOrWhiteSpace(commonApplicationData)
            ? Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData)
            : commonApplicationData;
        string idPath = Path.Combine(root, "SuperWatchDog", "config", "installation-id.txt");
        try
        {
            // Surrounding whitespace and a trailing newline are trimmed, and a missing or
            // unreadable file returns null through the catch.
            string value = File.ReadAllText(idPath).Trim();
            return InstallationIdPattern.IsMatch(value) ? value : null;
        }
        catch
        {
            return null;
        }
    }

    public static async Task SubmitAppStartedAsync(
        string applicationDirectory,
        string version,
        CancellationToken cancellationToken = default)
    {
        IReadOnlyList<Uri> endpoints = LoadEndpoints(applicationDirectory);
        // No folder is passed, so the ID always comes from the machine-wide common application
        // data folder.
        string? installationId = LoadInstallationId();
        if (endpoints.Count == 0 || installationId is null || !VersionPattern.IsMatch(version))
        {
            return;
        }

        // Builds of 22000 and above are labelled Windows 11 and every lower build Windows 10; the
        // architecture is lowercased, such as "x64".
        Version windowsVersion = Environment.OSVersion.Version;
        var payload = new OperationalEventSubmission(
            2,
            installationId,
            "app_started",
            version,
            "stable",
            windowsVersion.Build >= 22000 ? "Windows 11" : "Windows 10",
            windowsVersion.ToString(),
            System.Runtime.InteropServices.RuntimeInformation.OSArchitecture.ToString().ToLowerInvariant(),
            System.Globalization.CultureInfo.CurrentUICulture.Name);

        using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(8) };
        foreach (Uri endpoint in HttpsEndpointFailover.Order(endpoints))
        {
            try
            {
                using var attempt = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                // Each attempt gets its own deadline, 3 seconds on the primary host and 8
                // elsewhere. It is linked to the caller's token, so the catch filters can still
                // tell a caller cancellation from a timeout.
                attempt.CancelAfter(endpoint.Host == "primary-service.example" ? TimeSpan.FromSeconds(3) : TimeSpan.FromSeconds(8));
                using HttpResponseMessage response = await client
                    .PostAsJsonAsync(endpoint, payload, attempt.Token)
                    .ConfigureAwait(false);
                string responseText = await response.Content.ReadAsStringAsync(attempt.Token).ConfigureAwait(false);
                if (response.IsSuccessStatusCode && IsAcceptedResponse(responseText))
                {
                    HttpsEndpointFailover.ReportSuccess(endpoint);
                    return;
                }

                // A non-success status or a body that IsAcceptedResponse rejects counts as a
                // failure and moves on to the next endpoint.
                HttpsEndpointFailover.ReportFailure(endpoint);
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                HttpsEndpointFailover.ReportFailure(endpoint);
                // Keep startup unobstructed when telemetry is temporarily unreachable.
            }
            catch (OperationCanceledException)
            {
                // The caller cancelled, e.g. at shutdown: no endpoint failed, so none is set aside.
                return;
            }
            catch
            {
                HttpsEndpointFailover.ReportFailure(endpoint);
                // Telemetry must never block the user interface or service startup.
            }
        }
    }

    public static bool IsAcceptedResponse(string responseText)
    {
        // Empty bodies and ones over 4,096 characters are refused.
        // {"schemaVersion":2,"accepted":true} passes, while a string "true" fails, and so does a
        // non-numeric schemaVersion, because GetInt32 throws into the catch.
        if (responseText.Length > 4 * 1024 || responseText.Length == 0)
        {
            return false;
        }

        try
        {
            using JsonDocument document = JsonDocument.Parse(responseText);
            return document.RootElement.TryGetProperty("schemaVersion", out JsonElement schemaVersion)
                && schemaVersion.GetInt32() == 2
                && document.RootElement.TryGetProperty("accepted", out JsonElement accepted)
                && accepted.ValueKind == JsonValueKind.True;
        }
        catch
        {
            return false;
        }
    }
}
