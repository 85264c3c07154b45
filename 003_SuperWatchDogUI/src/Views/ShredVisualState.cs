namespace SuperWatchDog.UI.Views;

internal enum ShredVisualState
{
    Idle,
    Preparing,
    Running,
    // The page sets Running while it shreds, and the visual animates it as Deleting.
    Deleting = Running,
    Finalizing,
    Stopping,
    Stopped,
    Completed
}
