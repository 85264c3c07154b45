namespace SuperWatchDog.UI.Views;

/// <summary>
/// What the user chose in the Pro upgrade dialog; the dialog only reports it and MainWindow acts.
/// </summary>
internal enum ProUpgradeDialogAction
{
    None,
    PurchaseLicense,
    ImportLicense
}
