/*
 * Turns VaultItem fields into display text and maps the Status string, compared without case, to
 * the state checks the views use.
 */
namespace SuperWatchDog.UI.Views;

internal static class VaultUiFormatter
{
    public static string FormatVaultSize(string value)
    {
        // Unparsable or zero sizes show as "-". Sizes of 1 GB or more show in GB with at most one
        // decimal, so 1610612736 shows "1.5 GB"; smaller sizes show in MB, so 524288000 shows "500
        // MB".
        if (!ulong.TryParse(value, out var bytes) || bytes == 0) return "-";
        var gbValue = bytes / 1024d / 1024d / 1024d;
        return gbValue >= 1 ? $"{gbValue:0.#} GB" : $"{bytes / 1024d / 1024d:0.#} MB";
    }

    public static string DisplayMountLetter(VaultItem vault, string notMountedText)
    {
        return string.IsNullOrWhiteSpace(vault.MountLetter) || vault.MountLetter == "-" ? notMountedText : vault.MountLetter + ":";
    }

    /// <summary>
    /// A vault counts as enabled unless its status is Unconfigured or Missing.
    /// </summary>
    public static bool IsVaultEnabled(VaultItem vault) => !string.Equals(vault.Status, "Unconfigured", System.StringComparison.OrdinalIgnoreCase) && !IsVaultMissing(vault);
    public static bool IsVaultMissing(VaultItem vault) => string.Equals(vault.Status, "Missing", System.StringComparison.OrdinalIgnoreCase);
    public static bool IsVaultOpened(VaultItem vault) => string.Equals(vault.Status, "Opened", System.StringComparison.OrdinalIgnoreCase);
    public static bool IsVaultLocked(VaultItem vault) => string.Equals(vault.Status, "Locked", System.StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Both Opened and Locked count as mounted, so a locked vault still holds its drive letter.
    /// </summary>
    public static bool IsVaultMounted(VaultItem vault) => IsVaultOpened(vault) || IsVaultLocked(vault);
}
