/*
 * Tests UpdateCheckService's static helpers: ReadRelease parses and validates a release index,
 * IsNewer compares a release with the running version, and Endpoints chooses the index URLs.
 * Index() builds a SuperWatchDog stable index in which the version, product and setup URL can be
 * varied.
 */
using SuperWatchDog.Shared.Diagnostics;
using SuperWatchDog.UI.Services;

namespace SuperWatchDog.Tests.Update;

public sealed class UpdateCheckServiceTests
{
    private const string IndexPath = "/super-watchdog/release-index/stable.json";

    private static string Index(string version, string product = "SuperWatchDog", string url = "https://localhost/setup.exe") => $$"""
        {"schema":1,"product":"{{product}}","channel":"stable","version":"{{version}}",
         "setup":{"url":"{{url}}","sha256":"{{new string('a', 64)}}","sizeBytes":1024} }
        """;

    [Theory]
    [InlineData("1.0.1", true)]
    [InlineData("1.0.0", false)]
    [InlineData("0.9.9", false)]
    public void IndexVersionIsComparedWithTheRunningVersion(string indexVersion, bool newer)
    {
        var release = UpdateCheckService.ReadRelease(Index(indexVersion));

        // The running version reads as "1.0.0", so 1.0.1 counts as newer while 1.0.0 and 0.9.9 do
        // not. An equal version is not newer.
        Assert.Equal("1.0.0", UpdateCheckService.CurrentAppVersion());
        Assert.NotNull(release);
        Assert.Equal(new Uri("https://localhost/setup.exe"), Assert.Single(release.SetupUrls));
        Assert.Equal(newer, UpdateCheckService.IsNewer(release));
    }

    [Fact]
    public void IndexThatFailsValidationGivesNoRelease()
    {
        // Each input fails one check: the wrong product, an http setup URL instead of https, a
        // version that is not numeric, and a schema given as a string.
        Assert.Null(UpdateCheckService.ReadRelease(Index("2.0.0", product: "SuperRecovery")));
        Assert.Null(UpdateCheckService.ReadRelease(Index("2.0.0", url: "http://localhost/setup.exe")));
        Assert.Null(UpdateCheckService.ReadRelease(Index("latest")));
        Assert.Null(UpdateCheckService.ReadRelease("{\"schema\":\"one\"}"));
    }

    [Fact]
    public void EndpointsComeFromUpdateCheckJsonElseTheOfficialOnes()
    {
        var folder = Directory.CreateTempSubdirectory("swd-update-").FullName;
        // This call comes before update-check.json exists, so it returns the official endpoints.
        var official = UpdateCheckService.Endpoints(folder);
        File.WriteAllText(Path.Combine(folder, "update-check.json"),
            "{\"endpoints\":[\"https://localhost" + IndexPath + "\"]}");

        var configured = UpdateCheckService.Endpoints(folder);

        Assert.Equal(HttpsEndpointFailover.OfficialEndpoints(IndexPath), official);
        // Once the file exists, its endpoints list replaces the official one entirely.
        Assert.Equal([new Uri("https://localhost" + IndexPath)], configured);
        Directory.Delete(folder, true);
    }
}
