/*
 * Immutable records describe a tray policy menu: entries grouped into protection actions and smart
 * triggers, each group with its own availability flag, plus the delegates that read and change the
 * menu's settings.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace SuperWatchDog.UI.Services;

internal sealed record TrayPolicyMenuEntry(
    string PayloadKey,
    string TextKey,
    bool IsEnabled,
    bool CanEnable);

internal sealed record TrayPolicyMenuSnapshot(
    bool ProtectionActionsAvailable,
    bool SmartTriggersAvailable,
    IReadOnlyList<TrayPolicyMenuEntry> ProtectionActions,
    IReadOnlyList<TrayPolicyMenuEntry> SmartTriggers);

/// <summary>
/// Snapshot is the only synchronous delegate here; the other four return a Task.
/// </summary>
internal sealed record TrayPolicyMenuActions(
    Func<TrayPolicyMenuSnapshot> Snapshot,
    Func<string, bool, Task> SetProtectionAction,
    Func<string, bool, Task> SetSmartTrigger,
    Func<Task> ManageProtectionActions,
    Func<Task> ManageSmartTriggers);
