/*
 * Tray menu records pair a vault's id, name and state with delegates: Snapshot returns current
 * entries, and each string-taking action returns an awaitable Task.
 */
namespace SuperWatchDog.UI.Services;

internal sealed record TrayVaultMenuEntry(
    string Id,
    string Name,
    TrayVaultMenuState State);

internal sealed record TrayVaultMenuActions(
    Func<IReadOnlyList<TrayVaultMenuEntry>> Snapshot,
    Func<string, Task> Manage,
    Func<string, Task> Open,
    Func<string, Task> Enter,
    Func<string, Task> Close,
    Func<string, Task> Dismount);
