/*
 * Tests pin how VaultUiFormatter turns raw vault fields into display text and flags: byte strings
 * into GB or MB, mount letters into drive labels, and status strings into mounted, enabled and
 * missing states.
 */
using System.Globalization;
using SuperWatchDog.UI.Views;

namespace SuperWatchDog.Tests.Views;

public sealed class VaultUiFormatterTests
{
    [Theory]
    [InlineData("1610612736", "1.5 GB")]
    [InlineData("524288000", "500 MB")]
    [InlineData("0", "-")]
    [InlineData("-", "-")]
    public void SizeShowsInGigabytesFromOneGigabyteElseMegabytes(string bytes, string expected)
    {
        // Invariant culture fixes the decimal point, so 1610612736 bytes (1.5 × 1024³) prints as
        // "1.5 GB" on any machine locale.
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;

        Assert.Equal(expected, VaultUiFormatter.FormatVaultSize(bytes));
    }

    [Theory]
    [InlineData("S", "S:")]
    [InlineData("-", "none")]
    [InlineData(" ", "none")]
    public void MountLetterGetsAColonOrTheNotMountedText(string letter, string expected)
    {
        Assert.Equal(expected, VaultUiFormatter.DisplayMountLetter(new VaultItem { MountLetter = letter }, "none"));
    }

    /// <summary>
    /// The mixed-case rows ("opened", "MISSING") expect the same results as their named states, so
    /// status matching must ignore case.
    /// </summary>
    [Theory]
    [InlineData("opened", true, true, false)]
    [InlineData("Locked", true, true, false)]
    [InlineData("NotOpened", false, true, false)]
    [InlineData("MISSING", false, false, true)]
    [InlineData("Unconfigured", false, false, false)]
    public void StatusDecidesMountedEnabledAndMissing(string status, bool mounted, bool enabled, bool missing)
    {
        var vault = new VaultItem { Status = status };

        Assert.Equal((mounted, enabled, missing),
            (VaultUiFormatter.IsVaultMounted(vault), VaultUiFormatter.IsVaultEnabled(vault), VaultUiFormatter.IsVaultMissing(vault)));
    }
}
