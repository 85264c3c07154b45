namespace SuperWatchDog.UI.Services;

/// <summary>
/// Deletes the browsing history of the Chromium browsers Windows ships or most users add (Edge,
/// Chrome) in every profile. Bookmarks, passwords and cookies are kept.
/// </summary>
internal sealed class BrowserPrivacyCleaner : IBrowserPrivacyCleaner
{
    private static readonly string[] UserDataFolders =
    [
        Path.Combine("Microsoft", "Edge", "User Data"),
        Path.Combine("Google", "Chrome", "User Data")
    ];

    private static readonly string[] HistoryFiles = ["History", "History-journal"];

    public PrivacyCleanupItemResult Clear()
    {
        var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var failures = new List<string>();
        foreach (var userData in UserDataFolders.Select(folder => Path.Combine(localAppData, folder)).Where(Directory.Exists))
        {
            // Profiles are "Default" and "Profile N"; each holds its own history database.
            foreach (var file in Directory.EnumerateDirectories(userData)
                         .SelectMany(profile => HistoryFiles.Select(name => Path.Combine(profile, name)))
                         .Where(File.Exists))
            {
                try
                {
                    File.Delete(file);
                }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
                {
                    // A running browser keeps its history open; the other profiles are still
                    // cleared.
                    failures.Add(exception.Message);
                }
            }
        }

        return new PrivacyCleanupItemResult(
            "ClearBrowserActivity",
            failures.Count == 0,
            failures.Count == 0 ? null : string.Join("; ", failures));
    }
}
