namespace SuperWatchDog.UI;

/// <summary>
/// Reads a vault file handed to the program on its command line, as a double-clicked .dogvault file
/// arrives.
/// </summary>
internal static class VaultLaunchRequest
{
    public static string? FromArguments(IEnumerable<string> args)
    {
        // The suffix is matched without regard to case, as the vault pages match dropped files. The
        // full path lets the running instance compare it with the registered vault paths.
        var vaultPath = args.FirstOrDefault(item => item is not null && item.EndsWith(".dogvault", StringComparison.OrdinalIgnoreCase));
        return vaultPath is null ? null : Path.GetFullPath(vaultPath);
    }
}
