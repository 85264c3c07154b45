/*
 * Walks one vault through its whole life over the pipe: create, confirm the recovery key, a
 * refused and an accepted open, lock and remove, reading the vault list after each change. Every
 * step feeds the next, since the vault id comes from the create response and the removal payload
 * from the locked VaultItem, so the steps must run in this order, and all assertions wait until
 * the end.
 */
using SuperWatchDog.Shared.Ipc;
using SuperWatchDog.UI.Services;
using SuperWatchDog.UI.Views;

namespace SuperWatchDog.Tests.Ipc;

/// <summary>
/// The vault commands as MainWindow sends them, through its non-WPF payload builder, job awaiter
/// and list parser, against the service stand-in.
/// </summary>
[Collection(EnvironmentCollection.Name)]
public sealed class VaultRoundTripTests : StandInTestBase
{
    [Fact]
    public async Task CreateConfirmOpenLockAndRemoveAVault()
    {
        // An empty vault id marks the create; every command reuses the same builder arguments,
        // with only the command, the id and the password changing.
        var created = await SendVaultCommandAsync("CreateVault", string.Empty, "correct horse");
        var vaultId = created.Payload["vaultId"];
        var confirmed = await IpcJobAwaiter.SendAndAwaitCompletionAsync(Client, new IpcRequest
        {
            Command = "ConfirmRecoveryKeySaved",
            Payload = new() { ["vaultId"] = vaultId }
        });
        var closed = await VaultAsync(vaultId);
        var refused = await SendVaultCommandAsync("OpenVault", vaultId, "wrong");
        var opened = await SendVaultCommandAsync("OpenVault", vaultId, "correct horse");
        var openedVault = await VaultAsync(vaultId);
        // Locking needs no password, so an empty one is sent.
        var locked = await SendVaultCommandAsync("LockVault", vaultId, string.Empty);
        var lockedVault = await VaultAsync(vaultId);
        // The removal payload is built from the VaultItem as last read from the status list, not
        // from the create arguments.
        var removed = await Client.SendAsync(new IpcRequest
        {
            Command = "RemoveVaultProfile",
            Payload = VaultPayloadBuilder.BuildRemovePayload(lockedVault!)
        });

        Assert.True(created.Success);
        Assert.Equal("Completed", created.Payload["jobState"]);
        Assert.StartsWith("vault-", vaultId);
        Assert.False(string.IsNullOrWhiteSpace(created.SensitivePayload["recoveryPassword"]));
        Assert.True(confirmed.Success);
        Assert.Equal("NotOpened", closed!.Status);
        Assert.False(closed.RecoveryKeySavePending);
        Assert.EndsWith("Work.dogvault", closed.Path);
        Assert.False(refused.Success);
        Assert.True(opened.Success);
        Assert.Equal("Opened", openedVault!.Status);
        Assert.True(locked.Success);
        Assert.Equal("Locked", lockedVault!.Status);
        Assert.True(removed.Success);
        Assert.Null(await VaultAsync(vaultId));
    }

    private Task<IpcResponse> SendVaultCommandAsync(string command, string vaultId, string password) =>
        IpcJobAwaiter.SendAndAwaitCompletionAsync(Client, new IpcRequest
        {
            Command = command,
            Payload = VaultPayloadBuilder.BuildCommandPayload("Work", Path.Combine(Path.GetTempPath(), "Work"), "2", "S", vaultId, password, "Vault", "vault.dogvault")
        });

    private async Task<VaultItem?> VaultAsync(string vaultId)
    {
        var status = await Client.SendAsync(new IpcRequest { Command = "QueryStatus" });
        // SingleOrDefault gives null once the vault is gone and throws if two entries share the
        // id.
        return VaultListParser.Parse(status.Payload["vaultListJson"]).SingleOrDefault(item => item.Id == vaultId);
    }
}
