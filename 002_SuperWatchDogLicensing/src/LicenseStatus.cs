/*
 * Describes the result of checking a license: the state reached, the edition granted, the verified
 * payload and features when present, and a readable reason. Both factories build non-Pro results
 * with edition Free and an empty feature set.
 */
namespace SuperWatchDog.Licensing;

public enum LicenseState
{
    Free,
    ProActivated,
    Missing,
    InvalidSignature,
    MachineMismatch,
    Expired,
    Corrupted,
    UnsupportedSchema
}

public enum Edition
{
    Free,
    Pro
}

public enum LicenseFeature
{
    MultiVault,
    MultiTrustedDevice,
    BluetoothTrigger,
    PresenceDetection,
    GestureTrigger,
    AdvancedPolicy,
    SuperHide,
    AdvancedLog,
    ConfigExport,
    WatchdogPro,
    RecoveryPro
}

public sealed class LicenseStatus
{
    public LicenseState State { get; init; }

    public Edition Edition { get; init; }

    public LicensePayload? Payload { get; init; }

    public string Reason { get; init; } = string.Empty;

    public IReadOnlySet<LicenseFeature> Features { get; init; } = new HashSet<LicenseFeature>();

    public bool IsPro => State == LicenseState.ProActivated
        && Edition == Edition.Pro
        && (Features.Contains(LicenseFeature.WatchdogPro) || !Features.Contains(LicenseFeature.RecoveryPro));

    public static LicenseStatus Free(string reason)
    {
        return new LicenseStatus
        {
            State = LicenseState.Free,
            Edition = Edition.Free,
            Reason = reason
        };
    }

    /// <summary>
    /// Used for every rejection: the state says which check failed, while the edition stays Free.
    /// </summary>
    public static LicenseStatus Failure(LicenseState state, string reason)
    {
        return new LicenseStatus
        {
            State = state,
            Edition = Edition.Free,
            Reason = reason
        };
    }
}
