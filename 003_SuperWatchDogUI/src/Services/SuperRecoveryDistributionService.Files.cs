namespace SuperWatchDog.UI.Services;

internal sealed partial class SuperRecoveryDistributionService
{
    /// <summary>
    /// Puts the verified download in place under the setup name, replacing an older setup file.
    /// </summary>
    private static void moveKnownRandomInstaller(string randomPartPath, string setupPath)
    {
        File.Move(randomPartPath, setupPath, overwrite: true);
    }
}
