/*
 * Turns local operation log entries into display text for a user-facing log view: a title, a meta
 * line and a detail sentence. All wording comes from the caller's `text` lookup, and the code
 * treats a lookup result equal to its key as untranslated. Create picks the detail in a fixed
 * order: event-based or message-key text, then known legacy free-text messages, then "Command:
 * detail" messages, then the raw message if it does not look technical. Diagnostics are optional
 * and append redacted name=value fields. IsUserTimelineEntry separately drops technical entries
 * from a user timeline.
 */
namespace SuperWatchDog.UI.Services;

/// <summary>
/// Stateless static helpers, so every result depends only on the entry and on what the `text`
/// lookup returns.
/// </summary>
internal static class OperationLogDisplayFormatter
{
    /// <summary>
    /// Entries with an empty or unknown Type and Event pass, so new categories appear in the
    /// timeline unless added here.
    /// </summary>
    public static bool IsUserTimelineEntry(LocalOperationLogEntry entry)
    {
        if (entry.Type is "Dialog" or "IPC" or "VisionAgent" or "Service" or "PolicyMonitor")
        {
            return false;
        }

        // Catches IPC and dialog events that were recorded under a Type not rejected above, for
        // example "System".
        if (entry.Event is "Ipc.Operation.Started" or "Ipc.Operation.Completed" or "Ui.DialogShown" or "Ui.DialogResult")
        {
            return false;
        }

        return true;
    }

    public static OperationLogDisplay Create(LocalOperationLogEntry entry, Func<string, string> text, bool includeDiagnostics = false)
    {
        // A null message becomes empty, so the StartsWith and Contains checks below need no null
        // guards.
        var message = entry.Message?.Trim() ?? string.Empty;
        var structuredDetail = StructuredDetail(entry, text);
        // Legacy parsing is tried only when no structured text exists. A legacy match then
        // replaces both the title and the detail.
        var legacyDetail = string.IsNullOrWhiteSpace(structuredDetail) ? TryCreateLegacyDetail(entry, message, text) : null;
        var title = legacyDetail?.Title ?? TitleFromEntry(entry, message, text);
        // `??` falls through only on null, so a structured string that is empty but not null is
        // kept as the detail.
        var detail = legacyDetail?.Detail
            ?? structuredDetail
            ?? DetailFromLegacyCommand(message, text)
            ?? FallbackDetail(entry, message, text);
        // Adds a code suffix when the code is set, is not SWD_OK (case-insensitive) and is not
        // already in the text. For example, detail "Vault failed" with code "E7" gets the
        // CodeSuffix template with {code} replaced by "E7".
        if (!IsSuccessCode(entry.Code) && !string.IsNullOrWhiteSpace(entry.Code) && !detail.Contains(entry.Code, StringComparison.Ordinal))
        {
            detail += " " + Format(text("Logs.Detail.CodeSuffix"), new Dictionary<string, string> { ["code"] = entry.Code }, text);
        }
        // The meta line is rebuilt here for every entry. The empty Meta from legacy results is
        // never used.
        var meta = Format(
            text("Logs.Meta.Format"),
            new Dictionary<string, string>
            {
                ["time"] = entry.Timestamp.ToString("HH:mm:ss"),
                ["source"] = SourceLabel(entry.Source, text),
                ["type"] = TypeLabel(entry.Type, text)
            },
            text);
        // Diagnostics are appended last, so the code-suffix check above only sees the user-facing
        // text.
        if (includeDiagnostics)
        {
            detail = AppendDiagnosticDetail(detail, entry, message);
        }

        return new OperationLogDisplay(title, meta, detail);
    }

    /// <summary>
    /// Uses a shorter HH:mm time and drops the meta line, giving "time title: detail".
    /// </summary>
    public static string CreateSingleLine(LocalOperationLogEntry entry, Func<string, string> text, bool includeDiagnostics = false)
    {
        var display = Create(entry, text, includeDiagnostics);
        return $"{entry.Timestamp:HH:mm} {display.Title}: {display.Detail}";
    }

    /// <summary>
    /// Unknown or null sources fall back to the System label, so every entry gets a source.
    /// </summary>
    public static string SourceLabel(string source, Func<string, string> text)
        => source switch
        {
            "System" => text("Logs.Source.System"),
            "Service" => text("Logs.Source.Service"),
            "Agent" => text("Logs.Source.Agent"),
            _ => text("Logs.Source.System")
        };

