/*
 * Names crash report states as string constants whose values equal their identifiers, since each
 * uses nameof.
 */
namespace SuperWatchDog.Shared.Diagnostics;

public static class CrashReportStates
{
    public const string Pending = nameof(Pending);
    public const string Snoozed = nameof(Snoozed);
    public const string Submitted = nameof(Submitted);
    public const string Exported = nameof(Exported);
    public const string Deleted = nameof(Deleted);
}
