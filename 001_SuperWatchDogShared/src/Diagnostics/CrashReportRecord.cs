namespace SuperWatchDog.Shared.Diagnostics;

/// <summary>
/// Crash report metadata saved as JSON by CrashReportStore.
/// </summary>
public sealed class CrashReportRecord
{
    public string ReportId { get; set; } = string.Empty;

    public string Component { get; set; } = string.Empty;

    public string Version { get; set; } = string.Empty;

    public DateTimeOffset CreatedAtUtc { get; set; }

    public string ExceptionType { get; set; } = string.Empty;

    public string ErrorCode { get; set; } = string.Empty;

    public string FaultMethod { get; set; } = string.Empty;

    public string ProcessArchitecture { get; set; } = string.Empty;

    public string OperatingSystem { get; set; } = string.Empty;

    public string CultureName { get; set; } = string.Empty;

    public string? DumpPath { get; set; }

    /// <summary>
    /// New records start Pending, because only Pending and Snoozed records are offered for sending.
    /// </summary>
    public string State { get; set; } = CrashReportStates.Pending;

    public DateTimeOffset? LastPromptedAtUtc { get; set; }

    public DateTimeOffset? CompletedAtUtc { get; set; }
}
