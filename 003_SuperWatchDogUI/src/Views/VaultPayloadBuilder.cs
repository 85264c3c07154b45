/*
 * Builds the string-keyed dictionaries sent for each vault action: create or configure, add an
 * existing file, rename, change mount letter, recovery unlock, change password and remove.
 * Free-form input passes through defaults and normalization. Actions on a selected vault copy its
 * id, path, name and mount letter from the VaultItem. Their size comes from SizeBytesFromVault,
 * which falls back to the file's real length. Create, recovery unlock and password change also set
 * the three confirmation flags to "true".
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace SuperWatchDog.UI.Views;

internal static class VaultPayloadBuilder
{
    /// <summary>
    /// Equals 1024 * 1024 * 1024, so an empty size becomes 1 GB in the same units
    /// NormalizeSizeBytes produces.
    /// </summary>
    private const string DefaultSizeBytes = "1073741824";

    /// <summary>
    /// Blank name, path or mount letter fall back to the given defaults, or to "S" for the letter;
    /// non-blank values are trimmed.
    /// </summary>
    public static Dictionary<string, string> BuildCommandPayload(string vaultName, string vaultPath, string sizeValue, string mountLetter, string selectedVaultId, string password, string defaultVaultName, string defaultVaultPath)
    {
        var payload = new Dictionary<string, string>
        {
            ["vaultName"] = string.IsNullOrWhiteSpace(vaultName) ? defaultVaultName : vaultName.Trim(), ["vaultPath"] = string.IsNullOrWhiteSpace(vaultPath) ? defaultVaultPath : vaultPath.Trim(), ["sizeBytes"] = NormalizeSizeBytes(sizeValue), ["mountLetter"] = string.IsNullOrWhiteSpace(mountLetter) ? "S" : mountLetter.Trim(), ["executorConsent"] = "true", ["targetVaultPathConfirmed"] = "true", ["operatorAcknowledgedRisk"] = "true"
        };
        // The vault id is added only when a vault is selected, so a payload without it describes a
        // new vault.
        if (!string.IsNullOrWhiteSpace(selectedVaultId)) payload["vaultId"] = selectedVaultId;
        // Only an empty or null password is left out; a whitespace-only password is still sent.
        if (!string.IsNullOrEmpty(password))
        {
            payload["passwordValue"] = password;
        }

        // Runs after the default path is chosen, so defaults get the extension too; "C:\v\a"
        // becomes "C:\v\a.dogvault", while "a.DOGVAULT" is left as is because the check ignores
        // case.
        if (!payload["vaultPath"].EndsWith(".dogvault", StringComparison.OrdinalIgnoreCase)) payload["vaultPath"] += ".dogvault";
        return payload;
    }

    /// <summary>
    /// Name and size come from the file itself; a path with no file on disk gets size "0", and the
    /// mount letter is passed through untrimmed.
    /// </summary>
    public static Dictionary<string, string> BuildAddExistingPayload(string vaultPath, string mountLetter)
    {
        return new Dictionary<string, string>
        {
            ["vaultName"] = Path.GetFileNameWithoutExtension(vaultPath), ["vaultPath"] = vaultPath, ["sizeBytes"] = File.Exists(vaultPath) ? new FileInfo(vaultPath).Length.ToString() : "0", ["mountLetter"] = mountLetter
        };
    }

    /// <summary>
    /// Only the name changes; the id, path, size and mount letter are copied from the selected
    /// vault.
    /// </summary>
    public static Dictionary<string, string> BuildRenamePayload(VaultItem selected, string vaultName)
    {
        return new Dictionary<string, string>
        {
            ["vaultId"] = selected.Id, ["vaultName"] = vaultName.Trim(), ["vaultPath"] = selected.Path, ["sizeBytes"] = SizeBytesFromVault(selected), ["mountLetter"] = selected.MountLetter
        };
    }

    public static Dictionary<string, string> BuildMountLetterPayload(VaultItem selected, string mountLetter, string defaultVaultName)
    {
        return new Dictionary<string, string>
        {
            ["vaultId"] = selected.Id, ["vaultName"] = string.IsNullOrWhiteSpace(selected.Name) ? defaultVaultName : selected.Name, ["vaultPath"] = selected.Path, ["sizeBytes"] = SizeBytesFromVault(selected), ["mountLetter"] = mountLetter
        };
    }

    public static Dictionary<string, string> BuildRecoveryUnlockPayload(VaultItem selected, string recoveryKey, string defaultVaultName)
    {
        return new Dictionary<string, string>
        {
            ["vaultId"] = selected.Id, ["vaultName"] = string.IsNullOrWhiteSpace(selected.Name) ? defaultVaultName : selected.Name, ["vaultPath"] = selected.Path, ["sizeBytes"] = SizeBytesFromVault(selected), ["mountLetter"] = selected.MountLetter, ["recoveryPasswordValue"] = recoveryKey, ["executorConsent"] = "true", ["targetVaultPathConfirmed"] = "true", ["operatorAcknowledgedRisk"] = "true"
        };
    }

    public static Dictionary<string, string> BuildChangePasswordPayload(VaultItem selected, string currentPassword, string newPassword, string defaultVaultName)
    {
        return new Dictionary<string, string>
        {
            ["vaultId"] = selected.Id, ["vaultName"] = string.IsNullOrWhiteSpace(selected.Name) ? defaultVaultName : selected.Name, ["vaultPath"] = selected.Path, ["sizeBytes"] = SizeBytesFromVault(selected), ["mountLetter"] = selected.MountLetter, ["currentPasswordValue"] = currentPassword, ["newPasswordValue"] = newPassword, ["executorConsent"] = "true", ["targetVaultPathConfirmed"] = "true", ["operatorAcknowledgedRisk"] = "true"
        };
    }

    /// <summary>
    /// Only the id and path are needed to identify the vault to remove.
    /// </summary>
    public static Dictionary<string, string> BuildRemovePayload(VaultItem selected)
    {
        return new Dictionary<string, string>
        {
            ["vaultId"] = selected.Id, ["vaultPath"] = selected.Path
        };
    }

    /// <summary>
    /// A stored size that is unparsable or zero is replaced by the file's current length when the
    /// file exists; otherwise the stored string is returned unchanged, even if empty.
    /// </summary>
    private static string SizeBytesFromVault(VaultItem selected)
    {
        var sizeBytes = selected.SizeBytes;
        if (!ulong.TryParse(sizeBytes, out var parsedSize) || parsedSize == 0)
        {
            if (File.Exists(selected.Path)) sizeBytes = new FileInfo(selected.Path).Length.ToString();
        }
        return sizeBytes;
    }

    private static string NormalizeSizeBytes(string value)
    {
        if (string.IsNullOrWhiteSpace(value)) return DefaultSizeBytes;
        // Numbers below one million are read as a count of gigabytes, so "20" becomes 21474836480;
        // larger numbers and non-numeric text pass through trimmed as a byte count.
        if (long.TryParse(value.Trim(), out var gb) && gb < 1_000_000) return (gb * 1024L * 1024L * 1024L).ToString();
        return value.Trim();
    }
}