    /// <summary>
    /// "Policy" borrows the Policy.Title key and not a Logs.Type key. Unknown types map to an empty
    /// key, which selects the General label.
    /// </summary>
    public static string TypeLabel(string type, Func<string, string> text)
    {
        var key = type switch
        {
            "System" => "Logs.Type.System",
            "IPC" => "Logs.Type.Ipc",
            "VisionAgent" => "Logs.Type.VisionAgent",
            "Service" => "Logs.Type.Service",
            "PolicyMonitor" => "Logs.Type.PolicyMonitor",
            "Agent" => "Logs.Type.Agent",
            "Camera" => "Logs.Type.Camera",
            "Vision" => "Logs.Type.Vision",
            "Presence" => "Logs.Type.Presence",
            "Settings" => "Logs.Type.Settings",
            "Policy" => "Policy.Title",
            "Protection" => "Logs.Type.Protection",
            "Vault" => "Logs.Type.Vault",
            "SuperHide" => "Logs.Type.SuperHide",
            "License" => "Logs.Type.License",
            "Device" => "Logs.Type.Device",
            "Dialog" => "Logs.Type.Dialog",
            "E2E" => "Logs.Type.E2E",
            _ => string.Empty
        };

        return string.IsNullOrWhiteSpace(key) ? text("Logs.Type.General") : text(key);
    }

    /// <summary>
    /// Order: an event-specific detail key, then the MessageKey (with special cases for IPC and
    /// dialog events), then a generic line. Returns null only when neither an event key nor a
    /// MessageKey exists.
    /// </summary>
    private static string? StructuredDetail(LocalOperationLogEntry entry, Func<string, string> text)
    {
        var eventDetailKey = EventDetailKey(entry.Event);
        if (!string.IsNullOrWhiteSpace(eventDetailKey))
        {
            // The event key wins even when the entry has a MessageKey. MessageArgs fill the
            // template's {name} placeholders.
            return Format(text(eventDetailKey), entry.MessageArgs, text);
        }

        if (string.IsNullOrWhiteSpace(entry.MessageKey))
        {
            return null;
        }

        // Reached only when MessageKey is set. A Warning or Error level (any case) gives the
        // failure wording, and any other level counts as completed.
        if (entry.Event is "Ipc.Operation.Started" or "Ipc.Operation.Completed")
        {
            return text(entry.Level.Equals("Warning", StringComparison.OrdinalIgnoreCase)
                || entry.Level.Equals("Error", StringComparison.OrdinalIgnoreCase)
                ? "Logs.EventDetail.BackgroundActionFailed"
                : "Logs.EventDetail.BackgroundActionCompleted");
        }

        if (entry.Event is "Ui.DialogShown" or "Ui.DialogResult")
        {
            return text("Logs.EventDetail.UserPrompt");
        }

        // A lookup that returns the key unchanged means there is no translation, so the raw key is
        // never shown.
        var detail = text(entry.MessageKey);
        if (!string.Equals(detail, entry.MessageKey, StringComparison.Ordinal))
        {
            return Format(detail, entry.MessageArgs, text);
        }

        return text("Logs.EventDetail.General");
    }

