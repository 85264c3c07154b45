namespace SuperWatchDog.UI.Views;

/// <summary>
/// After the service comes back, the page the user is on is refreshed. Generic over the page type
/// because MainWindow keeps its page enum private.
/// </summary>
internal static class CurrentPageRecoveryRefresh
{
    public static Task ExecuteAsync<TPage>(Func<TPage> currentPage, Func<TPage, Task> refreshAndRender)
    {
        return refreshAndRender(currentPage());
    }
}
