/*
 * Immutable positional record of one event's fields; records with identical fields compare equal.
 */
namespace SuperWatchDog.Shared.Diagnostics;

public sealed record OperationalEventSubmission(
    int SchemaVersion,
    string InstallationId,
    string EventType,
    string Version,
    string Channel,
    string OperatingSystem,
    string OsBuild,
    string Architecture,
    string Culture);
