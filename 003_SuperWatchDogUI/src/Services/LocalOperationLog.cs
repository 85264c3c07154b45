/*
 * Keeps a local JSON-lines operation log with one file per level per day in the runtime logs
 * directory, and reads it back as a paged timeline. Each write runs its text through Sanitize,
 * then through a duplicate filter shared under a lock that collapses bursts of identical entries
 * into one summary. The surviving entry is appended to the file for its level. The first emitted
 * write of each day also runs a retention pass over old info and success files. Reads gather every
 * file for a date, sanitize the entries again, keep those the display formatter accepts, filter
 * them by type and page them newest first.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace SuperWatchDog.UI.Services;

internal static class LocalOperationLog
{
  /// <summary>
  /// Written as Source on every entry here, and also the fallback Type when a category sanitizes to
  /// blank.
  /// </summary>
  private const string SourceSystem = "System";
  /// <summary>
  /// Together with the window below: the 20th identical entry arriving within 60 seconds of the
  /// first is replaced by a summary entry.
  /// </summary>
  private const int DuplicateSummaryCount = 20;
  private static readonly TimeSpan DuplicateSummaryWindow = TimeSpan.FromSeconds(60);
  /// <summary>
  /// Age in days, measured by last write time, after which info and success files are deleted;
  /// warning, error and security files are never touched by the cleanup.
  /// </summary>
  private const int InfoRetentionDays = 30;
  private static readonly object DuplicateLock = new();
  /// <summary>
  /// Keyed by the full signature built in ApplyDuplicateBoundary, compared ordinally, and only
  /// touched while DuplicateLock is held.
  /// </summary>
  private static readonly Dictionary<string, DuplicateState> DuplicateStates = new(StringComparer.Ordinal);
  /// <summary>
  /// Starts at MinValue so the first write in the process always runs the retention pass.
  /// </summary>
  private static DateTime _lastRetentionCleanupDate = DateTime.MinValue;
  /// <summary>
  /// Web defaults write camelCase property names and read them case-insensitively; null members
  /// such as an absent MessageArgs are left out of the line.
  /// </summary>
  private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
  {
    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
  };
  /// <summary>
  /// Matches a sensitive key, then ':' or '=', then a quoted value or text up to the next comma,
  /// semicolon or line break; "recoveryKey: abc, x=1" becomes "recoveryKey=&lt;redacted&gt;, x=1".
  /// </summary>
  private static readonly Regex SensitiveKeyValueRegex = new(
    @"(?i)\b(passwordValue|recoveryPassword|recoveryKey|keyProtector|keyProtectorId|keyProtectorType|processOutput|manageBdeOutput|bitLockerOutput|vaultPath)\b\s*[:=]\s*(""[^""]*""|[^,;\r\n]+)",
    RegexOptions.Compiled);
  /// <summary>
  /// A drive-letter or UNC path ending in .dogvault, matched lazily so it stops at the first such
  /// extension.
  /// </summary>
  private static readonly Regex DogVaultPathRegex = new(
    @"(?i)([A-Z]:\\|\\\\)[^,;\r\n]*?\.dogvault",
    RegexOptions.Compiled);
  /// <summary>
  /// Any hit here makes Sanitize discard the whole value rather than redact parts of it.
  /// </summary>
  private static readonly Regex SensitiveProcessOutputRegex = new(
    @"(?i)\b(manage-bde|key\s*protector|keyprotector|numerical\s+password|recovery\s+password)\b",
    RegexOptions.Compiled);

  public static string Path()
  {
    // Gives the same name that PathForDate(DateTime.Now, "Info") builds, the file that Info-level
    // writes go to.
    return System.IO.Path.Combine(RuntimePathService.LogsDirectory(), $"system-info-{DateTime.Now:yyyy-MM-dd}.jsonl");
  }

  public static void Append(string category, string detail)
  {
    Append(category, detail, null);
  }

  public static void Append(string category, string detail, string? level)
  {
    // All failures are swallowed, so logging never throws into the caller.
    try
    {
      Write(new LocalOperationLogEntry
      {
        Timestamp = DateTimeOffset.Now,
        Source = SourceSystem,
        Type = NormalizeType(category),
        Level = string.IsNullOrWhiteSpace(level) ? InferLevel(detail) : NormalizeLevel(level),
        Message = Sanitize(detail),
        Code = ExtractErrorCode(detail)
      });
    }
    catch
    {
    }
  }

  public static void AppendEvent(
    string category,
    string eventName,
    string messageKey,
    IReadOnlyDictionary<string, string>? messageArgs = null,
    string detail = "",
    string level = "Info",
    string? code = null,
    string? technicalDetail = null)
  {
    try
    {
      Write(new LocalOperationLogEntry
      {
        Timestamp = DateTimeOffset.Now,
        Source = SourceSystem,
        Type = NormalizeType(category),
        Level = NormalizeLevel(level),
        Message = Sanitize(detail),
        Code = string.IsNullOrWhiteSpace(code) ? ExtractErrorCode(detail) : Sanitize(code),
        Event = Sanitize(eventName),
        MessageKey = Sanitize(messageKey),
        MessageArgs = SanitizeArgs(messageArgs),
        TechnicalDetail = Sanitize(technicalDetail ?? string.Empty)
      });
    }
    catch
    {
    }
  }

  public static string LoadRecent(int maxLines)
  {
    // Page 0 with page size maxLines yields today's newest maxLines timeline entries.
    LocalOperationLogResult result = Query(new LocalOperationLogQuery(DateTime.Today, string.Empty, 0, maxLines));
    return string.Join(Environment.NewLine, result.Items.Select(item => item.ToDisplayLine()));
  }

  public static IReadOnlyList<string> RecentGlobalEvents(int maxLines)
  {
    // Reversed after paging, so the newest maxLines entries come back oldest first.
    return Query(new LocalOperationLogQuery(DateTime.Today, string.Empty, 0, maxLines))
      .Items
      .Select(item => item.ToDisplayLine())
      .Reverse()
      .ToList();
  }

  public static LocalOperationLogResult Query(LocalOperationLogQuery query)
  {
    List<LocalOperationLogEntry> filtered = ReadEntries(query.Date)
      .Where(OperationLogDisplayFormatter.IsUserTimelineEntry)
      .Where(item => string.IsNullOrWhiteSpace(query.Type)
        || string.Equals(item.Type, query.Type, StringComparison.OrdinalIgnoreCase))
      .OrderByDescending(item => item.Timestamp)
      .ToList();

    // Example: 45 entries with page size 20 give 3 pages; a requested page 5 clamps to 2, which
    // skips 40 and returns 5. No entries still gives 1 page.
    int totalPages = Math.Max(1, (int)Math.Ceiling(filtered.Count / (double)Math.Max(1, query.PageSize)));
    int pageIndex = Math.Clamp(query.PageIndex, 0, totalPages - 1);
    // A page size of 0 yields an empty page, since Math.Max above only guards the division.
    List<LocalOperationLogEntry> page = filtered
      .Skip(pageIndex * query.PageSize)
      .Take(query.PageSize)
      .ToList();
    return new LocalOperationLogResult(page, pageIndex, totalPages, filtered.Count);
  }

  public static IReadOnlyList<string> Types(DateTime date)
  {
    return ReadEntries(date)
      .Where(OperationLogDisplayFormatter.IsUserTimelineEntry)
      .Select(item => item.Type)
      .Where(item => !string.IsNullOrWhiteSpace(item))
      .Distinct(StringComparer.OrdinalIgnoreCase)
      .OrderBy(item => item, StringComparer.CurrentCultureIgnoreCase)
      .ToList();
  }

  public static void Clear()
  {
    foreach (string path in PathsForDate(DateTime.Today))
    {
      if (File.Exists(path))
      {
        // Files are truncated, not deleted; the duplicate state in memory is not reset.
        File.WriteAllText(path, string.Empty);
      }
    }
  }

  public static string PathForDate(DateTime date)
  {
    // Write never targets this unsuffixed name; it is only read by ReadEntries and truncated by
    // Clear.
    return System.IO.Path.Combine(RuntimePathService.LogsDirectory(), $"system-{date:yyyy-MM-dd}.jsonl");
  }

  private static string PathForDate(DateTime date, string level)
  {
    return System.IO.Path.Combine(
      RuntimePathService.LogsDirectory(),
      $"system-{NormalizeLevelForPath(level)}-{date:yyyy-MM-dd}.jsonl");
  }

  public static string Sanitize(string value)
  {
    if (string.IsNullOrEmpty(value))
    {
      return string.Empty;
    }
    // For example, any text containing "manage-bde" becomes the single placeholder.
    if (SensitiveProcessOutputRegex.IsMatch(value))
    {
      return "<sensitive-output:redacted>";
    }

    string redacted = SensitiveKeyValueRegex.Replace(
      value,
      match => match.Groups[1].Value + "=<redacted>");
    // Runs after the key/value pass; "C:\data\a.dogvault" becomes
    // "<vaultPath:redacted>\a.dogvault".
    return DogVaultPathRegex.Replace(redacted, match => RedactVaultPath(match.Value));
  }

  private static string RedactVaultPath(string path)
  {
    string fileName = System.IO.Path.GetFileName(path);
    if (!string.IsNullOrWhiteSpace(fileName))
    {
      return "<vaultPath:redacted>\\" + fileName;
    }

    return "<vaultPath:redacted>";
  }

  private static void Write(LocalOperationLogEntry entry)
  {
    // The duplicate filter yields nothing, the entry itself, or a summary in its place.
    foreach (LocalOperationLogEntry logEntry in ApplyDuplicateBoundary(entry))
    {
      CleanupOldInfoLogsOncePerDay();
      // The file is chosen by the current clock and the entry's level, not by the entry's own
      // timestamp.
      File.AppendAllText(PathForDate(DateTime.Now, logEntry.Level), JsonSerializer.Serialize(logEntry, JsonOptions) + Environment.NewLine);
    }
  }

  private static IReadOnlyList<LocalOperationLogEntry> ReadEntries(DateTime date)
  {
    var entries = new List<LocalOperationLogEntry>();
    foreach (string path in PathsForDate(date))
    {
      if (!File.Exists(path))
      {
        continue;
      }

      foreach (string line in File.ReadLines(path))
      {
        if (string.IsNullOrWhiteSpace(line))
        {
          continue;
        }
        try
        {
          LocalOperationLogEntry? entry = JsonSerializer.Deserialize<LocalOperationLogEntry>(line, JsonOptions);
          if (entry == null)
          {
            continue;
          }
          // Stored fields are sanitized again on read, so the current rules apply to every line
          // shown.
          entry.Message = Sanitize(entry.Message);
          entry.Code = Sanitize(entry.Code ?? string.Empty);
          entry.MessageKey = Sanitize(entry.MessageKey ?? string.Empty);
          entry.TechnicalDetail = Sanitize(entry.TechnicalDetail ?? string.Empty);
          entry.MessageArgs = SanitizeArgs(entry.MessageArgs);
          entries.Add(entry);
        }
        catch
        {
          // A line that fails to parse is still shown, as an Info entry stamped at midnight of the
          // requested date.
          entries.Add(new LocalOperationLogEntry
          {
            Timestamp = date,
            Source = SourceSystem,
            Type = SourceSystem,
            Level = "Info",
            Message = Sanitize(line)
          });
        }
      }
    }

    return entries;
  }

  private static IReadOnlyList<string> PathsForDate(DateTime date)
  {
    // File order does not matter, because Query sorts by timestamp afterwards.
    return new[]
    {
      PathForDate(date, "Info"),
      PathForDate(date, "Success"),
      PathForDate(date, "Warning"),
      PathForDate(date, "Error"),
      PathForDate(date, "Security"),
      PathForDate(date)
    };
  }

  private static string NormalizeLevelForPath(string level)
  {
    if (level.Equals("Warning", StringComparison.OrdinalIgnoreCase)
      || level.Equals("Error", StringComparison.OrdinalIgnoreCase)
      || level.Equals("Security", StringComparison.OrdinalIgnoreCase)
      || level.Equals("Success", StringComparison.OrdinalIgnoreCase))
    {
      return level.ToLowerInvariant();
    }
    // Any unknown level, including a blank one, goes to the info file.
    return "info";
  }

  private static void CleanupOldInfoLogsOncePerDay()
  {
    DateTime today = DateTime.Today;
    if (_lastRetentionCleanupDate == today)
    {
      return;
    }
    // Marked done before the directory check, so a missing directory is not looked at again until
    // the next day.
    _lastRetentionCleanupDate = today;

    string directory = RuntimePathService.LogsDirectory();
    if (!Directory.Exists(directory))
    {
      return;
    }

    DateTime cutoff = DateTime.Now.AddDays(-InfoRetentionDays);
    foreach (string pattern in new[] { "system-info-*.jsonl", "system-success-*.jsonl" })
    {
      foreach (string path in Directory.GetFiles(directory, pattern))
      {
        try
        {
          // Each file is guarded on its own, so one locked file does not stop the rest.
          if (File.GetLastWriteTime(path) < cutoff)
          {
            File.Delete(path);
          }
        }
        catch
        {
        }
      }
    }
  }

  private static string NormalizeType(string category)
  {
    string value = Sanitize(category);
    // A category that sanitizes to blank, such as an empty one, is stored as "System".
    return string.IsNullOrWhiteSpace(value) ? SourceSystem : value;
  }

  private static string NormalizeLevel(string level)
  {
    if (level.Equals("Warning", StringComparison.OrdinalIgnoreCase)
      || level.Equals("Error", StringComparison.OrdinalIgnoreCase)
      || level.Equals("Security", StringComparison.OrdinalIgnoreCase)
      || level.Equals("Success", StringComparison.OrdinalIgnoreCase))
    {
      // Recased to match the inferred names, for example "ERROR" becomes "Error".
      return char.ToUpperInvariant(level[0]) + level[1..].ToLowerInvariant();
    }
    return "Info";
  }

  private static string InferLevel(string detail)
  {
    string lower = detail.ToLowerInvariant();
    // Checks run in order error, warning, success, so "failed with warning" is classed as Error.
    if (lower.Contains("失败", StringComparison.Ordinal)
      || lower.Contains("异常", StringComparison.Ordinal)
      || lower.Contains("error", StringComparison.Ordinal)
      || lower.Contains("failed", StringComparison.Ordinal))
    {
      return "Error";
    }
    if (lower.Contains("警告", StringComparison.Ordinal)
      || lower.Contains("不可用", StringComparison.Ordinal)
      || lower.Contains("warning", StringComparison.Ordinal))
    {
      return "Warning";
    }
    if (lower.Contains("成功", StringComparison.Ordinal)
      || lower.Contains("已完成", StringComparison.Ordinal)
      || lower.Contains("已保存", StringComparison.Ordinal))
    {
      return "Success";
    }
    return "Info";
  }

  private static string? ExtractErrorCode(string detail)
  {
    // Case-sensitive and first match only: "x SWD_A1 y SWD_B2" yields "SWD_A1", while "swd_a1"
    // yields null.
    Match match = Regex.Match(detail, @"\bSWD_[A-Z0-9_]+\b");
    return match.Success ? match.Value : null;
  }

  private static Dictionary<string, string>? SanitizeArgs(IReadOnlyDictionary<string, string>? args)
  {
    // Returning null for no arguments lets the serializer omit the field.
    if (args == null || args.Count == 0)
    {
      return null;
    }

    // If two keys sanitize to the same text, ToDictionary throws; Append, AppendEvent and
    // ReadEntries each catch that.
    return args.ToDictionary(
      pair => Sanitize(pair.Key),
      pair => Sanitize(pair.Value),
      StringComparer.Ordinal);
  }

  private static IReadOnlyList<LocalOperationLogEntry> ApplyDuplicateBoundary(LocalOperationLogEntry entry)
  {
    // Keys are sorted so argument order does not change the signature.
    string argsSignature = entry.MessageArgs == null
      ? string.Empty
      : string.Join(";", entry.MessageArgs
        .OrderBy(pair => pair.Key, StringComparer.Ordinal)
        .Select(pair => pair.Key + "=" + pair.Value));
    // Timestamp is left out, so entries identical in every other field count as duplicates.
    string signature = $"{entry.Source}|{entry.Type}|{entry.Level}|{entry.Code}|{entry.Event}|{entry.MessageKey}|{argsSignature}|{entry.Message}";
    lock (DuplicateLock)
    {
      // The window runs from FirstSeen, not LastSeen, so steady repeats start a fresh logged entry
      // every 60 seconds.
      if (!DuplicateStates.TryGetValue(signature, out DuplicateState? state)
        || entry.Timestamp - state.FirstSeen > DuplicateSummaryWindow)
      {
        DuplicateStates[signature] = new DuplicateState(entry.Timestamp);
        return new[] { entry };
      }

      state.Count++;
      state.LastSeen = entry.Timestamp;
      // Trace: the 1st entry is written, the 2nd through 19th are dropped, and the 20th is
      // replaced by a summary with count=20.
      if (state.Count < DuplicateSummaryCount)
      {
        return Array.Empty<LocalOperationLogEntry>();
      }

      LocalOperationLogEntry summary = new()
      {
        Timestamp = entry.Timestamp,
        Source = entry.Source,
        Type = entry.Type,
        Level = entry.Level,
        Message = "Similar logs were merged.",
        Code = entry.Code,
        Event = "DuplicateLogSuppressed",
        MessageKey = "Logs.EventDetail.DuplicateSuppressed",
        MessageArgs = new Dictionary<string, string> { ["count"] = state.Count.ToString() }
      };
      // After a summary the count restarts at 1 from this entry, so the next 19 duplicates in the
      // new window are dropped.
      DuplicateStates[signature] = new DuplicateState(entry.Timestamp);
      return new[] { summary };
    }
  }

  /// <summary>
  /// Per-signature burst tracker; Count includes the entry that opened the window.
  /// </summary>
  private sealed class DuplicateState
  {
    public DuplicateState(DateTimeOffset timestamp)
    {
      FirstSeen = timestamp;
      LastSeen = timestamp;
      Count = 1;
    }

    public DateTimeOffset FirstSeen { get; }

    public DateTimeOffset LastSeen { get; set; }

    public int Count { get; set; }
  }
}

internal sealed class LocalOperationLogEntry
{
  public DateTimeOffset Timestamp { get; set; }

  public string Source { get; set; } = "System";

  public string Type { get; set; } = "System";

  public string Level { get; set; } = "Info";

  public string Message { get; set; } = string.Empty;

  public string? Code { get; set; }

  public string? Module { get; set; }

  public string? Event { get; set; }

  public string? MessageKey { get; set; }

  public Dictionary<string, string>? MessageArgs { get; set; }

  public string? TechnicalDetail { get; set; }

  public string ToDisplayLine()
  {
    string code = string.IsNullOrWhiteSpace(Code) ? string.Empty : " code=" + Code;
    // Example output: "14:03:07 [Backup] Saved code=SWD_A1"; the code suffix is left out when Code
    // is blank.
    return $"{Timestamp:HH:mm:ss} [{Type}] {Message}{code}";
  }
}

/// <summary>
/// An empty Type matches every type; PageIndex is zero-based and is clamped by Query.
/// </summary>
internal sealed record LocalOperationLogQuery(DateTime Date, string Type, int PageIndex, int PageSize);

/// <summary>
/// PageIndex is the clamped page actually returned; TotalCount counts filtered entries before
/// paging.
/// </summary>
internal sealed record LocalOperationLogResult(
  IReadOnlyList<LocalOperationLogEntry> Items,
  int PageIndex,
  int TotalPages,
  int TotalCount);
