/*
 * Tests LocalOperationLog's append and query paths: masking of secrets, filtering by type,
 * newest-first paging, one file per date, folding of repeated entries, and Clear. Each test
 * appends through AppendEvent or Append under a fresh SWD_UI_DATA_ROOT and reads the entries back
 * with Today(), which queries today's file.
 */
using SuperWatchDog.UI.Services;

namespace SuperWatchDog.Tests.Views;

/// <summary>
/// The log writes under SWD_UI_DATA_ROOT and keeps its duplicate state per process, so each test
/// uses its own root and its own message texts.
/// </summary>
[Collection(EnvironmentCollection.Name)]
public sealed class LocalOperationLogTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("swd-log-").FullName;
    private readonly string _tag = Guid.NewGuid().ToString("N");

    public LocalOperationLogTests()
    {
        Environment.SetEnvironmentVariable("SWD_UI_DATA_ROOT", _root);
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("SWD_UI_DATA_ROOT", null);
        Directory.Delete(_root, true);
    }

    /// <summary>
    /// An empty type means no filtering. pageIndex counts from zero.
    /// </summary>
    private static LocalOperationLogResult Today(string type = "", int pageIndex = 0, int pageSize = 50) =>
        LocalOperationLog.Query(new LocalOperationLogQuery(DateTime.Today, type, pageIndex, pageSize));

    [Fact]
    public void AnAppendedEventIsQueriedBackWithSecretsMasked()
    {
        LocalOperationLog.AppendEvent("Vault", "Vault.Opened", "Logs.EventDetail.VaultOpened",
            new Dictionary<string, string> { ["vault"] = "Work" },
            detail: $"{_tag} passwordValue=hunter2; opened",
            level: "SUCCESS", code: "SWD_OK");

        var entry = Assert.Single(Today().Items);
        // The level "SUCCESS" is written back as "Success".
        Assert.Equal(("Vault", "Success", "Vault.Opened", "SWD_OK"), (entry.Type, entry.Level, entry.Event, entry.Code));
        Assert.Equal("Work", entry.MessageArgs!["vault"]);
        Assert.DoesNotContain("hunter2", entry.Message);
        // The value after "passwordValue=" is replaced with "<redacted>" up to the ';', and the
        // text after it is kept.
        Assert.EndsWith("passwordValue=<redacted>; opened", entry.Message);
    }

    [Fact]
    public void QueryFiltersByTypeAndPagesNewestFirst()
    {
        for (var index = 0; index < 5; index++)
        {
            LocalOperationLog.AppendEvent("Vault", "Vault.Step", "Logs.EventDetail.Step", detail: $"{_tag} {index}");
        }
        LocalOperationLog.AppendEvent("Policy", "Policy.Saved", "Logs.EventDetail.PolicySaved", detail: _tag);
        LocalOperationLog.AppendEvent("Dialog", "Ui.DialogShown", "Logs.EventDetail.UiDialogShown", detail: _tag);

        // Seven events are appended but only six are counted, and Types lists only Policy and
        // Vault, so the Ui.DialogShown event does not appear in queries.
        Assert.Equal(6, Today().TotalCount);
        // Policy comes first even though Vault was logged first.
        Assert.Equal(["Policy", "Vault"], LocalOperationLog.Types(DateTime.Today));
        // The lowercase filter "vault" still matches "Vault" entries.
        var firstPage = Today("vault", 0, 2);
        // Five items at two per page give 3 pages, since 5 / 2 is rounded up.
        Assert.Equal((5, 3), (firstPage.TotalCount, firstPage.TotalPages));
        // Newest first: the items logged fourth and third (indexes 4 and 3) fill the first page.
        Assert.Equal([$"{_tag} 4", $"{_tag} 3"], firstPage.Items.Select(item => item.Message));
        var lastPage = Today("Vault", 9, 2);
        // The out-of-range page 9 is clamped to the last page, index 2, which holds only the
        // oldest item.
        Assert.Equal(2, lastPage.PageIndex);
        Assert.Equal($"{_tag} 0", Assert.Single(lastPage.Items).Message);
    }

    [Fact]
    public void QueryReadsOnlyTheAskedDate()
    {
        var yesterday = DateTime.Today.AddDays(-1);
        // Yesterday's file is written by hand with one JSON line and one line that is not JSON.
        File.WriteAllText(LocalOperationLog.PathForDate(yesterday),
            $$"""{"timestamp":"{{yesterday:yyyy-MM-dd}}T10:00:00+00:00","type":"Vault","level":"Info","message":"old {{_tag}}"}""" + "\nnot json\n");
        LocalOperationLog.AppendEvent("Vault", "Vault.Opened", "Logs.EventDetail.VaultOpened", detail: "new " + _tag);

        var old = LocalOperationLog.Query(new LocalOperationLogQuery(yesterday, string.Empty, 0, 50));

        // The non-JSON line is not lost; it comes back as an item whose message is the raw text.
        Assert.Equal(["old " + _tag, "not json"], old.Items.Select(item => item.Message));
        Assert.Equal("new " + _tag, Assert.Single(Today().Items).Message);
    }

    [Fact]
    public void TwentyRepeatsWithinAMinuteFoldIntoOneSummary()
    {
        for (var index = 0; index < 20; index++)
        {
            LocalOperationLog.AppendEvent("Vault", "Vault.Retry", "Logs.EventDetail.Retry", detail: _tag, level: "Warning");
        }

        var items = Today().Items;
        // Twenty identical appends give two items, the first entry and a DuplicateLogSuppressed
        // summary.
        Assert.Equal(2, items.Count);
        var summary = Assert.Single(items, item => item.Event == "DuplicateLogSuppressed");
        Assert.Equal("20", summary.MessageArgs!["count"]);
        // The summary carries the count "20" and the Warning level of the repeated entries.
        Assert.Equal("Warning", summary.Level);
    }

    [Fact]
    public void ClearEmptiesTodaysLog()
    {
        LocalOperationLog.Append("Vault", $"{_tag} opened");

        LocalOperationLog.Clear();

        Assert.Empty(Today().Items);
    }
}
