using SuperWatchDog.Licensing;
using SuperWatchDog.UI.Services.Licensing;

namespace SuperWatchDog.Tests.Services;

/// <summary>
/// EnsureFeature and EnsurePro name WPF's Window in their signatures and cannot load without WPF,
/// so the licence decision is checked through CanUse, which both of them ask first.
/// </summary>
public sealed class FeatureGateTests
{
    [Fact]
    public void FreeEditionRefusesEvenAFeatureTheLicenceListNames()
    {
        var gate = new FeatureGate(() => false, _ => true, key => key, () => { });

        Assert.All(Enum.GetValues<LicenseFeature>(), feature => Assert.False(gate.CanUse(feature)));
    }

    [Fact]
    public void ProEditionPassesOnlyTheFeaturesItsLicenceGrants()
    {
        var gate = new FeatureGate(() => true, feature => feature == LicenseFeature.SuperHide, key => key, () => { });

        Assert.True(gate.CanUse(LicenseFeature.SuperHide));
        Assert.False(gate.CanUse(LicenseFeature.MultiVault));
    }
}
