namespace SuperWatchDog.UI.Views;

internal static partial class SwdMessageDialog
{
    /// <summary>
    /// The affirmative answer comes first and Cancel last, as in the Windows message box.
    /// </summary>
    private static IEnumerable<MessageBoxResult> ButtonOrderFor(MessageBoxButton buttons) => buttons switch
    {
        MessageBoxButton.OKCancel => [MessageBoxResult.OK, MessageBoxResult.Cancel],
        MessageBoxButton.YesNo => [MessageBoxResult.Yes, MessageBoxResult.No],
        MessageBoxButton.YesNoCancel => [MessageBoxResult.Yes, MessageBoxResult.No, MessageBoxResult.Cancel],
        _ => [MessageBoxResult.OK]
    };
}
