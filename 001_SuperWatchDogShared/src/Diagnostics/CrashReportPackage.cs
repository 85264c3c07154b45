/*
 * Builds a zip crash-report package from a CrashReportRecord and masks sensitive text in the logs
 * it collects. Create writes a JSON manifest into a per-report staging folder under the local
 * crash root. It adds redacted tails of recent log files and, if asked, the dump file. It then
 * zips that folder into the export directory and deletes the folder whether or not zipping
 * succeeded. Redact is public, and CopyLogTails passes every copied log through it. Logs are read
 * from SWD_CRASH_LOG_ROOT when that variable is set, otherwise from the per-user and machine-wide
 * application data folders.
 */
using System.IO.Compression;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace SuperWatchDog.Shared.Diagnostics;

public static class CrashReportPackage
{
    /// <summary>
    /// Only the last 262,144 bytes of each log are kept: for a 300,000-byte file, reading starts at
    /// offset 37,856.
    /// </summary>
    private const int MaximumLogBytesPerFile = 256 * 1024;
    /// <summary>
    /// Matches a keyword and an optional closing quote, then ':' or '=' and a value. The value is
    /// either a quoted string with backslash escapes or everything up to a comma, semicolon or line
    /// end. Group 1 keeps the keyword, so "recoveryKey = ABC-1, x" becomes
    /// "recoveryKey=&lt;redacted&gt;, x".
    /// </summary>
    private static readonly Regex SensitiveAssignment = new(
        @"(?i)\b(password(Value)?|recovery(Key|Password)?|keyProtector(Id|Type)?|licenseJson|payload|vaultPath|symbolicLink)\b""?\s*[:=]\s*(""(\\.|[^""\\])*""|[^,;\r\n]+)",
        RegexOptions.Compiled);
    /// <summary>
    /// A drive-letter or UNC path up to the nearest ".dogvault" on the same line, stopping at
    /// commas and semicolons.
    /// </summary>
    private static readonly Regex VaultPath = new(@"(?i)([A-Z]:\\|\\\\)[^\r\n,;]*?\.dogvault", RegexOptions.Compiled);
    /// <summary>
    /// Keeps the drive and Users folder in group 1 and replaces only the next segment, so
    /// C:\Users\someone\logs becomes C:\Users\&lt;user&gt;\logs.
    /// </summary>
    private static readonly Regex WindowsPath = new(@"(?i)([A-Z]:\\Users\\)[^\\\r\n]+", RegexOptions.Compiled);

    public static string Create(CrashReportRecord record, bool includeDump)
    {
        var zipPath = Path.Combine(CrashReportStore.ExportDirectory(), $"SuperWatchDog-report-{record.ReportId}.zip");
        // A staging folder left over from an earlier run is removed so that its files cannot end
        // up in the new zip.
        var staging = Path.Combine(CrashReportStore.LocalCrashRoot(), "package", record.ReportId);
        if (Directory.Exists(staging))
        {
            Directory.Delete(staging, true);
        }

        Directory.CreateDirectory(staging);
        try
        {
            // containsDump uses the same test as the copy below, so it records whether crash.dmp
            // is actually in the package.
            var manifest = new
            {
                schemaVersion = 1,
                reportId = record.ReportId,
                component = record.Component,
                version = record.Version,
                createdAtUtc = record.CreatedAtUtc,
                exceptionType = record.ExceptionType,
                errorCode = record.ErrorCode,
                faultMethod = record.FaultMethod,
                processArchitecture = record.ProcessArchitecture,
                operatingSystem = record.OperatingSystem,
                containsDump = includeDump && !string.IsNullOrWhiteSpace(record.DumpPath) && File.Exists(record.DumpPath),
            };
            File.WriteAllText(
                Path.Combine(staging, "report.json"),
                JsonSerializer.Serialize(manifest, new JsonSerializerOptions(JsonSerializerDefaults.Web) { WriteIndented = true }));

            CollectRecentLogs(staging);
            if (includeDump
                && !string.IsNullOrWhiteSpace(record.DumpPath)
                && File.Exists(record.DumpPath))
            {
                File.Copy(record.DumpPath, Path.Combine(staging, "crash.dmp"), true);
            }

            // ZipFile.CreateFromDirectory throws if the target file already exists, so an older
            // zip for the same report id is deleted first.
            if (File.Exists(zipPath))
            {
                File.Delete(zipPath);
            }

            // With includeBaseDirectory false, report.json, logs and crash.dmp sit at the zip
            // root.
            ZipFile.CreateFromDirectory(staging, zipPath, CompressionLevel.Optimal, false);
            return zipPath;
        }
        finally
        {
            // Runs even when packaging throws, so a failed export leaves no staging data behind;
            // the exception still reaches the caller.
            if (Directory.Exists(staging))
            {
                Directory.Delete(staging, true);
            }
        }
    }

    public static string Redact(string value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return string.Empty;
        }

        // Assignment values are masked first, then vault paths, then profile folder names, and
        // finally any plain occurrence of the machine or user name.
        var redacted = SensitiveAssignment.Replace(value, static match => $"{match.Groups[1].Value}=<redacted>");
        redacted = VaultPath.Replace(redacted, "<vault-path:redacted>");
        redacted = WindowsPath.Replace(redacted, "$1<user>");
        var machine = Environment.MachineName;
        var user = Environment.UserName;
        // Plain replacement also hits these names inside longer words, regardless of case.
        if (!string.IsNullOrWhiteSpace(machine))
        {
            redacted = redacted.Replace(machine, "<machine>", StringComparison.OrdinalIgnoreCase);
        }

        if (!string.IsNullOrWhiteSpace(user))
        {
            redacted = redacted.Replace(user, "<user>", StringComparison.OrdinalIgnoreCase);
        }

        return redacted;
    }

    private static void CollectRecentLogs(string staging)
    {
        var destination = Path.Combine(staging, "logs");
        Directory.CreateDirectory(destination);
        var configuredRoot = Environment.GetEnvironmentVariable("SWD_CRASH_LOG_ROOT");
        var localLogs = string.IsNullOrWhiteSpace(configuredRoot)
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SuperWatchDog", "logs")
            : Path.Combine(configuredRoot, "local");
        var machineLogs = string.IsNullOrWhiteSpace(configuredRoot)
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "SuperWatchDog", "logs")
            : Path.Combine(configuredRoot, "machine");
        // The ui and background prefixes keep same-named files from the two sources apart in the
        // logs folder.
        CopyLogTails(localLogs, destination, "ui");
        CopyLogTails(machineLogs, destination, "background");
    }

    private static void CopyLogTails(string source, string destination, string prefix)
    {
        if (!Directory.Exists(source))
        {
            return;
        }

        // Only the ten most recently written .jsonl files at the top of each folder are taken.
        var files = Directory.GetFiles(source, "*.jsonl")
            .Select(static path => new FileInfo(path))
            .OrderByDescending(static x => x.LastWriteTimeUtc)
            .Take(10);
        foreach (var file in files)
        {
            // A file that cannot be read or written is skipped, so one locked log does not stop
            // the report.
            try
            {
                var bytes = File.ReadAllBytes(file.FullName);
                var offset = Math.Max(0, bytes.Length - MaximumLogBytesPerFile);
                var text = System.Text.Encoding.UTF8.GetString(bytes, offset, bytes.Length - offset);
                File.WriteAllText(Path.Combine(destination, $"{prefix}-{file.Name}"), Redact(text));
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }
    }
}
