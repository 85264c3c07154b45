/*
 * Immutable records describing a shred plan: a result pairs an optional plan with rejected
 * targets, and a plan lists requested targets, the files and directories under them, and a byte
 * total.
 */
using SuperWatchDog.UI.Models;

namespace SuperWatchDog.UI.Services;

/// <summary>
/// Plan is nullable, so a result can hold only rejections.
/// </summary>
public sealed record SuperShredPlanResult(
    SuperShredPlan? Plan,
    IReadOnlyList<SuperShredRejectedTarget> RejectedTargets);

public sealed record SuperShredPlan(
    IReadOnlyList<SuperShredPlannedTarget> Targets,
    IReadOnlyList<SuperShredPlannedFile> Files,
    IReadOnlyList<string> Directories,
    long TotalBytes);

public sealed record SuperShredPlannedTarget(
    string Path,
    bool IsDirectory,
    int FileCount,
    long TotalBytes);

/// <summary>
/// Volume serial number plus file index identify the file apart from its path.
/// </summary>
public sealed record SuperShredPlannedFile(
    string Path,
    uint VolumeSerialNumber,
    ulong FileIndex,
    uint LinkCount,
    long MainLength,
    DateTime LastWriteTimeUtc,
    IReadOnlyList<SuperShredDataStream> Streams,
    long TotalLength);

public sealed record SuperShredDataStream(
    string Name,
    long Length);

public sealed record SuperShredRejectedTarget(
    string Path,
    SuperShredRejectReason Reason);
