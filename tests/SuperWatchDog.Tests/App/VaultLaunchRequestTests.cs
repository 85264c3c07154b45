/*
 * Vault launch parsing returns the first argument ending in .dogvault, in any letter case, or null
 * when no argument ends that way, even if the name only contains it.
 */
using SuperWatchDog.UI;

namespace SuperWatchDog.Tests.App;

public sealed class VaultLaunchRequestTests
{
    [Theory]
    [InlineData(new[] { "--start-hidden", "vaults/Work.DOGVAULT", "other.dogvault" }, "vaults/Work.DOGVAULT")]
    [InlineData(new[] { "--start-hidden" }, null)]
    [InlineData(new[] { "notes.dogvault.txt" }, null)]
    [InlineData(new string?[] { null }, null)]
    public void TakesTheFullPathOfTheFirstVaultFile(string?[] args, string? expected)
    {
        // Expected paths go through Path.GetFullPath, so relative arguments resolve against the
        // test process's working directory.
        Assert.Equal(expected is null ? null : Path.GetFullPath(expected), VaultLaunchRequest.FromArguments(args!));
    }
}
