/*
 * Carries the outcome of a hide run: success flag, hidden and restored counts, message.
 */
namespace SuperWatchDog.UI.Services;

public sealed record SuperHideExecutionResult(
    bool Success,
    int HiddenCount,
    int RestoredCount,
    string Message)
{
    public static SuperHideExecutionResult Skipped { get; } = new(true, 0, 0, string.Empty);
}
