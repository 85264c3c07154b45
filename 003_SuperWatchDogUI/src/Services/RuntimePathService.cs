/*
 * Resolves the app's data locations and creates each folder on every call: a root under local
 * application data (or SWD_UI_DATA_ROOT) holding config and logs, vaults under Documents, and the
 * E2E directory and vault path. Creating a folder that already exists is harmless, so callers can
 * write at once.
 */
namespace SuperWatchDog.UI.Services;

internal static class RuntimePathService
{
    public static string Root()
    {
        var overrideRoot = Environment.GetEnvironmentVariable("SWD_UI_DATA_ROOT");
        if (!string.IsNullOrWhiteSpace(overrideRoot))
        {
            Directory.CreateDirectory(overrideRoot);
            return overrideRoot;
        }

        var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SuperWatchDog");
        Directory.CreateDirectory(root);
        return root;
    }

    public static string ConfigDirectory()
    {
        return EnsureDirectory("config");
    }

    /// <summary>
    /// Root() is used only when the Documents path comes back empty; the Vaults folder is created
    /// in either case.
    /// </summary>
    public static string VaultsDirectory()
    {
        var documents = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        var baseDirectory = string.IsNullOrWhiteSpace(documents)
            ? Root()
            : Path.Combine(documents, "SuperWatchDog");
        var vaultsDirectory = Path.Combine(baseDirectory, "Vaults");
        Directory.CreateDirectory(vaultsDirectory);
        return vaultsDirectory;
    }

    public static string E2EDirectory()
    {
        var overrideRoot = Environment.GetEnvironmentVariable("SWD_E2E_ROOT");
        var directory = string.IsNullOrWhiteSpace(overrideRoot)
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "SuperWatchDog", "E2E")
            : overrideRoot;
        Directory.CreateDirectory(directory);
        return directory;
    }

    /// <summary>
    /// Returns a file path. With the override set, it creates nothing; otherwise it creates the E2E
    /// directory but not the file.
    /// </summary>
    public static string E2EVaultPath()
    {
        var overridePath = Environment.GetEnvironmentVariable("SWD_E2E_VAULT_PATH");
        return string.IsNullOrWhiteSpace(overridePath)
            ? Path.Combine(E2EDirectory(), "e2e.dogvault")
            : overridePath;
    }

    public static string LogsDirectory()
    {
        return EnsureDirectory("logs");
    }

    private static string EnsureDirectory(string childDirectoryName)
    {
        var path = Path.Combine(Root(), childDirectoryName);
        Directory.CreateDirectory(path);
        return path;
    }
}
