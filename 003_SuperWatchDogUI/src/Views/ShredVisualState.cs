namespace SuperWatchDog.UI.Views;

internal enum ShredVisualState
{
    Idle,
    Preparing,
    Running,
    Deleting,
    Finalizing,
    Stopping,
    Stopped,
    Completed
}
