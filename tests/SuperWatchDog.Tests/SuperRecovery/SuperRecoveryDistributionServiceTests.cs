/*
 * Tests that SuperRecoveryDistributionService reads a release index, refuses an index for the
 * wrong schema, product or channel, and keeps a downloaded setup only when its SHA-256 matches the
 * index. An in-process HttpMessageHandler answers every request. A path ending in "/stable.json"
 * gets the index JSON, and any other path gets the setup body. Index() fills in the hash and
 * length of Setup, so a test that passes a different body makes the download disagree with the
 * index. XDG_DATA_HOME points at a per-instance temp folder, which is where the tests look for the
 * downloaded file.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using SuperWatchDog.UI.Services;

namespace SuperWatchDog.Tests.SuperRecovery;

/// <summary>
/// The service's index and download hosts are fixed in its code, so every request is answered by
/// a handler inside the test process and none reaches the network. The download folder follows
/// XDG_DATA_HOME here, hence the shared collection.
/// </summary>
[Collection(EnvironmentCollection.Name)]
public sealed class SuperRecoveryDistributionServiceTests : IDisposable
{
    private const string SetupUrl = "https://github.com/swd/releases/SuperRecoverySetup.exe";
    private const string MirrorUrl = "https://objects.githubusercontent.com/swd/SuperRecoverySetup.exe";
    /// <summary>
    /// The setup body is 200,000 ASCII 's' bytes. Its hash and length are written into the index.
    /// </summary>
    private static readonly byte[] Setup = Encoding.ASCII.GetBytes(new string('s', 200_000));
    private readonly string _dataHome = Directory.CreateTempSubdirectory("swd-recovery-").FullName;

    public SuperRecoveryDistributionServiceTests()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _dataHome);
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", null);
        Directory.Delete(_dataHome, true);
    }

    /// <summary>
    /// The response comes back synchronously and ignores the cancellation token. The request URI is
    /// the only thing that decides which body is returned.
    /// </summary>
    private sealed class InProcessHandler(Func<HttpRequestMessage, HttpResponseMessage> answer) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            => Task.FromResult(answer(request));
    }

    /// <summary>
    /// Keeps every reported value in order, so a test can check the last one.
    /// </summary>
    private sealed class ProgressLog : IProgress<int>
    {
        public List<int> Values { get; } = [];

        public void Report(int value) => Values.Add(value);
    }

    private static string Index(int schema = 1, string product = "SuperRecovery", string channel = "stable") => $$"""
        {"schema":{{schema}},"product":"{{product}}","channel":"{{channel}}","version":"2.3.4",
         "setup":{"url":"{{SetupUrl}}","mirrorUrl":"{{MirrorUrl}}","sha256":"{{Convert.ToHexString(SHA256.HashData(Setup))}}","sizeBytes":{{Setup.Length}} } }
        """;

    /// <summary>
    /// Every response is 200 OK, and the body is chosen only by the path suffix.
    /// </summary>
    private static SuperRecoveryDistributionService Service(string index, byte[] setupBody) =>
        new(new HttpClient(new InProcessHandler(request => new HttpResponseMessage(HttpStatusCode.OK)
        {
            Content = request.RequestUri!.AbsolutePath.EndsWith("/stable.json")
                ? new StringContent(index)
                : new ByteArrayContent(setupBody)
        })));

    [Fact]
    public async Task AValidIndexIsReadIntoTheRelease()
    {
        var release = await Service(Index(), Setup).GetLatestAsync(CancellationToken.None);

        // The index's version string "2.3.4" is expected to come back as Version(2, 3, 4).
        Assert.Equal(new Version(2, 3, 4), release.Version);
        Assert.Equal([new Uri(SetupUrl), new Uri(MirrorUrl)], release.SetupUrls);
        Assert.Equal(Setup.Length, release.SizeBytes);
        Assert.Equal(Convert.ToHexString(SHA256.HashData(Setup)).ToLowerInvariant(), release.Sha256);
    }

    [Theory]
    [InlineData(2, "SuperRecovery", "stable")]
    [InlineData(1, "OtherProduct", "stable")]
    [InlineData(1, "SuperRecovery", "beta")]
    public async Task AnIndexForAnotherSchemaProductOrChannelIsRefused(int schema, string product, string channel)
    {
        var service = Service(Index(schema, product, channel), Setup);

        // A refused index blocks both calls: GetLatestAsync gives null and DownloadAsync does not
        // succeed.
        Assert.Null(await service.GetLatestAsync(CancellationToken.None));
        Assert.False((await service.DownloadAsync(new ProgressLog(), CancellationToken.None)).Success);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task OnlyADownloadMatchingTheIndexHashBecomesTheSetupFile(bool bodyMatches)
    {
        // The 8-byte "tampered" body matches neither the index hash nor its sizeBytes.
        var body = bodyMatches ? Setup : Encoding.ASCII.GetBytes("tampered");
        var progress = new ProgressLog();

        var result = await Service(Index(), body).DownloadAsync(progress, CancellationToken.None);

        // The expected download folder is XDG_DATA_HOME/SuperWatchDog/SuperRecovery/download.
        var folder = Path.Combine(_dataHome, "SuperWatchDog", "SuperRecovery", "download");
        var setupPath = Path.Combine(folder, "SuperRecoverySetup.exe");
        Assert.Equal(bodyMatches, result.Success);
        if (bodyMatches)
        {
            Assert.Equal((setupPath, Convert.ToHexString(SHA256.HashData(Setup)).ToLowerInvariant()), (result.SetupPath, result.Sha256));
            Assert.Equal(Setup, File.ReadAllBytes(setupPath));
            // A successful download ends with a progress report of 100.
            Assert.Equal(100, progress.Values[^1]);
        }
        else
        {
            // A refused download returns the shared SuperRecoveryDownloadResult.Failed value.
            Assert.Equal(SuperRecoveryDownloadResult.Failed, result);
        }

        // A refused download leaves neither a setup file nor a working file behind.
        string[] expectedFiles = bodyMatches ? [setupPath] : [];
        // Directory.GetFiles lists every file in the folder, so a leftover partial file would make
        // the arrays differ. The folder must also exist after a refused download, or this call
        // would throw.
        Assert.Equal(expectedFiles, Directory.GetFiles(folder));
    }
}
