/*
 * Keeps crash-report metadata as one indented JSON file per report in a records folder under a
 * local crash root, and resolves the dump, export and record folders, creating most of them on
 * demand. Records come from a managed exception or a user request in this process, or from a .dmp
 * file in one of three dump folders that no record points to yet. DiscoverPending imports such
 * dumps first, then returns the records that should prompt, newest first. Snooze, Complete and
 * Delete change a record's state and save it again, and WaitForDumpAsync attaches a dump after the
 * crashed process exits. Environment variables can redirect the crash root, the export root and
 * the user dump folder.
 */
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace SuperWatchDog.Shared.Diagnostics;

/// <summary>CrashReportStore provides all-user-local names and writable paths.</summary>
public static class CrashReportStore
{
    /// <summary>
    /// Save, Load and ReadRecord share these options, so changing them changes both the files
    /// written and how existing files are read back.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true
    };

    /// <summary>
    /// Matches every character that is not a letter, digit, dot, underscore or hyphen; SafeToken
    /// swaps each match for an underscore, e.g. "a b/c" becomes "a_b_c".
    /// </summary>
    private static readonly Regex SafeTokenRegex = new("[^A-Za-z0-9._-]", RegexOptions.Compiled);
    /// <summary>
    /// ImportUntrackedDumps skips dump files whose creation time is older than this.
    /// </summary>
    private static readonly TimeSpan DiscoverWindow = TimeSpan.FromDays(14);

    /// <summary>LocalCrashRoot resolves %LOCALAPPDATA%\SuperWatchDog\crash while allowing tests to override.</summary>
    public static string LocalCrashRoot()
    {
        var configured = Environment.GetEnvironmentVariable("SWD_CRASH_DATA_ROOT");
        var root = string.IsNullOrWhiteSpace(configured)
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SuperWatchDog", "crash")
            : configured;
        // The folder is created on every call, so any path built from the root can be written at
        // once; a failure here throws to the caller with no fallback.
        Directory.CreateDirectory(root);
        return root;
    }

    /// <summary>LocalDumpDirectory is the trusted same-user dump location.</summary>
    public static string LocalDumpDirectory()
    {
        var directory = Path.Combine(LocalCrashRoot(), "dumps");
        Directory.CreateDirectory(directory);
        return directory;
    }

    /// <summary>ExportDirectory tries Documents\SuperWatchDog\SupportReports first and falls back locally.</summary>
    public static string ExportDirectory()
    {
        var configured = Environment.GetEnvironmentVariable("SWD_CRASH_EXPORT_ROOT");
        var documents = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        // Precedence is a non-blank SWD_CRASH_EXPORT_ROOT, then
        // Documents\SuperWatchDog\SupportReports, then the crash root itself when Documents
        // resolves to an empty string.
        var target = !string.IsNullOrWhiteSpace(configured)
            ? configured
            : string.IsNullOrWhiteSpace(documents)
                ? LocalCrashRoot()
                : Path.Combine(documents, "SuperWatchDog", "SupportReports");

        // Only rights and I/O failures fall back to the exports folder under the crash root; other
        // exceptions, such as an invalid configured path, reach the caller.
        try
        {
            Directory.CreateDirectory(target);
            return target;
        }
        catch (UnauthorizedAccessException)
        {
            return LocalExportDirectory();
        }
        catch (IOException)
        {
            return LocalExportDirectory();
        }
    }

    /// <summary>CreateManagedRecord creates metadata for a managed exception in the current process.</summary>
    public static CrashReportRecord CreateManagedRecord(string component, Exception exception, string cultureName)
    {
        // One timestamp feeds both the report id and CreatedAtUtc, and WaitForDumpAsync later
        // searches for dumps from this time minus one minute.
        var timestamp = DateTimeOffset.UtcNow;
        // Blank inputs take the SafeToken fallbacks. ErrorCode is the HResult as eight hex digits,
        // e.g. -2147024809 gives "0x80070057".
        var record = new CrashReportRecord
        {
            ReportId = NewReportId(timestamp),
            Component = SafeToken(component, "SuperWatchDog.UI"),
            Version = Assembly.GetEntryAssembly()?.GetName().Version?.ToString() ?? "unknown",
            CreatedAtUtc = timestamp,
            ExceptionType = SafeToken(exception.GetType().FullName ?? exception.GetType().Name, "ManagedException"),
            ErrorCode = $"0x{exception.HResult:X8}",
            FaultMethod = SafeMethod(exception.TargetSite),
            ProcessArchitecture = RuntimeInformation.ProcessArchitecture.ToString(),
            OperatingSystem = SafeOperatingSystem(),
            CultureName = SafeToken(cultureName, "zh-CN")
        };
        // The record is written before it is returned, so it stays on disk even if the process
        // ends right after.
        Save(record);
        return record;
    }

    /// <summary>CreateManualRecord creates metadata for user-requested diagnostics export.</summary>
    public static CrashReportRecord CreateManualRecord(string cultureName)
    {
        var timestamp = DateTimeOffset.UtcNow;
        // Unlike a managed record, FaultMethod is left unset and ErrorCode is empty, so only the
        // fixed ExceptionType marks it as a user request.
        var record = new CrashReportRecord
        {
            ReportId = NewReportId(timestamp),
            Component = "SuperWatchDog",
            Version = Assembly.GetEntryAssembly()?.GetName().Version?.ToString() ?? "unknown",
            CreatedAtUtc = timestamp,
            ExceptionType = "UserRequestedDiagnostics",
            ErrorCode = string.Empty,
            ProcessArchitecture = RuntimeInformation.ProcessArchitecture.ToString(),
            OperatingSystem = SafeOperatingSystem(),
            CultureName = SafeToken(cultureName, "zh-CN")
        };
        Save(record);
        return record;
    }

    /// <summary>Save writes one metadata record by atomic replace.</summary>
    public static void Save(CrashReportRecord record)
    {
        // RecordsDirectory goes through LocalCrashRoot, which creates the root; this call adds the
        // records subfolder.
        Directory.CreateDirectory(RecordsDirectory());
        // The id is passed through SafeToken, so two ids that differ only in replaced characters
        // map to one file and the later Save replaces the earlier one.
        var path = RecordPath(record.ReportId);
        // Writing a sibling .tmp file and then moving it over the target means readers see the old
        // or the complete new JSON, never a half-written file; a leftover .json.tmp does not match
        // the "*.json" scans.
        var temporary = path + ".tmp";
        File.WriteAllText(temporary, JsonSerializer.Serialize(record, JsonOptions));
        File.Move(temporary, path, overwrite: true);
    }

    /// <summary>Load reads one metadata record.</summary>
    public static CrashReportRecord? Load(string reportId)
    {
        // The same SafeToken mapping as in Save turns path separators into underscores, so the
        // lookup stays inside the records folder.
        var path = RecordPath(reportId);
        if (!File.Exists(path))
        {
            return null;
        }

        // A read or parse failure, including a file removed between the check and the read, gives
        // null just like a missing file.
        try
        {
            return JsonSerializer.Deserialize<CrashReportRecord>(File.ReadAllText(path), JsonOptions);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>DiscoverPending imports same-user dumps, checks readable WER folders, and returns prompt-eligible records.</summary>
    public static IReadOnlyList<CrashReportRecord> DiscoverPending()
    {
        // Each import rebuilds its set of known dump paths from disk, so a dump saved by an
        // earlier call is not imported twice. Service dumps are skipped only in the user WER
        // folder.
        ImportUntrackedDumps(LocalDumpDirectory(), allowService: true);
        ImportUntrackedDumps(UserWerDumpDirectory(), allowService: false);
        ImportUntrackedDumps(MachineServiceDumpDirectory(), allowService: true);

        if (!Directory.Exists(RecordsDirectory()))
        {
            return [];
        }

        // Unreadable record files are dropped, the rest are filtered by IsPendingForPrompt and
        // sorted by CreatedAtUtc, newest first.
        return Directory.GetFiles(RecordsDirectory(), "*.json")
            .Select(ReadRecord)
            .Where(item => item is not null)
            .Cast<CrashReportRecord>()
            .Where(IsPendingForPrompt)
            .OrderByDescending(item => item.CreatedAtUtc)
            .ToList();
    }

    /// <summary>Snooze keeps metadata and suppresses this report for 24 hours after the last prompt.</summary>
    public static void Snooze(CrashReportRecord record)
    {
        // The prompt time restarts the 24-hour wait that IsPendingForPrompt checks.
        record.State = CrashReportStates.Snoozed;
        record.LastPromptedAtUtc = DateTimeOffset.UtcNow;
        Save(record);
    }

    /// <summary>Complete marks packaged or pending metadata as terminal while retaining confirmed report history.</summary>
    public static void Complete(CrashReportRecord record, string state)
    {
        // The state string is stored as given; any value other than Pending or Snoozed stops the
        // record from prompting.
        record.State = state;
        record.CompletedAtUtc = DateTimeOffset.UtcNow;
        Save(record);
    }

    /// <summary>Delete removes the dump and tombstones the metadata so old dumps cannot be rediscovered.</summary>
    public static void Delete(CrashReportRecord record)
    {
        // TryDelete swallows rights and I/O errors, so the record is marked Deleted even if the
        // dump remains. Because DumpPath is kept, ImportUntrackedDumps still finds the path among
        // the known dumps and does not import it again.
        if (!string.IsNullOrWhiteSpace(record.DumpPath))
        {
            TryDelete(record.DumpPath);
        }

        record.State = CrashReportStates.Deleted;
        record.CompletedAtUtc = DateTimeOffset.UtcNow;
        Save(record);
    }

    /// <summary>WaitForDumpAsync waits up to twelve seconds for a native host dump path to be attached.</summary>
    public static async Task WaitForDumpAsync(CrashReportRecord record, int processId, CancellationToken cancellationToken)
    {
        // A non-positive id skips the exit wait. GetProcessById throws ArgumentException when no
        // process has that id. Cancellation during the wait is not caught and reaches the caller.
        if (processId > 0)
        {
            try
            {
                using var process = Process.GetProcessById(processId);
                await process.WaitForExitAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (ArgumentException)
            {
                // The native host may already have exited.
            }
            catch (InvalidOperationException)
            {
                // The native host may already have exited.
            }
        }

        // The 12-second window starts only after the exit wait and is polled every 500 ms. If
        // nothing matches in time, the record is neither changed nor saved.
        var deadline = DateTimeOffset.UtcNow.AddSeconds(12);
        while (DateTimeOffset.UtcNow < deadline && !cancellationToken.IsCancellationRequested)
        {
            // The one-minute margin lets a dump file created shortly before the record still
            // match.
            var match = NewestMatchingDump(record.Component, record.CreatedAtUtc.AddMinutes(-1));
            if (match is not null)
            {
                record.DumpPath = match;
                Save(record);
                return;
            }

            await Task.Delay(500, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// The path is recomputed on each call, so a changed SWD_CRASH_DATA_ROOT takes effect at once.
    /// </summary>
    private static string RecordsDirectory() => Path.Combine(LocalCrashRoot(), "records");

    private static string RecordPath(string reportId) => Path.Combine(RecordsDirectory(), SafeToken(reportId, "invalid") + ".json");

    private static string LocalExportDirectory()
    {
        var directory = Path.Combine(LocalCrashRoot(), "exports");
        Directory.CreateDirectory(directory);
        return directory;
    }

    /// <summary>
    /// Unlike the local folders, this one is not created here; every caller checks that it exists
    /// first.
    /// </summary>
    private static string MachineServiceDumpDirectory() => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "SuperWatchDog", "crash", "service");

    private static string UserWerDumpDirectory()
    {
        var configured = Environment.GetEnvironmentVariable("SWD_CRASH_WER_DUMP_ROOT");
        if (!string.IsNullOrWhiteSpace(configured))
        {
            return configured;
        }

        // Not created either; both callers skip it when it is absent.
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CrashDumps");
    }

    private static void ImportUntrackedDumps(string directory, bool allowService)
    {
        if (!Directory.Exists(directory))
        {
            return;
        }

        // Paths come from readable records in any state, including Deleted, and are compared
        // case-insensitively.
        var existing = Directory.Exists(RecordsDirectory())
            ? Directory.GetFiles(RecordsDirectory(), "*.json")
                .Select(ReadRecord)
                .Where(x => x is not null)
                .Select(x => x!.DumpPath)
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .Select(x => x!)
                .ToHashSet(StringComparer.OrdinalIgnoreCase)
            : new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        string[] candidates;
        try
        {
            candidates = Directory.GetFiles(directory, "*.dmp");
        }
        catch (UnauthorizedAccessException)
        {
            return;
        }
        catch (IOException)
        {
            return;
        }

        // Candidates are turned into full paths before the lookup, because the import stores
        // DumpPath in that form.
        foreach (var candidate in candidates.Select(Path.GetFullPath))
        {
            if (existing.Contains(candidate))
            {
                continue;
            }

            var created = File.GetCreationTimeUtc(candidate);
            if (DateTime.UtcNow - created > DiscoverWindow)
            {
                continue;
            }

            var name = Path.GetFileName(candidate);
            // The component comes from the file-name prefix, e.g. "SuperWatchDog.UI.exe.1234.dmp"
            // gives "SuperWatchDog.UI"; names with no known prefix are skipped on the next line.
            var component = name.StartsWith("SuperWatchDog.Service.exe.", StringComparison.OrdinalIgnoreCase)
                ? "SuperWatchDog.Service"
                : name.StartsWith("SuperWatchDog.VisionAgent.exe.", StringComparison.OrdinalIgnoreCase)
                    ? "SuperWatchDog.VisionAgent"
                    : name.StartsWith("SuperWatchDog.UI.exe.", StringComparison.OrdinalIgnoreCase)
                        ? "SuperWatchDog.UI"
                        : string.Empty;
            if (string.IsNullOrEmpty(component) || (!allowService && component == "SuperWatchDog.Service"))
            {
                continue;
            }

            // The id and CreatedAtUtc use the file creation time at offset zero. The random part
            // of the id keeps two dumps from the same second apart.
            var record = new CrashReportRecord
            {
                ReportId = NewReportId(new DateTimeOffset(created, TimeSpan.Zero)),
                Component = component,
                Version = "unknown",
                CreatedAtUtc = new DateTimeOffset(created, TimeSpan.Zero),
                ExceptionType = "NativeCrash",
                ErrorCode = "SWD_PROCESS_CRASHED",
                ProcessArchitecture = RuntimeInformation.ProcessArchitecture.ToString(),
                OperatingSystem = SafeOperatingSystem(),
                CultureName = "zh-CN",
                DumpPath = candidate
            };
            Save(record);
        }
    }

    private static bool IsPendingForPrompt(CrashReportRecord record)
    {
        // This check runs before the state checks, so such a record stays hidden whatever its
        // state.
        if (record.Component == "SuperWatchDog.Service"
            && !string.IsNullOrWhiteSpace(record.DumpPath)
            && IsPathInside(record.DumpPath, UserWerDumpDirectory()))
        {
            // The current-user host must not prompt or export service-crash-controlled data.
            return false;
        }

        if (record.State == CrashReportStates.Pending)
        {
            return true;
        }

        if (record.State == CrashReportStates.Snoozed)
        {
            // A Snoozed record with no prompt time shows at once; one last prompted 23 hours ago
            // stays hidden and shows again from 24 hours on.
            return !record.LastPromptedAtUtc.HasValue || DateTimeOffset.UtcNow - record.LastPromptedAtUtc.Value >= TimeSpan.FromHours(24);
        }

        return false;
    }

    private static CrashReportRecord? ReadRecord(string path)
    {
        try
        {
            return JsonSerializer.Deserialize<CrashReportRecord>(File.ReadAllText(path), JsonOptions);
        }
        catch
        {
            return null;
        }
    }

    private static bool IsPathInside(string path, string directory)
    {
        try
        {
            var fullPath = Path.GetFullPath(path);
            var fullDirectory = Path.TrimEndingDirectorySeparator(Path.GetFullPath(directory));
            // The trailing separator keeps "C:\dumps2\x.dmp" from counting as inside "C:\dumps".
            // The folder path itself is not inside.
            return fullPath.StartsWith(fullDirectory + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception exception) when (exception is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return false;
        }
    }

    private static string? NewestMatchingDump(string component, DateTimeOffset since)
    {
        // These are the same three roots that DiscoverPending imports from; LocalDumpDirectory
        // creates its folder as a side effect.
        var roots = new[] { LocalDumpDirectory(), UserWerDumpDirectory(), MachineServiceDumpDirectory() };
        var candidates = roots
            .Where(Directory.Exists)
            .SelectMany(path =>
            {
                // An unreadable folder, such as the machine service folder for a standard user,
                // is passed over as the import does, so the other folders are still searched.
                try
                {
                    return Directory.GetFiles(path, "*.dmp");
                }
                catch (Exception exception) when (exception is UnauthorizedAccessException or IOException)
                {
                    return Array.Empty<string>();
                }
            })
            .Where(path => File.GetCreationTimeUtc(path) >= since.UtcDateTime);

        // Only the last dot-separated part is taken, e.g. "SuperWatchDog.UI" and "UI" both give
        // "UI", and only a dump named after that executable, as the import reads them, counts.
        var fileToken = component.Split('.').LastOrDefault() ?? component;
        // The newest match by creation time wins, and null means no dump was found.
        return candidates
            .Where(path => Path.GetFileName(path).StartsWith($"SuperWatchDog.{fileToken}.exe.", StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(File.GetCreationTimeUtc)
            .FirstOrDefault();
    }

    /// <summary>
    /// The full string is 52 characters: "SWD-" (4), date (8), hyphen, time (6), hyphen and 32 GUID
    /// hex digits. Cutting it to 31 keeps the 19-character prefix and time part, the hyphen and 11
    /// GUID digits, which are then uppercased.
    /// </summary>
    private static string NewReportId(DateTimeOffset timestamp) => $"SWD-{timestamp:yyyyMMdd-HHmmss}-{Guid.NewGuid():N}".Substring(0, 31).ToUpperInvariant();

    private static string SafeToken(string? value, string fallback)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return fallback;
        }

        var cleaned = SafeTokenRegex.Replace(value, "_");
        // Cleaned values longer than 120 characters are cut to their first 120.
        return cleaned.Length <= 120 ? cleaned : cleaned[..120];
    }

    /// <summary>
    /// A method with no declaring type still gives a leading dot, e.g. ".Run".
    /// </summary>
    private static string SafeMethod(MethodBase? method) => method is null ? string.Empty : SafeToken(method.DeclaringType?.FullName + "." + method.Name, string.Empty);

    private static string SafeOperatingSystem() => SafeToken(RuntimeInformation.OSDescription, "Windows");

    /// <summary>
    /// Only rights and I/O errors are swallowed; a missing file is simply skipped.
    /// </summary>
    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch (UnauthorizedAccessException)
        {
        }
        catch (IOException)
        {
        }
    }
}

/// <summary>CrashReportSubmissionResult describes the outcome of one crash-report upload.</summary>
public sealed record CrashReportSubmissionResult(bool Submitted, string ReportId, string ExportPath, string ErrorCode);
