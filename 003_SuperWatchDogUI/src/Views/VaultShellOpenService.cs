/*
 * Copies a vault path to the clipboard or opens Explorer on a vault's folder or mounted drive. "-"
 * is treated like an empty path, and each method returns silently when its target does not exist.
 */
using System.Diagnostics;
using System.IO;

namespace SuperWatchDog.UI.Views;

internal static class VaultShellOpenService
{
    public static void CopyPath(string vaultPath)
    {
        if (string.IsNullOrWhiteSpace(vaultPath) || vaultPath == "-") return;
        System.Windows.Clipboard.SetText(vaultPath);
    }

    public static void OpenVaultFileDirectory(string vaultPath)
    {
        if (string.IsNullOrWhiteSpace(vaultPath) || vaultPath == "-") return;
        // "/select," opens the containing folder with the file highlighted; if the file is gone,
        // the parent folder is opened instead, if it exists.
        if (File.Exists(vaultPath))
        {
            Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{vaultPath}\"") { UseShellExecute = false });
            return;
        }

        var directory = Path.GetDirectoryName(vaultPath);
        if (!string.IsNullOrWhiteSpace(directory) && Directory.Exists(directory))
        {
            Process.Start(new ProcessStartInfo("explorer.exe", $"\"{directory}\"") { UseShellExecute = false });
        }
    }

    public static void OpenMountedVaultRoot(string mountLetter)
    {
        // Accepts "s", "S:" or "s:\" alike; all reduce to one letter, which becomes the root path
        // "S:\".
        mountLetter = mountLetter.Trim().TrimEnd(':', '\\');
        if (mountLetter.Length != 1 || !char.IsLetter(mountLetter[0])) return;
        var mountedRootPath = $"{char.ToUpperInvariant(mountLetter[0])}:\\";
        if (Directory.Exists(mountedRootPath))
        {
            Process.Start(new ProcessStartInfo("explorer.exe", $"\"{mountedRootPath}\"") { UseShellExecute = false });
        }
    }
}
