using SuperWatchDog.Licensing;

namespace SuperWatchDog.UI.Services.Licensing;

/// <summary>
/// Decides Pro features from the service's licence state; a refused feature opens the Pro
/// upgrade dialog, which tells the user what Pro adds and how to get it.
/// </summary>
internal sealed class FeatureGate
{
    private readonly Func<bool> _isPro;
    private readonly Func<LicenseFeature, bool> _hasFeature;
    private readonly Action _showProUpgradeDialog;

    /// <summary>
    /// MainWindow hands in its text function with the others; the upgrade dialog brings its own texts.
    /// </summary>
    public FeatureGate(Func<bool> isPro, Func<LicenseFeature, bool> hasFeature, Func<string, string> text, Action showProUpgradeDialog)
    {
        _isPro = isPro;
        _hasFeature = hasFeature;
        _showProUpgradeDialog = showProUpgradeDialog;
    }

    public bool CanUse(LicenseFeature feature) => _isPro() && _hasFeature(feature);

    public bool EnsureFeature(LicenseFeature feature, Window? owner) => CanUse(feature) || Refuse();

    public bool EnsurePro(Window? owner) => _isPro() || Refuse();

    private bool Refuse()
    {
        _showProUpgradeDialog();
        return false;
    }
}
