/*
 * Read-only snapshot of guard state; string fields default to "Unknown" or "NoVaultMounted".
 */
namespace SuperWatchDog.Shared.Models;

public sealed class GuardStatus
{
    public bool TrustedDeviceConnected { get; init; }

    public string AppStatus { get; init; } = "Unknown";

    public string VaultStatus { get; init; } = "NoVaultMounted";

    public string CurrentPolicy { get; init; } = "Unknown";
}
