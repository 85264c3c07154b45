/*
 * Exercises the crash report store, package and submission checks against a temporary folder tree.
 * The constructor points all four crash folder variables at subfolders of one temp root. Dispose
 * clears those variables and deletes the root, so the next test in the shared collection sees
 * neither the folders nor the settings. Records made from a managed exception are moved through
 * snooze, completion and deletion, packed into a zip with redacted logs, matched against dump
 * files, or checked against server replies.
 */
using System.IO.Compression;
using SuperWatchDog.Shared.Diagnostics;

namespace SuperWatchDog.Tests.Diagnostics;

/// <summary>
/// The crash store reads its folders from process-wide environment variables, so these tests
/// share one collection with everything else that sets them.
/// </summary>
[Collection(EnvironmentCollection.Name)]
public sealed class CrashReportTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own empty root.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("swd-crash-").FullName;

    public CrashReportTests()
    {
        Environment.SetEnvironmentVariable("SWD_CRASH_DATA_ROOT", Path.Combine(_root, "data"));
        Environment.SetEnvironmentVariable("SWD_CRASH_WER_DUMP_ROOT", Path.Combine(_root, "wer"));
        Environment.SetEnvironmentVariable("SWD_CRASH_EXPORT_ROOT", Path.Combine(_root, "export"));
        Environment.SetEnvironmentVariable("SWD_CRASH_LOG_ROOT", Path.Combine(_root, "logs"));
    }

    public void Dispose()
    {
        foreach (var name in new[] { "SWD_CRASH_DATA_ROOT", "SWD_CRASH_WER_DUMP_ROOT", "SWD_CRASH_EXPORT_ROOT", "SWD_CRASH_LOG_ROOT" })
        {
            Environment.SetEnvironmentVariable(name, null);
        }

        Directory.Delete(_root, true);
    }

    private static CrashReportRecord Crash() =>
        CrashReportStore.CreateManagedRecord("UI", new InvalidOperationException("boom"), "en-US");

    [Fact]
    public void SavedRecordIsPendingUntilSnoozedCompletedOrDeleted()
    {
        var snoozed = Crash();
        var completed = Crash();
        var deleted = Crash();
        // Each Crash call saves a record, so three are pending before any state changes.
        Assert.Equal(3, CrashReportStore.DiscoverPending().Count);

        CrashReportStore.Snooze(snoozed);
        CrashReportStore.Complete(completed, CrashReportStates.Submitted);
        CrashReportStore.Delete(deleted);

        // Snoozing, completing and deleting each take a record off the pending list, and a
        // completed record still loads with its new state.
        Assert.Empty(CrashReportStore.DiscoverPending());
        Assert.Equal(CrashReportStates.Submitted, CrashReportStore.Load(completed.ReportId)!.State);
    }

    [Fact]
    public void PackageHoldsTheRecordAndRedactedLogs()
    {
        var record = Crash();
        var logs = Directory.CreateDirectory(Path.Combine(_root, "logs", "local")).FullName;
        // The log holds a password, a vault path under a user folder, a recovery key and a nested
        // licence owner, so each redaction case is checked in one file.
        File.WriteAllText(Path.Combine(logs, "ui.jsonl"), "password=hunter2; opened C:\\Users\\alice\\secret.dogvault\n" +
            """{"recoveryKey":"111111-222222","licenseJson":"{\"owner\":\"alice-licence\"}"}""");

        var zipPath = CrashReportPackage.Create(record, includeDump: false);

        using var zip = ZipFile.OpenRead(zipPath);
        using (var report = new StreamReader(zip.GetEntry("report.json")!.Open()))
        {
            Assert.Contains(record.ReportId, report.ReadToEnd());
        }

        using var log = new StreamReader(zip.GetEntry("logs/ui-ui.jsonl")!.Open());
        var text = log.ReadToEnd();
        Assert.DoesNotContain("hunter2", text);
        Assert.DoesNotContain("secret.dogvault", text);
        Assert.DoesNotContain("111111-222222", text);
        Assert.DoesNotContain("alice-licence", text);
        // Redaction keeps the key name and replaces only its value.
        Assert.Contains("password=<redacted>", text);
    }

    [Fact]
    public async Task DumpWaitAttachesOnlyThisProgramsDump()
    {
        var record = Crash();
        var wer = Directory.CreateDirectory(Path.Combine(_root, "wer")).FullName;
        var own = Path.Combine(wer, "SuperWatchDog.UI.exe.100.dmp");
        File.WriteAllText(own, "dump");
        // The pause gives the other program's dump a later write time, so picking the newest file
        // alone would choose the wrong dump.
        Thread.Sleep(50);
        File.WriteAllText(Path.Combine(wer, "GUIHelper.exe.200.dmp"), "newer dump of another program");

        await CrashReportStore.WaitForDumpAsync(record, 0, CancellationToken.None);

        // Only the dump named after this program's UI executable is attached, even though another
        // program's dump is newer.
        Assert.Equal(own, record.DumpPath);
    }

    [Theory]
    [InlineData("""{"reportId":"SWD-S-ABCDEFGH"}""", true)]
    [InlineData("""["SWD-S-ABCDEFGH"]""", false)]
    public void ServerReplyCountsOnlyAsAnObjectWithAValidReportId(string reply, bool accepted)
    {
        // The array holds the same id and is still refused: the id counts only as the reportId
        // property of an object.
        Assert.Equal(accepted, CrashReportSubmission.TryReadServerReportId(reply, out _));
    }
}
