/*
 * Checks how HttpsEndpointFailover loads endpoints and orders them. Loading keeps only https URIs
 * on the default port with the exact path and no query. It drops entries that repeat a kept URI in
 * another letter case and entries that are not URIs. A reported failure moves an endpoint behind
 * healthy ones until a success is reported for it.
 */
using SuperWatchDog.Shared.Diagnostics;

namespace SuperWatchDog.Tests.Diagnostics;

public sealed class HttpsEndpointFailoverTests
{
    [Fact]
    public void ConfiguredEndpointsKeepOnlyHttpsOnTheExpectedPath()
    {
        var folder = Directory.CreateTempSubdirectory("swd-endpoints-").FullName;
        File.WriteAllText(Path.Combine(folder, "endpoints.json"), """
            {"endpoints":["https://localhost/index.json","http://localhost/index.json","https://localhost:8443/index.json",
            "https://localhost/other.json","https://localhost/index.json?x=1","not a uri","HTTPS://LOCALHOST/index.json"]}
            """);

        var endpoints = HttpsEndpointFailover.LoadConfiguredEndpoints(folder, "endpoints.json", "/index.json");

        Assert.Equal(["https://localhost/index.json"], endpoints.Select(uri => uri.AbsoluteUri));
        Directory.Delete(folder, true);
    }

    [Fact]
    public void FailedEndpointIsOrderedLast()
    {
        var failed = new Uri("https://failed.localhost/index.json");
        var healthy = new Uri("https://healthy.localhost/index.json");

        HttpsEndpointFailover.ReportFailure(failed);
        var ordered = HttpsEndpointFailover.Order([failed, healthy]);
        // Failure state is held by static members, so the success is reported here to keep it from
        // reaching other tests.
        HttpsEndpointFailover.ReportSuccess(failed);

        Assert.Equal([healthy, failed], ordered);
        Assert.Equal([failed, healthy], HttpsEndpointFailover.Order([failed, healthy]));
    }
}
