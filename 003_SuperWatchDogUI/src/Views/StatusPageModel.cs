/*
 * Builds a read-only snapshot of the status dashboard: the vault, bound devices, protection
 * policy, service advice and a runtime footer, plus the click and carousel handlers the page
 * invokes. StatusPageModelFactory gets all of its state through delegates passed to its primary
 * constructor. `value` returns raw state strings by key, and `text` turns resource keys into
 * display strings. Create reads these delegates at call time, decides the guarding, idle or setup
 * state, and fills a new StatusPageModel. The previous and next handlers change the selected vault
 * and then ask the page to render again.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;

namespace SuperWatchDog.UI.Views;

/// <summary>
/// Every property is init-only, so a model does not change after Create builds it. Strings default
/// to empty, lists to empty arrays and handlers to no-ops, so a consumer can read or invoke any
/// member without null checks.
/// </summary>
public sealed class StatusPageModel
{
    public double DashboardHeight { get; init; }
    public bool IsServiceStartRequired { get; init; }
    public bool HasConfiguredVault { get; init; }
    public bool IsGuarding { get; init; }
    public int VaultCount { get; init; }
    public int OpenVaultCount { get; init; }
    public bool IsSelectedVaultStatusGood { get; init; }
    public double VaultUsagePercent { get; init; }
    public bool HasBoundDevice { get; init; }
    public bool IsBoundDeviceConnected { get; init; }
    public int BoundDeviceCount { get; init; }
    public int UsbDeviceCount { get; init; }
    public int BluetoothDeviceCount { get; init; }
    public bool IsTriggerSettingsAvailable { get; init; }
    public bool IsActionSettingsAvailable { get; init; }
    public bool IsProtectionSettingsAvailable { get; init; }
    public bool HasUsableTrigger { get; init; }
    public bool HasProtectionAction { get; init; }
    public int UsableTriggerCount { get; init; }
    public int ProtectionActionCount { get; init; }
    public string ServiceAdvice { get; init; } = string.Empty;
    public string Title { get; init; } = string.Empty;
    public string Subtitle { get; init; } = string.Empty;
    public string PrimaryActionText { get; init; } = string.Empty;
    public string SelectedVaultName { get; init; } = string.Empty;
    public string SelectedVaultStatus { get; init; } = string.Empty;
    public string SelectedVaultStatusBadge { get; init; } = string.Empty;
    public string SelectedVaultSize { get; init; } = string.Empty;
    public string VaultUsageText { get; init; } = string.Empty;
    public string BoundDeviceName { get; init; } = string.Empty;
    public IReadOnlyList<string> BoundDeviceNames { get; init; } = Array.Empty<string>();
    public string BoundDeviceStatus { get; init; } = string.Empty;
    public IReadOnlyList<string> UsableTriggerNames { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> ProtectionActionNames { get; init; } = Array.Empty<string>();
    public bool IsGlobalProtectionCountdownEnabled { get; init; }
    public int GlobalProtectionCountdownSeconds { get; init; }
    public string RuntimeText { get; init; } = string.Empty;
    public RoutedEventHandler OnPrimaryAction { get; init; } = (_, _) => { };
    public RoutedEventHandler OnVaultCardAction { get; init; } = (_, _) => { };
    public RoutedEventHandler OnDeviceCardAction { get; init; } = (_, _) => { };
    public RoutedEventHandler OnPolicyCardAction { get; init; } = (_, _) => { };
    public Action OnCarouselPause { get; init; } = () => { };
    public Action OnCarouselResume { get; init; } = () => { };
    public RoutedEventHandler OnPreviousVault { get; init; } = (_, _) => { };
    public RoutedEventHandler OnNextVault { get; init; } = (_, _) => { };
}

/// <summary>
/// The delegates are not cached. Each Create call reads them again, so every model reflects the
/// state at the moment it was built.
/// </summary>
internal sealed class StatusPageModelFactory(
    Func<string, string> value,
    Func<string, string> text,
    Func<IReadOnlyList<VaultItem>> currentVaults,
    Func<VaultItem?> selectedVault,
    Func<string, string> displayState,
    Func<string, string> formatVaultSize,
    Func<bool> hasBoundPolicyDevices,
    Func<string> boundPolicyDeviceName,
    Func<IReadOnlyList<string>> boundPolicyDeviceNames,
    Func<string> boundPolicyDeviceStatusText,
    Func<bool> isBoundPolicyDeviceConnected,
    Func<bool> isGlobalProtectionCountdownEnabled,
    Func<int> globalProtectionCountdownSeconds,
    Func<bool> triggerSettingsAvailable,
    Func<bool> actionSettingsAvailable,
    Func<bool> protectionSettingsAvailable,
    Func<int> usableTriggerCount,
    Func<int> protectionActionCount,
    Func<IReadOnlyList<string>> usableTriggerDisplayNames,
    Func<IReadOnlyList<string>> protectionActionDisplayNames,
    Func<bool> hasUsableTrigger,
    Func<bool> hasProtectionAction,
    Func<int> boundDeviceCount,
    Func<int> usbDeviceCount,
    Func<int> bluetoothDeviceCount,
    Func<bool> isVaultCarouselPaused,
    Action<bool> setVaultCarouselPaused,
    Action<int> selectAdjacentVault,
    Action renderCurrentPage,
    RoutedEventHandler protectNow,
    RoutedEventHandler statusPrimary,
    RoutedEventHandler completeProtectionSetup,
    RoutedEventHandler openVaultPage,
    RoutedEventHandler openDevicePage,
    RoutedEventHandler openPolicyPage)
{
    public StatusPageModel Create()
    {
        var configuredVaults = currentVaults();
        var selected = selectedVault();
        var hasConfiguredVault = configuredVaults.Count > 0;
        var statusText = selected is null ? text("Status.Empty.VaultStatus") : displayState(selected.Status);
        var isProtectionSettingsAvailable = protectionSettingsAvailable();
        // Protection counts as complete only when the settings are available and there is at least
        // one usable trigger and at least one protection action.
        var hasCompleteProtectionSettings = isProtectionSettingsAvailable && hasUsableTrigger() && hasProtectionAction();
        // Guarding needs both the resolved visual state and complete settings. For example, if the
        // service is healthy and a vault is configured but no protection action exists, isGuarding
        // is false. The title then falls back to the idle text.
        var isGuarding = ResolveGuardVisualState() is GuardVisualState.Guarding && hasCompleteProtectionSettings;

        // The subtitle is chosen in order. No vault gives the empty text. A vault with unavailable
        // settings gives the unavailable text. Complete settings give the idle subtitle, and
        // anything else asks for setup. The primary button is wired to protectNow while guarding,
        // to completeProtectionSetup whenever a vault exists, and otherwise to statusPrimary. The
        // countdown is clamped to 0–60, so a delegate returning 90 is shown as 60.
        return new StatusPageModel
        {
            DashboardHeight = 634,
            IsServiceStartRequired = MainWindow.IsServiceStartRequired(value("serviceHealth")),
            ServiceAdvice = value("serviceAdvice"),
            HasConfiguredVault = hasConfiguredVault,
            IsGuarding = isGuarding,
            Title = isGuarding ? text("Guard.State.Guarding")
                : text(hasConfiguredVault ? "Guard.State.Idle" : "Status.Empty.Title"),
            Subtitle = isGuarding ? text("Status.Guarding.Subtitle")
                : text(!hasConfiguredVault ? "Status.Empty.Subtitle"
                    : !isProtectionSettingsAvailable ? "Status.Setup.Unavailable"
                    : hasCompleteProtectionSettings ? "Status.Idle.Subtitle"
                    : "Status.Setup.Required"),
            PrimaryActionText = isGuarding ? text("Action.ProtectNow")
                : text(!hasConfiguredVault ? "Status.Action.CreateVault"
                    : hasCompleteProtectionSettings ? "Status.Action.ViewVault"
                    : "Status.Action.CompleteSetup"),
            VaultCount = configuredVaults.Count,
            OpenVaultCount = configuredVaults.Count(VaultUiFormatter.IsVaultOpened),
            SelectedVaultName = selected?.Name ?? text("Vault.DefaultName"),
            SelectedVaultStatus = statusText,
            SelectedVaultStatusBadge = selected is null ? text("Status.Empty.VaultStatus") : CompactVaultStatus(selected.Status),
            IsSelectedVaultStatusGood = selected is not null && IsNormalVaultStatus(selected.Status),
            SelectedVaultSize = selected is null ? text("Status.Empty.VaultSize") : $"{text("Vault.SizeLabel")}: {formatVaultSize(selected.SizeBytes)}",
            VaultUsageText = hasConfiguredVault ? FormatVaultUsage(selected) : text("Status.Empty.VaultUsage"),
            VaultUsagePercent = ParsePercent(value("vaultUsagePercent")),
            HasBoundDevice = hasBoundPolicyDevices(),
            BoundDeviceName = hasBoundPolicyDevices() ? boundPolicyDeviceName() : text("Status.Empty.DeviceName"),
            BoundDeviceNames = hasBoundPolicyDevices() ? boundPolicyDeviceNames() : [],
            BoundDeviceStatus = boundPolicyDeviceStatusText(),
            IsBoundDeviceConnected = isBoundPolicyDeviceConnected(),
            BoundDeviceCount = boundDeviceCount(),
            UsbDeviceCount = usbDeviceCount(),
            BluetoothDeviceCount = bluetoothDeviceCount(),
            IsTriggerSettingsAvailable = triggerSettingsAvailable(),
            IsActionSettingsAvailable = actionSettingsAvailable(),
            IsProtectionSettingsAvailable = isProtectionSettingsAvailable,
            HasUsableTrigger = hasUsableTrigger(),
            HasProtectionAction = hasProtectionAction(),
            UsableTriggerCount = usableTriggerCount(),
            ProtectionActionCount = protectionActionCount(),
            UsableTriggerNames = usableTriggerDisplayNames(),
            ProtectionActionNames = protectionActionDisplayNames(),
            IsGlobalProtectionCountdownEnabled = isGlobalProtectionCountdownEnabled(),
            GlobalProtectionCountdownSeconds = Math.Clamp(globalProtectionCountdownSeconds(), 0, 60),
            RuntimeText = $"{text("Status.Footer.Runtime")} {FormatRuntime()}",
            OnPrimaryAction = isGuarding ? protectNow : hasConfiguredVault ? completeProtectionSetup : statusPrimary,
            OnVaultCardAction = openVaultPage,
            OnDeviceCardAction = openDevicePage,
            OnPolicyCardAction = openPolicyPage,
            OnCarouselPause = () => setVaultCarouselPaused(true),
            OnCarouselResume = () => setVaultCarouselPaused(false),
            OnPreviousVault = (_, _) =>
            {
                // Moves the selection back by one. Re-rendering then redraws the page with the new
                // selection.
                selectAdjacentVault(-1);
                renderCurrentPage();
            },
            OnNextVault = (_, _) =>
            {
                // Same as the previous-vault handler, but with an offset of +1.
                selectAdjacentVault(1);
                renderCurrentPage();
            }
        };
    }

    /// <summary>
    /// Called only when at least one vault exists, but the selection can still be null; in that
    /// case the capacity shows the empty-size text. A "-" placeholder becomes a zero value. For
    /// example, vaultUsed "-" and vaultUsagePercent "12%" pass "0 GB", the formatted capacity and
    /// "12%" to the usage format string.
    /// </summary>
    private string FormatVaultUsage(VaultItem? selected)
    {
        var used = value("vaultUsed") == "-" ? "0 GB" : value("vaultUsed");
        var capacity = selected is null || selected.SizeBytes == "-" ? text("Status.Empty.VaultSizeValue") : formatVaultSize(selected.SizeBytes);
        var percent = value("vaultUsagePercent") == "-" ? "0%" : value("vaultUsagePercent");
        return string.Format(text("Status.Vault.UsageFormat"), used, capacity, percent);
    }

    /// <summary>
    /// Matching ignores case because the status is upper-cased first. For example, "Opened" and
    /// "OPENED" give the same badge. UNCONFIGURED reuses the empty-status text, and any unlisted
    /// status shows the issue badge.
    /// </summary>
    private string CompactVaultStatus(string status)
    {
        return status.ToUpperInvariant() switch
        {
            "CREATED" => text("Status.Vault.Badge.Created"),
            "OPENED" => text("Vault.Filled.Status.Opened"),
            "LOCKED" => text("Vault.Filled.Status.Locked"),
            "DISMOUNTED" => text("Status.Vault.Badge.Hidden"),
            "MISSING" => text("Vault.Filled.FileMissing"),
            "LOCKEDORNOTMOUNTED" or "NOTOPENED" => text("Vault.Filled.Status.NotOpened"),
            "MOUNTED" => text("State.Mounted"),
            "NOTMOUNTED" => text("State.NotMounted"),
            "UNLOCKED" => text("State.Unlocked"),
            "ENABLED" => text("State.Enabled"),
            "READY" => text("State.Ready"),
            "UNCONFIGURED" => text("Status.Empty.VaultStatus"),
            _ => text("Status.Vault.Badge.Issue")
        };
    }

    /// <summary>
    /// Counts as good every status that has its own badge except MISSING and UNCONFIGURED. Those
    /// two, and any unknown status, leave IsSelectedVaultStatusGood false.
    /// </summary>
    private static bool IsNormalVaultStatus(string status) =>
        status.ToUpperInvariant() is "CREATED" or "MOUNTED" or "ENABLED" or "OPENED" or "LOCKED" or "DISMOUNTED"
            or "NOTMOUNTED" or "LOCKEDORNOTMOUNTED" or "NOTOPENED" or "UNLOCKED" or "READY";

    /// <summary>
    /// Blank, "-" and unparsable input all give 0. The percent sign is stripped before parsing with
    /// the current culture, so "42.5%" gives 42.5. The result is not limited to 100.
    /// </summary>
    private static double ParsePercent(string value)
    {
        if (string.IsNullOrWhiteSpace(value) || value == "-") return 0;
        return double.TryParse(value.Replace("%", string.Empty), out var percent) ? percent : 0;
    }

    /// <summary>
    /// Measures how long the current process has run, using local time. It shows the two largest
    /// units. For example, 1 day 3 hours 20 minutes shows days and hours, and 2 hours 5 minutes
    /// shows hours and minutes.
    /// </summary>
    private string FormatRuntime()
    {
        var span = DateTime.Now - Process.GetCurrentProcess().StartTime;
        if (span.TotalDays >= 1)
        {
            // TotalDays is truncated to whole days. span.Hours is only the 0–23 remainder, not the
            // total hours.
            return $"{FormatRuntimeUnit((int)span.TotalDays, "Status.Runtime.Day")} {FormatRuntimeUnit(span.Hours, "Status.Runtime.Hour")}";
        }

        if (span.TotalHours >= 1)
        {
            return $"{FormatRuntimeUnit(span.Hours, "Status.Runtime.Hour")} {FormatRuntimeUnit(span.Minutes, "Status.Runtime.Minute")}";
        }

        // Runtime under one hour shows at least 1 minute, so a fresh start never displays 0.
        return FormatRuntimeUnit(Math.Max(1, span.Minutes), "Status.Runtime.Minute");
    }

    /// <summary>
    /// Joins a number with its localized unit label.
    /// </summary>
    private string FormatRuntimeUnit(int value, string unitKey)
    {
        var unit = text(unitKey);
        // A space is inserted only when the unit starts with an ASCII letter. For example, 3 and
        // "h" give "3 h". A unit starting with a non-ASCII character, or an empty unit, is joined
        // with no space.
        var separator = unit.Length > 0 && unit[0] < 128 && char.IsLetter(unit[0]) ? " " : string.Empty;
        return $"{value}{separator}{unit}";
    }

    /// <summary>
    /// An explicit Idle value in guardVisualState wins first. An unavailable service, no configured
    /// vault or an unconfigured vault also gives Idle. Every other combination counts as Guarding,
    /// which Create then further requires to have complete protection settings.
    /// </summary>
    private GuardVisualState ResolveGuardVisualState()
    {
        if (value("guardVisualState") == nameof(GuardVisualState.Idle)) return GuardVisualState.Idle;

        var appStatus = value("appStatus");
        var vaultStatus = value("vaultStatus");
        if (value("serviceHealth") == "Unavailable" || appStatus == "NoVaultConfigured" || vaultStatus == "Unconfigured")
            return GuardVisualState.Idle;

        return GuardVisualState.Guarding;
    }
}
