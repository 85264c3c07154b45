namespace SuperWatchDog.UI.Services;

public enum SuperShredProgressStage
{
    Deleting,
    Finalizing
}

public enum SuperShredFileOutcome
{
    Succeeded,
    Failed,
    Skipped,
    Canceled
}

/// <summary>
/// None goes with Succeeded and Canceled; IoError covers disk faults that are neither a lock nor a
/// denied access.
/// </summary>
public enum SuperShredFailureReason
{
    None,
    Changed,
    InUse,
    AccessDenied,
    IoError
}
