namespace SuperWatchDog.UI.Views;

internal enum GuardVisualState
{
    Idle,
    Guarding
}
