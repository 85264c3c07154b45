using SuperWatchDog.UI.Views;

namespace SuperWatchDog.UI.Services;

/// <summary>
/// In English the window gets the same visible-text fallback as the message dialogs.
/// </summary>
internal static class LocalizedVisibleText
{
    public static void Apply(DependencyObject root, I18nService i18n)
    {
        if (string.Equals(i18n.CurrentCultureName, "en-US", StringComparison.Ordinal))
        {
            SwdMessageDialog.ApplyEnglishFallback(root);
        }
    }
}
