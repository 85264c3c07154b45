/*
 * Converts trusted-device lists to and from one flat string. Entries are joined by ';' and fields
 * by '|', with backslash escaping so names and ids may contain either separator. Parsing splits on
 * unescaped separators first and unescapes each field only afterward, so escaped separators
 * survive both splits.
 */
using System.Text;

namespace SuperWatchDog.UI.Services;

internal sealed record TrustedDeviceItem(
    string Name,
    string Id,
    string Status,
    string Category = "Other")
{
    public string PickerSecondaryText => Status;
    public string DistanceStatus { get; init; } = string.Empty;
}

internal static class TrustedDeviceSerializer
{
    public static string SerializeDevices(IEnumerable<TrustedDeviceItem> devices)
    {
        // Only Name and Id are written, so after a round trip Status and Category come from
        // ParseDevices' default arguments; an empty sequence gives an empty string.
        return string.Join(";", devices.Select(item => $"{EscapeField(item.Name)}|{EscapeField(item.Id)}"));
    }

    public static List<TrustedDeviceItem> ParseDevices(string value, string defaultStatus, string defaultCategory)
    {
        var devices = new List<TrustedDeviceItem>();
        if (string.IsNullOrWhiteSpace(value))
        {
            return devices;
        }

        foreach (var part in SplitEscaped(value, ';'))
        {
            var fields = SplitEscaped(part, '|');
            // Pieces with fewer than two fields are skipped, such as the empty piece after a
            // trailing ';'.
            if (fields.Count >= 2)
            {
                devices.Add(new TrustedDeviceItem(
                    UnescapeField(fields[0]),
                    UnescapeField(fields[1]),
                    fields.Count > 2 ? UnescapeField(fields[2]) : defaultStatus,
                    defaultCategory));
            }
        }

        return devices;
    }

    public static string EscapeField(string value)
    {
        // Backslash is doubled first, otherwise the backslashes added before '|' and ';' would be
        // doubled as well.
        return value
            .Replace("\\", "\\\\", StringComparison.Ordinal)
            .Replace("|", "\\|", StringComparison.Ordinal)
            .Replace(";", "\\;", StringComparison.Ordinal);
    }

    public static string UnescapeField(string value)
    {
        var builder = new StringBuilder();
        var escaping = false;
        foreach (var ch in value)
        {
            // A backslash makes the next character literal, so a doubled backslash yields one; a
            // lone trailing backslash is dropped.
            if (!escaping && ch == '\\')
            {
                escaping = true;
                continue;
            }

            builder.Append(ch);
            escaping = false;
        }

        return builder.ToString();
    }

    private static List<string> SplitEscaped(string value, char separator)
    {
        var parts = new List<string>();
        var builder = new StringBuilder();
        var escaping = false;
        foreach (var ch in value)
        {
            // The backslash stays in the piece so UnescapeField can still see what was escaped;
            // for example 'A\|B|x' split on '|' gives 'A\|B' and 'x'.
            if (!escaping && ch == '\\')
            {
                escaping = true;
                builder.Append(ch);
                continue;
            }

            if (!escaping && ch == separator)
            {
                parts.Add(builder.ToString());
                builder.Clear();
                continue;
            }

            builder.Append(ch);
            escaping = false;
        }

        parts.Add(builder.ToString());
        return parts;
    }
}
