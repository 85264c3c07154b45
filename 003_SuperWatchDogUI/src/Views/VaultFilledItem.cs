namespace SuperWatchDog.UI.Views;

/// <summary>
/// One vault as the filled vault page shows it; MainWindow fills every text ready for display.
/// </summary>
public sealed class VaultFilledItem
{
    /// <summary>
    /// Texts default to empty and RecentEvents to an empty array, so the page never meets null in
    /// an item.
    /// </summary>
    public string Id { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    public string Path { get; init; } = string.Empty;
    public string StatusText { get; init; } = string.Empty;
    public string CompactStatusText { get; init; } = string.Empty;
    public string SizeText { get; init; } = string.Empty;
    public string MountText { get; init; } = string.Empty;
    public string ActionHintText { get; init; } = string.Empty;
    public string ProtectionActionSummary { get; init; } = string.Empty;
    public string TriggerSummary { get; init; } = string.Empty;
    public string CountdownSummary { get; init; } = string.Empty;
    public IReadOnlyList<string> RecentEvents { get; init; } = Array.Empty<string>();
    /// <summary>
    /// Every flag defaults to false when not set.
    /// </summary>
    public bool IsEnabled { get; init; }
    public bool IsMissing { get; init; }
    public bool IsOpened { get; init; }
    public bool IsLocked { get; init; }
    public bool IsStatusAvailable { get; init; }
    public bool RecoveryKeySavePending { get; init; }
    public bool IsAutomaticProtectionUnavailable { get; init; }
}
