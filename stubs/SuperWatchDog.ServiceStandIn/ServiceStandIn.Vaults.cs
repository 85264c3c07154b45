// Stand-in for the SuperWatchDog background service, not the real one: vaults are entries in
// memory with a password and a recovery key; no file is written, encrypted or mounted.
using System.Security.Cryptography;
using System.Text.Json;
using SuperWatchDog.Shared.Ipc;

namespace SuperWatchDog.Stubs;

public sealed partial class ServiceStandIn
{
    private readonly List<Vault> _vaults = new();
    // Kept by path, so a vault removed from the list and added again opens with the same secrets.
    private readonly Dictionary<string, (string Password, string RecoveryKey)> _secrets = new(StringComparer.OrdinalIgnoreCase);

    private sealed class Vault
    {
        public string Id { get; init; } = "vault-" + Guid.NewGuid().ToString("N")[..12];
        public string Name { get; set; } = "";
        public string Path { get; init; } = "";
        public string SizeBytes { get; init; } = "";
        public string MountLetter { get; set; } = "";
        /// <summary>
        /// Opened (mounted and unlocked), Locked (mounted, locked), NotOpened (created or added,
        /// never mounted) or Dismounted.
        /// </summary>
        public string Status { get; set; } = "NotOpened";
        public bool RecoveryKeySavePending { get; set; }
        /// <summary>Created, but its recovery key is not confirmed as saved yet.</summary>
        public bool Unconfirmed { get; set; }
        public bool RecoveryPasswordResetPending { get; set; }
    }

    /// <summary>
    /// The vault response keys: the list in VaultListParser's form and the unconfirmed-create state.
    /// </summary>
    private Dictionary<string, string> VaultPayload()
    {
        var unconfirmed = _vaults.Find(vault => vault.Unconfirmed);
        var keyPending = _vaults.Find(vault => vault.RecoveryKeySavePending);
        var list = _vaults.Select(vault => new
        {
            id = vault.Id,
            name = vault.Name,
            path = vault.Path,
            status = vault.Status,
            sizeBytes = vault.SizeBytes,
            mountLetter = vault.MountLetter,
            recoveryKeySavePending = vault.RecoveryKeySavePending,
            recoveryPasswordResetPending = vault.RecoveryPasswordResetPending
        });
        return new()
        {
            ["vaultListJson"] = JsonSerializer.Serialize(list),
            ["vaultCount"] = _vaults.Count.ToString(),
            ["activeVaultId"] = _vaults.FirstOrDefault()?.Id ?? "",
            ["unconfirmedCreatePending"] = Bool(unconfirmed is not null),
            // No file is written, so a create is final as soon as it is answered.
            ["unconfirmedCreateFinalized"] = Bool(unconfirmed is not null),
            ["unconfirmedCreateVaultId"] = unconfirmed?.Id ?? "-",
            ["unconfirmedCreateName"] = unconfirmed?.Name ?? "-",
            ["unconfirmedCreateFinalPath"] = unconfirmed?.Path ?? "-",
            ["unconfirmedCreateTempPath"] = "-",
            ["unconfirmedCreateStateAvailable"] = "true",
            ["unconfirmedCreateStateIssue"] = "false",
            ["recoveryKeySavePending"] = Bool(keyPending is not null),
            ["recoveryKeySavePendingVaultId"] = keyPending?.Id ?? ""
        };
    }

    private IpcResponse VaultReply(Vault vault, string messageKey)
    {
        var response = Ok(VaultPayload(), messageKey, ("vaultName", vault.Name), ("mountLetter", vault.MountLetter));
        response.Payload["vaultId"] = vault.Id;
        response.Payload["vaultName"] = vault.Name;
        response.Payload["vaultPath"] = vault.Path;
        response.Payload["vaultStatus"] = vault.Status;
        response.Payload["mountLetter"] = vault.MountLetter;
        return response;
    }

