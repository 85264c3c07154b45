/*
 * Turns a list of target states into one text value and back. Serialize joins each record's eight
 * fields with '|' and joins the records with ';'. In text fields it puts a backslash before any
 * backslash, '|' or ';'. Parse splits on unescaped ';', then on unescaped '|', and only then
 * unescapes each field. It accepts shorter records by filling defaults and drops records it cannot
 * use.
 */
using System.Collections.Generic;
using System.Linq;

namespace SuperWatchDog.UI.Services;

public sealed record FileDisguiseTemplate(
    string TemplateId,
    string DisplayName,
    string ClassId,
    string IconResource);

public sealed record FileDisguiseTargetState(
    string Id,
    string TargetType,
    string OriginalPath,
    string CurrentPath,
    string TemplateId,
    bool Enabled,
    string Status,
    string LastMessage);

public sealed record FileDisguiseBatchResult(
    bool Success,
    int Succeeded,
    int Failed,
    int Skipped,
    string Message,
    IReadOnlyList<FileDisguiseTargetState> UpdatedTargets);

public static class FileDisguiseTargetCodec
{
    public static string Serialize(IEnumerable<FileDisguiseTargetState> targets)
    {
        // Enabled is written as the literal true or false, so it never needs escaping.
        return string.Join(";", targets.Select(item => string.Join("|",
            Escape(item.Id),
            Escape(item.TargetType),
            Escape(item.OriginalPath),
            Escape(item.CurrentPath),
            Escape(item.TemplateId),
            item.Enabled ? "true" : "false",
            Escape(item.Status),
            Escape(item.LastMessage))));
    }

    public static List<FileDisguiseTargetState> Parse(string value)
    {
        var result = new List<FileDisguiseTargetState>();
        // Backslashes survive this first split, so a '|' escaped inside a record is still escaped
        // for the field split below.
        foreach (var entry in SplitEscaped(value, ';'))
        {
            if (string.IsNullOrWhiteSpace(entry)) continue;

            var fields = SplitEscaped(entry, '|');
            // Records with fewer than five fields are skipped. Fields six to eight are optional
            // and default to enabled, status "normal" and an empty message.
            if (fields.Count < 5) continue;

            var id = Unescape(fields[0]);
            var targetType = Unescape(fields[1]);
            var originalPath = Unescape(fields[2]);
            var currentPath = Unescape(fields[3]);
            var templateId = Unescape(fields[4]);
            var enabled = fields.Count < 6 || string.Equals(Unescape(fields[5]), "true", System.StringComparison.OrdinalIgnoreCase);
            var status = fields.Count < 7 ? "normal" : Unescape(fields[6]);
            var lastMessage = fields.Count < 8 ? string.Empty : Unescape(fields[7]);

            // A record with a blank id or blank original path is dropped on its own, without
            // failing the whole parse.
            if (!string.IsNullOrWhiteSpace(id) && !string.IsNullOrWhiteSpace(originalPath))
            {
                result.Add(new FileDisguiseTargetState(id, targetType, originalPath, currentPath, templateId, enabled, status, lastMessage));
            }
        }

        return result;
    }

    private static string Escape(string value)
    {
        // The backslash is doubled first, so the backslashes added for '|' and ';' are not doubled
        // again: a|b\c becomes a\|b\\c.
        return value.Replace("\\", "\\\\").Replace("|", "\\|").Replace(";", "\\;");
    }

    private static string Unescape(string value)
    {
        var chars = new List<char>();
        var escaping = false;
        foreach (var item in value)
        {
            // A backslash is dropped and the character after it is kept as is, so a doubled
            // backslash yields one backslash and a lone trailing backslash disappears.
            if (!escaping && item == '\\')
            {
                escaping = true;
                continue;
            }

            chars.Add(item);
            escaping = false;
        }

        return new string(chars.ToArray());
    }

    private static List<string> SplitEscaped(string value, char separator)
    {
        var result = new List<string>();
        var current = new List<char>();
        var escaping = false;

        foreach (var item in value)
        {
            // The backslash stays in the piece so that Unescape can remove it later. Here it only
            // stops the next character from counting as a separator.
            if (!escaping && item == '\\')
            {
                escaping = true;
                current.Add(item);
                continue;
            }

            if (!escaping && item == separator)
            {
                result.Add(new string(current.ToArray()));
                current.Clear();
                continue;
            }

            current.Add(item);
            escaping = false;
        }

        // The last piece is always added, so an empty input gives one empty string and a trailing
        // separator gives an empty final piece.
        result.Add(new string(current.ToArray()));
        return result;
    }
}
