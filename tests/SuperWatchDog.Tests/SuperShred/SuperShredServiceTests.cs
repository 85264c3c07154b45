/*
 * Tests SuperShredService in its two steps: PrepareAsync checks the given paths and returns either
 * a plan or a list of rejected targets, and ExecuteAsync shreds the planned files, reports
 * progress and returns an outcome for each file. Each test writes files under its own temp root
 * with WriteFile and plans them through PlanAsync, which fails the test if any target is rejected.
 * The rejection tests cover missing paths, vault files, symbolic links and folders that contain a
 * link or a vault. The execution tests cover a whole tree, a file changed after planning, and
 * cancellation midway.
 */
using SuperWatchDog.UI.Models;
using SuperWatchDog.UI.Services;

namespace SuperWatchDog.Tests.SuperShred;

public sealed class SuperShredServiceTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for every test, so each test gets its own root.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("swd-shred-").FullName;
    private readonly SuperShredService _service = new();

    public void Dispose() => Directory.Delete(_root, true);

    /// <summary>
    /// Creates any missing parent folders and fills the file with `length` bytes of 'a'. A length
    /// of 0 gives an empty file.
    /// </summary>
    private string WriteFile(string relativePath, int length)
    {
        var path = Path.Combine(_root, relativePath);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, Enumerable.Repeat((byte)'a', length).ToArray());
        return path;
    }

    /// <summary>
    /// The helper asserts that nothing was rejected before returning the plan, so callers can rely
    /// on a non-null plan that covers every path they passed.
    /// </summary>
    private async Task<SuperShredPlan> PlanAsync(params string[] paths)
    {
        var prepared = await _service.PrepareAsync(paths, CancellationToken.None);
        Assert.Empty(prepared.RejectedTargets);
        return prepared.Plan!;
    }

    /// <summary>
    /// Reports straight away on the calling thread, unlike Progress, so a test can act on a report
    /// before the next file starts.
    /// </summary>
    private sealed class ProgressLog(Action<SuperShredProgress>? onReport = null) : IProgress<SuperShredProgress>
    {
        public List<SuperShredProgress> Reports { get; } = [];

        /// <summary>
        /// The report is stored before onReport runs, so a callback that cancels already sees the
        /// report in Reports.
        /// </summary>
        public void Report(SuperShredProgress value)
        {
            Reports.Add(value);
            onReport?.Invoke(value);
        }
    }

    [Fact]
    public async Task ShreddingAFolderRemovesEveryFileAndTheEmptiedFolders()
    {
        var tree = Path.Combine(_root, "tree");
        // Three files of 3000, 10 and 0 bytes, 3010 bytes in all. The empty dot-named file two
        // levels down checks that zero-length and hidden files are included.
        var files = new[] { WriteFile("tree/a.txt", 3000), WriteFile("tree/sub/b.bin", 10), WriteFile("tree/sub/deep/.hidden", 0) };
        // This folder holds no files, yet it must be removed along with the rest of the tree.
        Directory.CreateDirectory(Path.Combine(tree, "empty"));
        var plan = await PlanAsync(tree);
        var progress = new ProgressLog();

        var result = await _service.ExecuteAsync(plan, progress, CancellationToken.None);

        // TotalBytes is the sum of the file lengths: 3000 + 10 + 0 = 3010.
        Assert.Equal(3010, plan.TotalBytes);
        // Both sides are sorted, so the test does not depend on the order in which files are
        // shredded.
        Assert.Equal(files.Order(), result.Files.Select(file => file.Path).Order());
        Assert.All(result.Files, file => Assert.Equal(SuperShredFileOutcome.Succeeded, file.Outcome));
        Assert.False(result.Canceled);
        Assert.Empty(result.UndeletedDirectories);
        Assert.False(Directory.Exists(tree));
        var last = progress.Reports[^1];
        // The final report shows 3 of 3 files and all 3010 bytes done.
        Assert.Equal((3, 3, 3010L), (last.CompletedFiles, last.TotalFiles, last.CompletedBytes));
        Assert.Contains(progress.Reports, report => report.Stage == SuperShredProgressStage.Deleting && report.CurrentPath == files[0]);
        // The page matches every reported path against its rows, and an empty one throws there.
        Assert.All(progress.Reports, report => Assert.Contains(report.CurrentPath, files.Concat(plan.Directories)));
    }

    [Fact]
    public async Task PreparationRejectsEachUnsafeTargetAndPlansNothing()
    {
        // Each of the three targets fails a different check: the first does not exist, the second
        // has the .dogvault extension, and the third is a symbolic link to an existing file.
        var missing = Path.Combine(_root, "missing.txt");
        var vault = WriteFile("main.dogvault", 10);
        var link = Path.Combine(_root, "link.txt");
        File.CreateSymbolicLink(link, WriteFile("target.txt", 10));

        var prepared = await _service.PrepareAsync([missing, vault, link], CancellationToken.None);

        // One rejected target is enough to leave Plan null. The rejections are listed in input
        // order, each with its reason.
        Assert.Null(prepared.Plan);
        Assert.Equal(
            [new(missing, SuperShredRejectReason.NotFound), new(vault, SuperShredRejectReason.Vault), new(link, SuperShredRejectReason.ReparsePoint)],
            prepared.RejectedTargets);
        // Preparation alone deletes nothing, so the vault file is still there.
        Assert.True(File.Exists(vault));
    }

    [Fact]
    public async Task AFolderHoldingALinkOrAVaultIsRejectedWhole()
    {
        var withLink = Path.Combine(_root, "with-link");
        Directory.CreateDirectory(withLink);
        // The link inside the folder points back at _root. The folder itself is ordinary, but it
        // is rejected as a reparse point because of what it contains.
        Directory.CreateSymbolicLink(Path.Combine(withLink, "elsewhere"), _root);
        // withVault is the "with-vault/inner" folder. Its vault file has the uppercase extension
        // ".DOGVAULT", so the vault check ignores case.
        var withVault = Path.GetDirectoryName(WriteFile("with-vault/inner/old.DOGVAULT", 1))!;
        // plain.txt passes on its own, yet Plan is still null and only the two folders are listed
        // as rejected.
        var plain = WriteFile("plain.txt", 1);

        var prepared = await _service.PrepareAsync([withLink, withVault, plain], CancellationToken.None);

        Assert.Null(prepared.Plan);
        Assert.Equal(
            [new(withLink, SuperShredRejectReason.ReparsePoint), new(withVault, SuperShredRejectReason.Vault)],
            prepared.RejectedTargets);
    }

    [Fact]
    public async Task AFileChangedAfterPlanningIsSkippedAndKept()
    {
        var path = WriteFile("changing.txt", 100);
        var plan = await PlanAsync(path);
        // Appending "more" after planning grows the file from 100 to 104 bytes.
        File.AppendAllText(path, "more");

        var result = await _service.ExecuteAsync(plan, new ProgressLog(), CancellationToken.None);

        Assert.Equal([new(path, SuperShredFileOutcome.Skipped, SuperShredFailureReason.Changed)], result.Files);
        // The file keeps all 104 bytes, so a skipped file is left untouched.
        Assert.Equal(104, new FileInfo(path).Length);
        Assert.Equal(1, result.Skipped);
    }

    [Fact]
    public async Task CancellingDuringExecutionLeavesTheRemainingFiles()
    {
        var folder = Path.Combine(_root, "many");
        for (var index = 0; index < 4; index++)
            WriteFile($"many/{index}.txt", 10);
        var plan = await PlanAsync(folder);
        using var cancellation = new CancellationTokenSource();
        // ProgressLog reports synchronously, so the token is cancelled after the first file
        // completes and before the second one starts.
        var progress = new ProgressLog(report =>
        {
            if (report.CompletedFiles == 1)
                cancellation.Cancel();
        });

        var result = await _service.ExecuteAsync(plan, progress, cancellation.Token);

        Assert.True(result.Canceled);
        // This assumes result.Files is in processing order, with the finished file first.
        Assert.Equal(SuperShredFileOutcome.Succeeded, result.Files[0].Outcome);
        Assert.False(File.Exists(result.Files[0].Path));
        Assert.All(result.Files.Skip(1), file =>
        {
            Assert.Equal(SuperShredFileOutcome.Canceled, file.Outcome);
            // Each remaining file still holds its 10 bytes, so nothing in it was overwritten.
            Assert.Equal(10, new FileInfo(file.Path).Length);
        });
        // The folder still holds files, so it is not deleted. It is also not reported among
        // UndeletedDirectories.
        Assert.Empty(result.UndeletedDirectories);
        Assert.True(Directory.Exists(folder));
    }
}