    /// <summary>
    /// A new recovery key is handed out once, in the sensitive payload, and waits for
    /// ConfirmRecoveryKeySaved.
    /// </summary>
    private IpcResponse WithNewRecoveryKey(Vault vault, string password, string messageKey)
    {
        var recoveryKey = string.Join("-", Enumerable.Range(0, 8).Select(_ => RandomNumberGenerator.GetInt32(1_000_000).ToString("D6")));
        _secrets[vault.Path] = (password, recoveryKey);
        vault.RecoveryKeySavePending = true;
        var response = VaultReply(vault, messageKey);
        response.Payload["unconfirmedCreateDurable"] = "true";
        response.SensitivePayload["recoveryPassword"] = recoveryKey;
        return response;
    }

    /// <summary>
    /// Finds the vault named by vaultId; without an id, the first vault the fallback picks.
    /// </summary>
    private Vault? FindVault(Dictionary<string, string> payload, Predicate<Vault>? fallback = null) =>
        Value(payload, "vaultId") is { Length: > 0 } vaultId
            ? _vaults.Find(vault => vault.Id == vaultId)
            : fallback is null ? null : _vaults.Find(fallback);

    private (string Password, string RecoveryKey) SecretsOf(Vault vault) =>
        _secrets.TryGetValue(vault.Path, out var secrets) ? secrets : ("", "");

    private static IpcResponse NotRegistered(Dictionary<string, string> payload) =>
        Fail("SWD_VAULT_NOT_FOUND", "Error.Vault.NotRegistered", ("vaultId", Value(payload, "vaultId")));

    private static IpcResponse PasswordRequired() => Fail("SWD_VAULT_PASSWORD_REQUIRED", "Error.Vault.PasswordRequired");

    private IpcResponse CreateVault(Dictionary<string, string> payload)
    {
        var password = Value(payload, "passwordValue");
        var path = Value(payload, "vaultPath");
        if (password.Length == 0)
        {
            return PasswordRequired();
        }

        if (FindByPath(path) is not null)
        {
            return Fail("SWD_VAULT_PATH_IN_USE", "Vault.Create.PathInUse");
        }

        // The payload's vaultId names the vault selected in the UI, not the new one.
        var created = AddVault(payload, path);
        created.Unconfirmed = true;
        return WithNewRecoveryKey(created, password, "Vault.Create.Succeeded");
    }

    private IpcResponse AddExistingVault(Dictionary<string, string> payload)
    {
        var path = Value(payload, "vaultPath");
        return VaultReply(FindByPath(path) ?? AddVault(payload, path), "Vault.AddExisting.Succeeded");
    }

