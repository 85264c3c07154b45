/*
 * Tests VaultListParser.Parse, which turns a JSON array of vault objects into VaultItem values,
 * filling in defaults for missing fields and returning an empty list for any input it cannot use.
 */
using SuperWatchDog.UI.Views;

namespace SuperWatchDog.Tests.Views;

public sealed class VaultListParserTests
{
    [Fact]
    public void ReadsEveryKeyOfAVaultEntry()
    {
        // recoveryPasswordResetPending is given as the string "true" and still reads as true. The
        // numeric sizeBytes becomes the string "1073741824".
        var vault = Assert.Single(VaultListParser.Parse("""
            [{"id":"v1","name":"Work","path":"D:\\work.dogvault","status":"Opened","sizeBytes":1073741824,
              "mountLetter":"S","recoveryKeySavePending":true,"recoveryPasswordResetPending":"true",
              "freeProtectionEligible":false,"freeProtectionReason":"ExtraVault"}]
            """));

        Assert.Equal(("v1", "Work", @"D:\work.dogvault", "Opened", "1073741824", "S"),
            (vault.Id, vault.Name, vault.Path, vault.Status, vault.SizeBytes, vault.MountLetter));
        Assert.True(vault.RecoveryKeySavePending);
        Assert.True(vault.RecoveryPasswordResetPending);
        Assert.False(vault.FreeProtectionEligible);
        Assert.Equal("ExtraVault", vault.FreeProtectionReason);
    }

    [Fact]
    public void MissingOrNullValuesTakeTheDefaults()
    {
        // A null status becomes "Unconfigured" and a sizeBytes that is an object becomes "-".
        // Missing fields take the defaults "-", false, true and "Eligible".
        var vault = Assert.Single(VaultListParser.Parse("""[{"id":"v1","status":null,"sizeBytes":{}}]"""));

        Assert.Equal(("", "", "Unconfigured", "-", "-"), (vault.Name, vault.Path, vault.Status, vault.SizeBytes, vault.MountLetter));
        Assert.False(vault.RecoveryKeySavePending);
        Assert.True(vault.FreeProtectionEligible);
        Assert.Equal("Eligible", vault.FreeProtectionReason);
    }

    [Fact]
    public void EntriesWithoutAnIdAndNonObjectsAreDropped()
    {
        // Objects without an id, objects with a whitespace id, and elements that are not objects
        // are all skipped.
        var vaults = VaultListParser.Parse("""[{"name":"no id"},{"id":"  "},42,"x",{"id":"kept"}]""");

        Assert.Equal("kept", Assert.Single(vaults).Id);
    }

    [Theory]
    [InlineData(null)]
    [InlineData("  ")]
    [InlineData("-")]
    [InlineData("{\"id\":\"v1\"}")]
    [InlineData("[{\"id\":")]
    public void NoListOrBadJsonGivesAnEmptyList(string? value)
    {
        // Null, whitespace, "-", a single object instead of an array, and truncated JSON all give
        // an empty list without throwing.
        Assert.Empty(VaultListParser.Parse(value));
    }
}
