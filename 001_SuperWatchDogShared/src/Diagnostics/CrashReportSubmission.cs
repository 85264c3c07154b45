/*
 * Uploads a crash package as a multipart POST to the configured HTTPS crash-report endpoints,
 * trying them in the order HttpsEndpointFailover gives and stopping at the first that answers with
 * a valid server report ID. Endpoints come from crash-report.json in the application directory.
 * Each failed attempt puts its endpoint into the shared 24-hour cooldown, and a success clears it.
 * On failure the caller gets back the local report ID and package path with a code for the last
 * failure, so the package can be kept for a later retry.
 */
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace SuperWatchDog.Shared.Diagnostics;

public static class CrashReportSubmission
{
    /// <summary>
    /// Server IDs must be "SWD-S-" plus 8 to 64 uppercase letters, digits or hyphens.
    /// "SWD-S-AB12CD34" passes, but a lowercase or 7-character suffix fails, since no IgnoreCase
    /// option is set.
    /// </summary>
    private static readonly Regex ServerReportIdPattern = new("^SWD-S-[A-Z0-9-]{8,64}$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    public static IReadOnlyList<Uri> LoadEndpoints(string applicationDirectory)
    {
        // Only HTTPS URIs on the default port whose path is exactly /api/v1/crash-reports survive;
        // a missing or unreadable file yields an empty list.
        return HttpsEndpointFailover.LoadConfiguredEndpoints(
            applicationDirectory,
            "crash-report.json",
            "/api/v1/crash-reports");
    }

    public static Uri? LoadEndpoint(string applicationDirectory)
    {
        return LoadEndpoints(applicationDirectory).FirstOrDefault();
    }

    public static async Task<CrashReportSubmissionResult> SubmitAsync(
        CrashReportRecord record,
        string packagePath,
        Uri? endpoint,
        CancellationToken cancellationToken)
    {
        // A null endpoint becomes an empty list, so the main overload answers
        // SWD_CRASH_ENDPOINT_NOT_CONFIGURED.
        return await SubmitAsync(
            record,
            packagePath,
            endpoint is null ? [] : [endpoint],
            cancellationToken).ConfigureAwait(false);
    }

    public static async Task<CrashReportSubmissionResult> SubmitAsync(
        CrashReportRecord record,
        string packagePath,
        IReadOnlyList<Uri> endpoints,
        CancellationToken cancellationToken)
    {
        if (endpoints.Count == 0)
        {
            return new CrashReportSubmissionResult(
                false,
                record.ReportId,
                packagePath,
                "SWD_CRASH_ENDPOINT_NOT_CONFIGURED");
        }

        // Every path that reaches the final return overwrites this, so the result carries the code
        // of the last endpoint tried.
        string? failureCode = "SWD_CRASH_UPLOAD_NETWORK_FAILED";
        using var client = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(90)
        };

        foreach (Uri endpoint in HttpsEndpointFailover.Order(endpoints))
        {
            try
            {
                // The form and the file stream are rebuilt for each endpoint because a stream
                // consumed by one upload cannot be sent again.
                using var content = new MultipartFormDataContent();
                content.Add(new StringContent(record.ReportId), "reportId");
                await using var archive = File.OpenRead(packagePath);
                using var archiveContent = new StreamContent(archive);
                archiveContent.Headers.ContentType = new MediaTypeHeaderValue("application/zip");
                content.Add(archiveContent, "report", Path.GetFileName(packagePath));

                using HttpResponseMessage response = await client.PostAsync(endpoint, content, cancellationToken)
                    .ConfigureAwait(false);
                if (!response.IsSuccessStatusCode)
                {
                    // For example, a 503 reply gives SWD_CRASH_UPLOAD_HTTP_503, and the next
                    // endpoint is tried.
                    failureCode = $"SWD_CRASH_UPLOAD_HTTP_{(int)response.StatusCode}";
                    HttpsEndpointFailover.ReportFailure(endpoint);
                    continue;
                }

                string responseText = await response.Content.ReadAsStringAsync(cancellationToken)
                    .ConfigureAwait(false);
                if (!TryReadServerReportId(responseText, out string reportId))
                {
                    failureCode = "SWD_CRASH_UPLOAD_INVALID_RESPONSE";
                    HttpsEndpointFailover.ReportFailure(endpoint);
                    continue;
                }

                HttpsEndpointFailover.ReportSuccess(endpoint);
                return new CrashReportSubmissionResult(true, reportId, null, null);
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                // Reached when the 90-second client timeout cancels the request. A cancellation by
                // the caller fails the filter and propagates instead, as do file errors.
                failureCode = "SWD_CRASH_UPLOAD_TIMEOUT";
                HttpsEndpointFailover.ReportFailure(endpoint);
            }
            catch (HttpRequestException)
            {
                failureCode = "SWD_CRASH_UPLOAD_NETWORK_FAILED";
                HttpsEndpointFailover.ReportFailure(endpoint);
            }
        }

        return new CrashReportSubmissionResult(false, record.ReportId, packagePath, failureCode);
    }

    internal static bool TryReadServerReportId(string responseText, out string reportId)
    {
        reportId = string.Empty;
        // Empty replies and ones over 16,384 characters are refused before parsing; reportId stays
        // empty on every false return.
        if (responseText.Length > 16 * 1024 || responseText.Length == 0)
        {
            return false;
        }

        try
        {
            using JsonDocument document = JsonDocument.Parse(responseText);
            // A non-object root is checked first, since TryGetProperty would throw for it.
            if (document.RootElement.ValueKind != JsonValueKind.Object
                || !document.RootElement.TryGetProperty("reportId", out JsonElement element)
                || element.ValueKind != JsonValueKind.String)
            {
                return false;
            }

            string candidate = element.GetString() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(candidate) || !ServerReportIdPattern.IsMatch(candidate))
            {
                return false;
            }

            reportId = candidate;
            return true;
        }
        catch (JsonException)
        {
            return false;
        }
    }
}
