namespace SuperWatchDog.UI.Services;

internal interface IPrivacyCleanupService
{
    Task<PrivacyCleanupSummary> ExecuteAsync(
        IReadOnlyDictionary<string, string> payload,
        CancellationToken cancellationToken = default);
}

/// <summary>
/// Each call throws on failure; the cleanup service turns that into a failed item.
/// </summary>
internal interface IWindowsPrivacyCleaner
{
    void ClearWindowsActivity();

    void ClearRecentFolderHistory();
}

internal interface IBrowserPrivacyCleaner
{
    PrivacyCleanupItemResult Clear();
}