    /// <summary>
    /// Recognises older free-text messages by fixed, case-insensitive prefixes, then by substrings,
    /// then by source or type. The first match wins, so the prefix checks must stay ahead of the
    /// looser substring checks.
    /// </summary>
    private static OperationLogDisplay? TryCreateLegacyDetail(LocalOperationLogEntry entry, string message, Func<string, string> text)
    {
        if (message.StartsWith("IPC operation started ", StringComparison.OrdinalIgnoreCase))
        {
            // For "IPC operation started command=OpenVault id=3", the fields are command=OpenVault
            // and id=3, which fill the template placeholders.
            var fields = ExtractFields(message);
            return new OperationLogDisplay(
                text("Logs.Event.IpcStarted"),
                string.Empty,
                Format(text("Logs.EventDetail.IpcStarted"), fields, text));
        }

        if (message.StartsWith("IPC operation completed ", StringComparison.OrdinalIgnoreCase))
        {
            var fields = ExtractFields(message);
            // Only an explicit success=true marks success. A missing field reports failure.
            var key = IsSuccess(fields) ? "Logs.EventDetail.IpcCompleted" : "Logs.EventDetail.IpcFailed";
            return new OperationLogDisplay(
                text("Logs.Event.IpcCompleted"),
                string.Empty,
                Format(text(key), fields, text));
        }

        if (message.StartsWith("Vision Agent IPC started ", StringComparison.OrdinalIgnoreCase))
        {
            var fields = ExtractFields(message);
            return new OperationLogDisplay(
                text("Logs.Event.VisionAgentIpcStarted"),
                string.Empty,
                Format(text("Logs.EventDetail.VisionAgentIpcStarted"), fields, text));
        }

        if (message.StartsWith("Vision Agent IPC completed ", StringComparison.OrdinalIgnoreCase))
        {
            var fields = ExtractFields(message);
            return new OperationLogDisplay(
                text("Logs.Event.VisionAgentIpcCompleted"),
                string.Empty,
                Format(text("Logs.EventDetail.VisionAgentIpcCompleted"), fields, text));
        }

        if (message.StartsWith("Vision Agent IPC failed ", StringComparison.OrdinalIgnoreCase))
        {
            var fields = ExtractFields(message);
            return new OperationLogDisplay(
                text("Logs.Event.VisionAgentIpcFailed"),
                string.Empty,
                Format(text("Logs.EventDetail.VisionAgentIpcFailed"), fields, text));
        }

        // A substring match anywhere in the message, so any text mentioning a license gate is
        // collapsed into the generic gate wording.
        if (message.Contains("license gate", StringComparison.OrdinalIgnoreCase))
        {
            return new OperationLogDisplay(
                text("Logs.Event.LicenseGate"),
                string.Empty,
                text("Logs.EventDetail.LicenseGate"));
        }

        if (message.Contains("Named Pipe", StringComparison.OrdinalIgnoreCase))
        {
            return new OperationLogDisplay(
                text("Logs.Event.IpcChannel"),
                string.Empty,
                text("Logs.EventDetail.IpcChannel"));
        }

        // Catch-all: any Service or Agent entry without structured text ends here. Such entries
        // therefore never reach the command parsing or the raw-message fallback in Create.
        if (entry.Source is "Service" or "Agent" || entry.Type is "Service" or "Agent" or "IPC" or "VisionAgent" or "PolicyMonitor")
        {
            return new OperationLogDisplay(
                TypeLabel(entry.Type, text),
                string.Empty,
                text("Logs.EventDetail.TechnicalRecord"));
        }

        return null;
    }

    /// <summary>
    /// Title order: a known event title key, then the command map on the event name, then the type
    /// label, then a generic title.
    /// </summary>
    private static string TitleFromEntry(LocalOperationLogEntry entry, string message, Func<string, string> text)
    {
        var eventTitleKey = EventTitleKey(entry.Event);
        if (!string.IsNullOrWhiteSpace(eventTitleKey))
        {
            return text(eventTitleKey);
        }

        // TryMapLogCommand fails on untranslated keys, so a missing translation falls through to
        // the type label and never shows a raw key.
        if (!string.IsNullOrWhiteSpace(entry.Event) && TryMapLogCommand(entry.Event, text, out var eventTitle))
        {
            return eventTitle;
        }

        if (!string.IsNullOrWhiteSpace(entry.Type))
        {
            return TypeLabel(entry.Type, text);
        }

        return text("Logs.Event.General");
    }

    /// <summary>
    /// Handles "Command: detail" messages. The separator `&lt;= 0` check rejects messages with no
    /// colon or with a leading colon. "OpenVault: done" yields command "OpenVault" and detail
    /// "done".
    /// </summary>
    private static string? DetailFromLegacyCommand(string message, Func<string, string> text)
    {
        var separator = message.IndexOf(':');
        if (separator <= 0)
        {
            return null;
        }

        var command = message[..separator].Trim();
        // Unknown commands, or commands whose title has no translation, return null so that
        // FallbackDetail decides instead.
        if (!TryMapLogCommand(command, text, out _))
        {
            return null;
        }

        // Only the first colon splits the message. Later colons stay in the detail.
        var detail = message[(separator + 1)..].Trim();
        return UserSafeLegacyDetail(command, detail, text);
    }