    private Vault? FindByPath(string path) =>
        _vaults.Find(vault => string.Equals(vault.Path, path, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// A vault entry as CreateVault and AddExistingVault describe it, not mounted yet.
    /// </summary>
    private Vault AddVault(Dictionary<string, string> payload, string path)
    {
        var vault = new Vault
        {
            Name = Value(payload, "vaultName"),
            Path = path,
            SizeBytes = Value(payload, "sizeBytes"),
            MountLetter = Value(payload, "mountLetter", "S")
        };
        _vaults.Add(vault);
        return vault;
    }

    /// <summary>
    /// Rename and mount-letter changes both come as RegisterVault.
    /// </summary>
    private IpcResponse RegisterVault(Dictionary<string, string> payload)
    {
        if (FindVault(payload) is not { } vault)
        {
            return NotRegistered(payload);
        }

        vault.Name = Value(payload, "vaultName", vault.Name);
        vault.MountLetter = Value(payload, "mountLetter", vault.MountLetter);
        return VaultReply(vault, "Vault.Register.Succeeded");
    }

    private IpcResponse RemoveVault(Dictionary<string, string> payload)
    {
        if (FindVault(payload) is not { } vault)
        {
            return NotRegistered(payload);
        }

        _vaults.Remove(vault);
        var response = Ok(VaultPayload(), "Vault.Remove.Succeeded", ("vaultName", vault.Name));
        response.Payload["removedVaultPath"] = vault.Path;
        return response;
    }

    private IpcResponse AcknowledgeUnconfirmedCreate(Dictionary<string, string> payload)
    {
        // Discarding an unfinished create drops its vault; a confirmed vault stays.
        if (FindVault(payload, vault => vault.Unconfirmed) is { Unconfirmed: true } vault)
        {
            _vaults.Remove(vault);
        }

        return Ok(VaultPayload(), "Vault.Create.Unconfirmed.Cleared");
    }

    private IpcResponse OpenVault(Dictionary<string, string> payload)
    {
        if (FindVault(payload) is not { } vault)
        {
            return NotRegistered(payload);
        }

        if (vault.Status == "Opened")
        {
            var opened = VaultReply(vault, "Vault.Open.AlreadyOpened");
            opened.Payload["openState"] = "AlreadyOpened";
            return opened;
        }

        var password = Value(payload, "passwordValue");
        if (password.Length == 0)
        {
            return PasswordRequired();
        }

        // A vault added from a file this stand-in never created takes the first password it is
        // opened with.
        if (!_secrets.TryGetValue(vault.Path, out var secrets))
        {
            _secrets[vault.Path] = secrets = (password, "");
        }

        if (password != secrets.Password)
        {
            var refused = Fail("SWD_VAULT_UNLOCK_FAILED", "Vault.Open.UnlockFailed");
            refused.Payload["openState"] = "UnlockFailed";
            refused.Payload["vaultId"] = vault.Id;
            return refused;
        }

        vault.Status = "Opened";
        var response = VaultReply(vault, "Vault.Open.Succeeded");
        response.Payload["openState"] = "Opened";
        return response;
    }

    private IpcResponse OpenVaultWithRecoveryKey(Dictionary<string, string> payload)
    {
        if (FindVault(payload) is not { } vault)
        {
            return NotRegistered(payload);
        }

        var recoveryKey = SecretsOf(vault).RecoveryKey;
        if (recoveryKey.Length == 0 || Value(payload, "recoveryPasswordValue").Trim() != recoveryKey)
        {
            return Fail("SWD_VAULT_RECOVERY_KEY_INVALID", "Vault.RecoveryUnlock.Failed");
        }

        vault.Status = "Opened";
        vault.RecoveryPasswordResetPending = true;
        return VaultReply(vault, "Vault.RecoveryUnlock.Succeeded");
    }

    /// <summary>
    /// An empty current password is accepted only right after a recovery-key unlock.
    /// </summary>
    private IpcResponse ChangeVaultPassword(Dictionary<string, string> payload)
    {
        if (FindVault(payload) is not { } vault)
        {
            return NotRegistered(payload);
        }

        var current = Value(payload, "currentPasswordValue");
        var newPassword = Value(payload, "newPasswordValue");
        var accepted = current.Length == 0
            ? vault.RecoveryPasswordResetPending
            : current == SecretsOf(vault).Password;
        if (!accepted)
        {
            return Fail("SWD_VAULT_PASSWORD_INVALID", "Vault.ChangePassword.WrongPassword");
        }

        if (newPassword.Length == 0)
        {
            return PasswordRequired();
        }

        vault.RecoveryPasswordResetPending = false;
        return WithNewRecoveryKey(vault, newPassword, "Vault.ChangePassword.Succeeded");
    }

    private IpcResponse ConfirmRecoveryKeySaved(Dictionary<string, string> payload)
    {
        if (FindVault(payload, vault => vault.RecoveryKeySavePending) is not { } vault)
        {
            return NotRegistered(payload);
        }

        vault.RecoveryKeySavePending = false;
        vault.Unconfirmed = false;
        return VaultReply(vault, "Vault.RecoveryKey.Confirmed");
    }

    /// <summary>
    /// Lock leaves a vault that is not open as it is; dismount dismounts it whatever its state.
    /// </summary>
    private IpcResponse SetVaultStatus(Dictionary<string, string> payload, string status, string messageKey)
    {
        if (FindVault(payload) is not { } vault)
        {
            return NotRegistered(payload);
        }

        if (status == "Dismounted" || vault.Status == "Opened")
        {
            vault.Status = status;
        }

        return VaultReply(vault, messageKey);
    }
}
