/*
 * Result of the installed-tool lookup: found flag, executable path and version.
 */
namespace SuperWatchDog.UI.Services;

internal sealed record SuperRecoveryInstallation(
    bool IsInstalled,
    string ExecutablePath,
    string Version);
