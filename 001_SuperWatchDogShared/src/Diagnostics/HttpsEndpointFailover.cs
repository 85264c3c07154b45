/*
 * Holds the endpoint logic shared by the crash-report and metrics clients: reading and validating
 * configured HTTPS endpoints, and ordering them so recently failed ones are tried last. Callers
 * report failures and successes into a process-wide map of cooldown deadlines, which Order reads.
 * A failure sets the endpoint aside for 24 hours, and a success lifts that at once.
 */
using System.Collections.Concurrent;
using System.Text.Json;

namespace SuperWatchDog.Shared.Diagnostics;

public static class HttpsEndpointFailover
{
    public const string PrimaryOrigin = "https://primary-service.example";
    public const string FallbackOrigin = "https://203.0.113.10";
    private static readonly TimeSpan FailureCooldown = TimeSpan.FromHours(24);
    /// <summary>
    /// Keyed by absolute URI, case-insensitive, and shared process-wide by the crash-report and
    /// metrics clients.
    /// </summary>
    private static readonly ConcurrentDictionary<string, DateTimeOffset> UnavailableUntil = new(StringComparer.OrdinalIgnoreCase);

    public static IReadOnlyList<Uri> OfficialEndpoints(string absolutePath)
    {
        // The path must start with '/', so "/api/v1/crash-reports" yields the primary URI first
        // and the fallback second.
        if (string.IsNullOrWhiteSpace(absolutePath) || !absolutePath.StartsWith('/'))
        {
            throw new ArgumentException("An absolute service path is required.", nameof(absolutePath));
        }

        return
        [
            new Uri(PrimaryOrigin + absolutePath, UriKind.Absolute),
            new Uri(FallbackOrigin + absolutePath, UriKind.Absolute)
        ];
    }

    public static IReadOnlyList<Uri> LoadConfiguredEndpoints(
        string applicationDirectory,
        string fileName,
        string expectedPath)
    {
        string configurationPath = Path.Combine(applicationDirectory, fileName);
        if (!File.Exists(configurationPath))
        {
            return Array.Empty<Uri>();
        }

        try
        {
            using JsonDocument document = JsonDocument.Parse(File.ReadAllText(configurationPath));
            var values = new List<string>();
            // An "endpoints" array wins. The single "endpoint" string is read only when no array
            // is present, and non-string array items are skipped.
            if (document.RootElement.TryGetProperty("endpoints", out JsonElement endpoints)
                && endpoints.ValueKind == JsonValueKind.Array)
            {
                foreach (JsonElement endpoint in endpoints.EnumerateArray())
                {
                    if (endpoint.ValueKind == JsonValueKind.String)
                    {
                        values.Add(endpoint.GetString() ?? string.Empty);
                    }
                }
            }
            else if (document.RootElement.TryGetProperty("endpoint", out JsonElement legacyEndpoint)
                && legacyEndpoint.ValueKind == JsonValueKind.String)
            {
                values.Add(legacyEndpoint.GetString() ?? string.Empty);
            }

            // Unparsable or empty strings, URIs failing IsValidHttpsEndpoint and case-insensitive
            // duplicates are dropped, keeping the first occurrence in file order.
            return values
                .Select(value => Uri.TryCreate(value, UriKind.Absolute, out Uri? uri) ? uri : null)
                .Where(uri => uri is not null && IsValidHttpsEndpoint(uri, expectedPath))
                .Cast<Uri>()
                .DistinctBy(uri => uri.AbsoluteUri, StringComparer.OrdinalIgnoreCase)
                .ToArray();
        }
        catch
        {
            // Any read or parse error, including a non-object root on which TryGetProperty throws,
            // yields no endpoints rather than an exception.
            return Array.Empty<Uri>();
        }
    }

    public static IReadOnlyList<Uri> Order(IReadOnlyList<Uri> endpoints)
    {
        DateTimeOffset now = DateTimeOffset.UtcNow;
        // Endpoints in cooldown move behind available ones, and each group keeps its input order:
        // with [A, B, C] and A failed within 24 hours, the result is [B, C, A]. Cooled-down
        // endpoints are still returned, so a caller with endpoints always has something to try.
        return endpoints
            .Select((endpoint, index) => new
            {
                Endpoint = endpoint,
                Index = index,
                Unavailable = UnavailableUntil.TryGetValue(endpoint.AbsoluteUri, out DateTimeOffset until) && until > now
            })
            .OrderBy(item => item.Unavailable)
            .ThenBy(item => item.Index)
            .Select(item => item.Endpoint)
            .ToArray();
    }

    public static void ReportSuccess(Uri endpoint)
    {
        UnavailableUntil.TryRemove(endpoint.AbsoluteUri, out _);
    }

    public static void ReportFailure(Uri endpoint)
    {
        // Overwrites any earlier deadline, so each new failure restarts the full 24 hours.
        UnavailableUntil[endpoint.AbsoluteUri] = DateTimeOffset.UtcNow.Add(FailureCooldown);
    }

    public static bool IsValidHttpsEndpoint(Uri uri, string expectedPath)
    {
        // Requires https on the default port, where an explicit :443 still counts, and no user
        // info, query or fragment. The path must equal expectedPath by ordinal comparison, so a
        // trailing slash or different letter case is rejected.
        return uri.Scheme == Uri.UriSchemeHttps
            && uri.IsDefaultPort
            && string.IsNullOrWhiteSpace(uri.UserInfo)
            && string.IsNullOrWhiteSpace(uri.Query)
            && string.IsNullOrWhiteSpace(uri.Fragment)
            && string.Equals(uri.AbsolutePath, expectedPath, StringComparison.Ordinal);
    }

    internal static void ResetForTests()
    {
        UnavailableUntil.Clear();
    }
}
