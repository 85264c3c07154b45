/*
 * Tests VaultPayloadBuilder, which turns vault form values and VaultItem entries into string
 * dictionaries for each vault command. Command() fixes the name " Work " and the default location
 * @"C:\Vaults\main", and varies only the path, size, id and password.
 */
using SuperWatchDog.UI.Views;

namespace SuperWatchDog.Tests.Views;

public sealed class VaultPayloadBuilderTests
{
    private static Dictionary<string, string> Command(string path = "", string size = "", string vaultId = "", string password = "") =>
        VaultPayloadBuilder.BuildCommandPayload(" Work ", path, size, "", vaultId, password, "My vault", @"C:\Vaults\main");

    [Theory]
    [InlineData("", @"C:\Vaults\main.dogvault")]
    [InlineData(@" D:\data ", @"D:\data.dogvault")]
    [InlineData(@"D:\data.DOGVAULT", @"D:\data.DOGVAULT")]
    public void VaultPathAlwaysEndsInDogvault(string path, string expected)
    {
        Assert.Equal(expected, Command(path)["vaultPath"]);
    }

    [Theory]
    [InlineData("", "1073741824")]
    [InlineData(" 2 ", "2147483648")]
    [InlineData("999999", "1073740750258176")]
    [InlineData("1000000", "1000000")]
    [InlineData("big", "big")]
    public void SizeIsGigabytesBelowOneMillionElseBytesAndDefaultsToOneGigabyte(string size, string expected)
    {
        Assert.Equal(expected, Command(size: size)["sizeBytes"]);
    }

    [Fact]
    public void CommandPayloadCarriesIdAndPasswordOnlyWhenGiven()
    {
        var bare = Command();
        var full = Command(vaultId: "v1", password: "secret12");

        // The name " Work " is trimmed to "Work".
        Assert.Equal("Work", bare["vaultName"]);
        Assert.Equal("S", bare["mountLetter"]);
        Assert.Equal("true", bare["executorConsent"]);
        // An empty id or password leaves its key out entirely rather than storing an empty value.
        Assert.False(bare.ContainsKey("vaultId"));
        Assert.False(bare.ContainsKey("passwordValue"));
        Assert.Equal(("v1", "secret12"), (full["vaultId"], full["passwordValue"]));
    }

    [Fact]
    public void EachVaultCommandGetsItsOwnKeys()
    {
        var vault = new VaultItem { Id = "v1", Name = "", Path = @"D:\a.dogvault", SizeBytes = "1073741824", MountLetter = "S" };
        // Assert.Equal compares Keys as a sequence, so the order in which keys are inserted is
        // part of what is checked.
        string[] identity = ["vaultId", "vaultName", "vaultPath", "sizeBytes", "mountLetter"];
        string[] consent = ["executorConsent", "targetVaultPathConfirmed", "operatorAcknowledgedRisk"];

        Assert.Equal(identity, VaultPayloadBuilder.BuildRenamePayload(vault, " New ").Keys);
        Assert.Equal(identity, VaultPayloadBuilder.BuildMountLetterPayload(vault, "T", "My vault").Keys);
        Assert.Equal([.. identity, "recoveryPasswordValue", .. consent],
            VaultPayloadBuilder.BuildRecoveryUnlockPayload(vault, "key", "My vault").Keys);
        Assert.Equal([.. identity, "currentPasswordValue", "newPasswordValue", .. consent],
            VaultPayloadBuilder.BuildChangePasswordPayload(vault, "old", "new", "My vault").Keys);
        // The remove payload carries only the id and the path.
        Assert.Equal(["vaultId", "vaultPath"], VaultPayloadBuilder.BuildRemovePayload(vault).Keys);
        Assert.Equal("New", VaultPayloadBuilder.BuildRenamePayload(vault, " New ")["vaultName"]);
        // The mount-letter payload takes its vaultName from the display name "My vault", not from
        // the vault's empty Name.
        Assert.Equal("My vault", VaultPayloadBuilder.BuildMountLetterPayload(vault, "T", "My vault")["vaultName"]);
    }

    [Fact]
    public void SizeComesFromTheFileWhenNotKnown()
    {
        var path = Path.GetTempFileName();
        try
        {
            File.WriteAllBytes(path, new byte[42]);
            // A SizeBytes of "0" is treated as unknown, so the 42-byte file length is used
            // instead.
            var vault = new VaultItem { Id = "v1", Path = path, SizeBytes = "0" };

            Assert.Equal("42", VaultPayloadBuilder.BuildRenamePayload(vault, "a")["sizeBytes"]);
            Assert.Equal("42", VaultPayloadBuilder.BuildAddExistingPayload(path, "S")["sizeBytes"]);
            // For a missing file, the add-existing payload gives "0", while a rename of a vault
            // with no SizeBytes gives "-".
            Assert.Equal("0", VaultPayloadBuilder.BuildAddExistingPayload(path + ".missing", "S")["sizeBytes"]);
            Assert.Equal("-", VaultPayloadBuilder.BuildRenamePayload(new VaultItem { Path = path + ".missing" }, "a")["sizeBytes"]);
        }
        finally
        {
            File.Delete(path);
        }
    }
}
