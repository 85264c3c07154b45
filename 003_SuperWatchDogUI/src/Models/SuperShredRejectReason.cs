namespace SuperWatchDog.UI.Models;

/// <summary>
/// Why preparation refused a target; one rejected target refuses the whole run.
/// </summary>
public enum SuperShredRejectReason
{
    NotFound,
    CannotAccess,
    Changed,
    HardLink,
    ProtectedLocation,
    ReparsePoint,
    SystemItem,
    Vault
}
