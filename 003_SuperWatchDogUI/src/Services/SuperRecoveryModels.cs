/*
 * Immutable records carry a release's version, setup URLs, byte size and SHA-256 string, plus a
 * download outcome.
 */
using System;
using System.Collections.Generic;

namespace SuperWatchDog.UI.Services;

internal sealed record SuperRecoveryRelease(
    Version Version,
    IReadOnlyList<Uri> SetupUrls,
    long SizeBytes,
    string Sha256);

internal sealed record SuperRecoveryDownloadResult(
    bool Success,
    string SetupPath,
    string Sha256)
{
    /// <summary>
    /// One shared failure value, with Success false and empty path and hash strings.
    /// </summary>
    internal static SuperRecoveryDownloadResult Failed { get; } = new(
        false,
        string.Empty,
        string.Empty);
}
