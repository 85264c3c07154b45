namespace SuperWatchDog.UI.Services;

public enum PresenceState
{
    NotInstalled,
    Disabled,
    Installed,
    Preparing,
    Running,
    CameraUnavailable,
    AgentUnavailable,
    Unavailable
}
