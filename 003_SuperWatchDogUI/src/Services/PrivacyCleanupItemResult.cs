
/*
 * Records the outcome of one privacy cleanup item: its name, success, and optional technical
 * detail.
 */
namespace SuperWatchDog.UI.Services;

internal sealed record PrivacyCleanupItemResult(string Name, bool Success, string? TechnicalDetail = null);