    /// <summary>
    /// An empty detail reads as completed. Any detail for ExecuteProtection is reported as a failed
    /// background action. Other details are shown unless they look technical.
    /// </summary>
    private static string UserSafeLegacyDetail(string command, string detail, Func<string, string> text)
    {
        if (string.IsNullOrWhiteSpace(detail))
        {
            return text("Logs.Result.Completed");
        }

        if (command.Equals("ExecuteProtection", StringComparison.OrdinalIgnoreCase))
        {
            return text("Logs.EventDetail.BackgroundActionFailed");
        }

        return LooksLikeTechnicalDetail(detail) ? text("Logs.EventDetail.TechnicalRecord") : detail;
    }

    /// <summary>
    /// A substring heuristic. Any "=" flags the text, so name=value strings count as technical, and
    /// " at " can also match ordinary wording such as "failed at startup".
    /// </summary>
    private static bool LooksLikeTechnicalDetail(string value)
    {
        return value.Contains("Pipe", StringComparison.OrdinalIgnoreCase)
            || value.Contains("Named Pipe", StringComparison.OrdinalIgnoreCase)
            || value.Contains("Exception", StringComparison.OrdinalIgnoreCase)
            || value.Contains("stack", StringComparison.OrdinalIgnoreCase)
            || value.Contains(" at ", StringComparison.OrdinalIgnoreCase)
            || value.Contains("System.", StringComparison.OrdinalIgnoreCase)
            || value.Contains(".exe", StringComparison.OrdinalIgnoreCase)
            || value.Contains(".dll", StringComparison.OrdinalIgnoreCase)
            || value.Contains("=>", StringComparison.OrdinalIgnoreCase)
            || value.Contains("=", StringComparison.OrdinalIgnoreCase)
            || value.Contains("payload", StringComparison.OrdinalIgnoreCase)
            || value.Contains("technicalDetail", StringComparison.OrdinalIgnoreCase)
            || value.Contains("messageKey", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Last resort in Create: the trimmed message is shown as-is when it is non-empty and not
    /// technical, otherwise a generic line.
    /// </summary>
    private static string FallbackDetail(LocalOperationLogEntry entry, string message, Func<string, string> text)
    {
        if (!string.IsNullOrWhiteSpace(message) && !LooksLikeTechnicalDetail(message))
        {
            return message;
        }

        return text("Logs.EventDetail.General");
    }

    /// <summary>
    /// LockWindowsSkippedForE2E shares the "requested" title. Some event names are already
    /// Logs.Event keys and map to themselves.
    /// </summary>
    private static string EventTitleKey(string eventName)
        => eventName switch
        {
            "LockWindowsRequested" => "Logs.Event.LockWindowsRequested",
            "LockWindowsFailed" => "Logs.Event.LockWindowsFailed",
            "LockWindowsSkippedForE2E" => "Logs.Event.LockWindowsRequested",
            "TurnOffDisplayRequested" => "Logs.Event.TurnOffDisplayRequested",
            "TurnOffDisplayFailed" => "Logs.Event.TurnOffDisplayFailed",
            "ShowDesktopCompleted" => "Logs.Event.ShowDesktopCompleted",
            "ShowDesktopPartiallyCompleted" => "Logs.Event.ShowDesktopPartiallyCompleted",
            "ShowDesktopUnavailable" => "Logs.Event.ShowDesktopUnavailable",
            "WindowMinimizeCompleted" => "Logs.Event.WindowMinimizeCompleted",
            "WindowMinimizeDecision" => "Logs.Event.WindowMinimizeDecision",
            "UserSessionResponseRequests" => "Logs.Event.ProtectionSessionCompleted",
            "Logs.Event.PendingProtectionTriggered" => "Logs.Event.PendingProtectionTriggered",
            "Logs.Event.PendingProtectionCancelled" => "Logs.Event.PendingProtectionCancelled",
            "Logs.Event.PendingProtectionCancelFailed" => "Logs.Event.PendingProtectionCancelFailed",
            "Logs.Event.ProtectionExecuted" => "Logs.Event.ProtectionExecuted",
            "Logs.Event.ProtectionFailed" => "Logs.Event.ProtectionFailed",
            "HotkeyRegistrationFailed" => "Logs.Event.HotkeyRegistrationFailed",
            "RuntimeMissing" => "Logs.Event.VisionRuntimeUnavailable",
            "VisionError" => "Logs.Event.VisionRecognitionFailed",
            "CameraUnavailable" => "Logs.Event.VisionCameraUnavailable",
            _ => string.Empty
        };

    /// <summary>
    /// Covers the same events as EventTitleKey except the pending or executed protection ones.
    /// Those get their detail through the MessageKey path instead.
    /// </summary>
    private static string EventDetailKey(string eventName)
        => eventName switch
        {
            "LockWindowsRequested" or "LockWindowsSkippedForE2E" => "Logs.EventDetail.LockWindowsRequested",
            "LockWindowsFailed" => "Logs.EventDetail.LockWindowsFailed",
            "TurnOffDisplayRequested" => "Logs.EventDetail.TurnOffDisplayRequested",
            "TurnOffDisplayFailed" => "Logs.EventDetail.TurnOffDisplayFailed",
            "ShowDesktopCompleted" => "Logs.EventDetail.ShowDesktopCompleted",
            "ShowDesktopPartiallyCompleted" => "Logs.EventDetail.ShowDesktopPartiallyCompleted",
            "ShowDesktopUnavailable" => "Logs.EventDetail.ShowDesktopUnavailable",
            "WindowMinimizeCompleted" => "Logs.EventDetail.WindowMinimizeCompleted",
            "WindowMinimizeDecision" => "Logs.EventDetail.WindowMinimizeDecision",
            "UserSessionResponseRequests" => "Logs.EventDetail.ProtectionSessionCompleted",
            "HotkeyRegistrationFailed" => "Logs.EventDetail.HotkeyRegistrationFailed",
            "RuntimeMissing" => "Logs.EventDetail.VisionRuntimeUnavailable",
            "VisionError" => "Logs.EventDetail.VisionRecognitionFailed",
            "CameraUnavailable" => "Logs.EventDetail.VisionCameraUnavailable",
            _ => string.Empty
        };

    /// <summary>
    /// With event "X" and code "SWD_OK", detail "Done" becomes "Done [event=X; code=SWD_OK]". If no
    /// field has a value, the detail is returned unchanged.
    /// </summary>
    private static string AppendDiagnosticDetail(string detail, LocalOperationLogEntry entry, string message)
    {
        var fields = new List<string>();
        AddDiagnosticField(fields, "event", entry.Event);
        AddDiagnosticField(fields, "code", entry.Code);
        AddDiagnosticField(fields, "messageKey", entry.MessageKey);
        AddDiagnosticField(fields, "technicalDetail", entry.TechnicalDetail);
        // The raw message is added only when it looks technical and is not already part of the
        // detail, which avoids showing the same text twice.
        if (!string.IsNullOrWhiteSpace(message) && !detail.Contains(message, StringComparison.Ordinal) && LooksLikeTechnicalDetail(message))
        {
            AddDiagnosticField(fields, "raw", message);
        }

        return fields.Count == 0 ? detail : detail + " [" + string.Join("; ", fields) + "]";
    }

    /// <summary>
    /// Blank values are skipped. Values are trimmed before redaction so the brackets hold compact
    /// name=value pairs.
    /// </summary>
    private static void AddDiagnosticField(List<string> fields, string name, string value)
    {
        if (!string.IsNullOrWhiteSpace(value))
        {
            fields.Add(name + "=" + RedactDiagnosticValue(value.Trim()));
        }
    }

    /// <summary>
    /// For each sensitive name (matched case-insensitively), the text after the next "=" is
    /// replaced up to a space, ";", "&amp;" or ",", or to the end. "currentPassword=abc;x=1"
    /// becomes "currentPassword=&lt;redacted&gt;;x=1".
    /// </summary>
    private static string RedactDiagnosticValue(string value)
    {
        var redacted = value;
        foreach (var key in new[] { "passwordValue", "currentPassword", "newPassword", "recoveryKey" })
        {
            var keyIndex = redacted.IndexOf(key, StringComparison.OrdinalIgnoreCase);
            while (keyIndex >= 0)
            {
                var valueStart = redacted.IndexOf('=', keyIndex);
                if (valueStart < 0)
                {
                    break;
                }

                var valueEnd = redacted.IndexOfAny([' ', ';', '&', ','], valueStart + 1);
                if (valueEnd < 0)
                {
                    valueEnd = redacted.Length;
                }

                redacted = redacted[..(valueStart + 1)] + "<redacted>" + redacted[valueEnd..];
                // The next search starts just past the inserted "=<redacted>" marker, which stops
                // the loop from matching its own replacement. Math.Min keeps the start index
                // inside the string.
                keyIndex = redacted.IndexOf(key, Math.Min(redacted.Length, valueStart + 10), StringComparison.OrdinalIgnoreCase);
            }
        }

        return redacted;
    }

    /// <summary>
    /// Returns true only for a known command whose lookup gives a non-blank string different from
    /// the key. Even on false, `title` may hold that untranslated key, so callers use it only on
    /// success.
    /// </summary>
    private static bool TryMapLogCommand(string command, Func<string, string> text, out string title)
    {
        var key = command switch
        {
            "OpenVault" => "Logs.Event.OpenVault",
            "OpenVaultWithRecoveryKey" => "Logs.Event.OpenVaultWithRecoveryKey",
            "ChangeVaultPassword" => "Logs.Event.ChangeVaultPassword",
            "AddExistingVault" => "Logs.Event.AddExistingVault",
            "DismountVault" => "Logs.Event.DismountVault",
            "LockVault" => "Logs.Event.LockVault",
            "CreateVault" => "Logs.Event.CreateVault",
            "RegisterVault" => "Logs.Event.RegisterVault",
            "RemoveVaultProfile" => "Logs.Event.RemoveVaultProfile",
            "ExecuteProtection" => "Logs.Event.ExecuteProtection",
            "QueueManualProtectionTrigger" => "Logs.Event.QueueManualProtectionTrigger",
            "Logs.Event.PendingProtectionTriggered" => "Logs.Event.PendingProtectionTriggered",
            "Logs.Event.PendingProtectionCancelled" => "Logs.Event.PendingProtectionCancelled",
            "Logs.Event.PendingProtectionCancelFailed" => "Logs.Event.PendingProtectionCancelFailed",
            "Logs.Event.ProtectionExecuted" => "Logs.Event.ProtectionExecuted",
            "Logs.Event.ProtectionFailed" => "Logs.Event.ProtectionFailed",
            "UpdateTriggerSettings" => "Logs.Event.UpdateTriggerSettings",
            "UpdateProtectionActions" => "Logs.Event.UpdateProtectionActions",
            "QueryStatus" => "Logs.Event.QueryStatus",
            "QueryTriggerSettings" => "Logs.Event.QueryTriggerSettings",
            "QueryProtectionActions" => "Logs.Event.QueryProtectionActions",
            "QueryDeviceMonitorStatus" => "Logs.Event.QueryDeviceMonitorStatus",
            "DuplicateLogSuppressed" => "Logs.Event.DuplicateSuppressed",
            "Ipc.Operation.Started" => "Logs.Event.IpcStarted",
            "Ipc.Operation.Completed" => "Logs.Event.IpcCompleted",
            "Ui.DialogShown" => "Logs.Event.UserPrompt",
            "Ui.DialogResult" => "Logs.Event.UserPrompt",
            "VisionAgent.Ipc.Started" => "Logs.Event.VisionAgentIpcStarted",
            "VisionAgent.Ipc.Completed" => "Logs.Event.VisionAgentIpcCompleted",
            "VisionAgent.Ipc.Failed" => "Logs.Event.VisionAgentIpcFailed",
            _ => string.Empty
        };

        title = string.IsNullOrWhiteSpace(key) ? string.Empty : text(key);
        return !string.IsNullOrWhiteSpace(title) && title != key;
    }

    /// <summary>
    /// Splits on spaces and keeps tokens split at their first "=". Tokens with no "=", a leading
    /// "=" or an empty value are skipped. A later duplicate name overwrites an earlier one, and
    /// values containing spaces are cut at the first space.
    /// </summary>
    private static Dictionary<string, string> ExtractFields(string message)
    {
        var fields = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var token in message.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            var separator = token.IndexOf('=');
            if (separator <= 0 || separator == token.Length - 1)
            {
                continue;
            }

            fields[token[..separator]] = token[(separator + 1)..].Trim();
        }

        return fields;
    }

    /// <summary>
    /// The comparison is case-insensitive, so "True" also counts as success.
    /// </summary>
    private static bool IsSuccess(IReadOnlyDictionary<string, string> args)
        => args.TryGetValue("success", out var value) && value.Equals("true", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A blank code counts as success, which is why Create adds no suffix for entries without a
    /// code.
    /// </summary>
    private static bool IsSuccessCode(string code)
        => string.IsNullOrWhiteSpace(code) || code.Equals("SWD_OK", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Replaces each "{name}" with its argument. Placeholders with no matching argument stay in the
    /// output as literal text. Null or empty args return the template unchanged.
    /// </summary>
    private static string Format(string template, IReadOnlyDictionary<string, string>? args, Func<string, string>? text = null)
    {
        if (args is null || args.Count == 0)
        {
            return template;
        }

        var result = template;
        foreach (var arg in args)
        {
            result = result.Replace("{" + arg.Key + "}", DisplayArg(arg.Key, arg.Value, template, text), StringComparison.Ordinal);
        }

        return result;
    }

    /// <summary>
    /// Only the "command" argument is rewritten into readable words. Every other value is inserted
    /// as-is.
    /// </summary>
    private static string DisplayArg(string key, string value, string template, Func<string, string>? text)
    {
        if (!string.Equals(key, "command", StringComparison.Ordinal))
        {
            return value;
        }

        // Unlisted commands map to the BackgroundOperation key, so unknown internal command names
        // are never shown raw.
        var commandTextKey = value switch
        {
            "OpenVault" => "Logs.Command.OpenVault",
            "OpenVaultWithRecoveryKey" => "Logs.Command.OpenVaultWithRecoveryKey",
            "ChangeVaultPassword" => "Logs.Command.ChangeVaultPassword",
            "AddExistingVault" => "Logs.Command.AddExistingVault",
            "DismountVault" => "Logs.Command.DismountVault",
            "LockVault" => "Logs.Command.LockVault",
            "CreateVault" => "Logs.Command.CreateVault",
            "RegisterVault" => "Logs.Command.RegisterVault",
            "RemoveVaultProfile" => "Logs.Command.RemoveVaultProfile",
            "ExecuteProtection" => "Logs.Command.ExecuteProtection",
            "QueueManualProtectionTrigger" => "Logs.Command.QueueManualProtectionTrigger",
            "UpdateTriggerSettings" => "Logs.Command.UpdateTriggerSettings",
            "UpdateProtectionActions" => "Logs.Command.UpdateProtectionActions",
            "QueryStatus" => "Logs.Command.QueryStatus",
            "QueryVisionStatus" => "Logs.Command.QueryVisionStatus",
            "ListCameraDevices" => "Logs.Command.ListCameraDevices",
            "QueryTriggerSettings" => "Logs.Command.QueryTriggerSettings",
            "QueryProtectionActions" => "Logs.Command.QueryProtectionActions",
            "QueryDeviceMonitorStatus" => "Logs.Command.QueryDeviceMonitorStatus",
            _ => "Logs.Command.BackgroundOperation"
        };
        // A translation is used only when the lookup returns something other than the key.
        // Otherwise the built-in English phrase below applies.
        if (text != null)
        {
            var localized = text(commandTextKey);
            if (!string.Equals(localized, commandTextKey, StringComparison.Ordinal))
            {
                return localized;
            }
        }

        // The English phrases cover the same commands as the key table above, with "background
        // operation" for any other value.
        return value switch
        {
            "OpenVault" => "open vault",
            "OpenVaultWithRecoveryKey" => "recover vault access",
            "ChangeVaultPassword" => "change vault password",
            "AddExistingVault" => "add existing vault",
            "DismountVault" => "hide vault",
            "LockVault" => "lock vault",
            "CreateVault" => "create vault",
            "RegisterVault" => "save vault record",
            "RemoveVaultProfile" => "remove vault record",
            "ExecuteProtection" => "run protection",
            "QueueManualProtectionTrigger" => "start protection countdown",
            "UpdateTriggerSettings" => "save detection settings",
            "UpdateProtectionActions" => "save protection actions",
            "QueryStatus" => "refresh status",
            "QueryVisionStatus" => "query presence status",
            "ListCameraDevices" => "list cameras",
            "QueryTriggerSettings" => "refresh detection settings",
            "QueryProtectionActions" => "refresh protection actions",
            "QueryDeviceMonitorStatus" => "refresh device status",
            _ => "background operation"
        };
    }
}

/// <summary>
/// Display triple produced by Create. Legacy results set Meta to empty, and Create fills Meta
/// itself.
/// </summary>
internal sealed record OperationLogDisplay(
    string Title,
    string Meta,
    string Detail);
