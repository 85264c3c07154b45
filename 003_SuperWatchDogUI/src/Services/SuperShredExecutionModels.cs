/*
 * Immutable records carry a shred run's progress reports, each file's outcome with its failure
 * reason, and the final result. The result keeps per-file entries plus byte totals and a cancel
 * flag, and derives its outcome counts from those entries.
 */
namespace SuperWatchDog.UI.Services;

public sealed record SuperShredProgress(
    int CompletedFiles,
    int TotalFiles,
    long CompletedBytes,
    long TotalBytes,
    string CurrentPath,
    SuperShredProgressStage Stage);

public sealed record SuperShredFileResult(
    string Path,
    SuperShredFileOutcome Outcome,
    SuperShredFailureReason FailureReason);

public sealed record SuperShredExecutionResult(
    IReadOnlyList<SuperShredFileResult> Files,
    IReadOnlyList<string> UndeletedDirectories,
    bool Canceled,
    long CompletedBytes,
    long TotalBytes)
{
    /// <summary>
    /// Each count rescans Files with LINQ on every read rather than being stored, so it always
    /// matches the list's contents.
    /// </summary>
    public int Succeeded => Files.Count(item => item.Outcome == SuperShredFileOutcome.Succeeded);

    public int Failed => Files.Count(item => item.Outcome == SuperShredFileOutcome.Failed);

    public int Skipped => Files.Count(item => item.Outcome == SuperShredFileOutcome.Skipped);
}
