namespace SuperWatchDog.UI.Views;

/// <summary>
/// A page that can hold edits not yet sent to the service; navigation asks before leaving it.
/// </summary>
internal interface IUnsavedChangesPage
{
    bool HasUnsavedChanges { get; }

    /// <summary>
    /// True when the edits were saved and the page may be left.
    /// </summary>
    Task<bool> SaveChangesAsync();
}
