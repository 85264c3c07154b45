/*
 * Turns a JSON array text into a list of vault rows for the views and returns an empty list
 * instead of throwing when the data is missing or malformed. Parse walks the array and reads every
 * field as text through StringValue, then turns the flag fields into booleans by comparing
 * strings.
 */
using System.Text.Json;

namespace SuperWatchDog.UI.Views;

/// <summary>
/// The defaults match the fallbacks Parse passes, so an item built without JSON looks like a row
/// whose optional fields were all missing.
/// </summary>
internal sealed class VaultItem
{
    public string Id { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    public string Path { get; init; } = string.Empty;
    public string Status { get; init; } = "Unconfigured";
    public string SizeBytes { get; init; } = "-";
    public string MountLetter { get; init; } = "-";
    public bool RecoveryKeySavePending { get; init; }
    public bool RecoveryPasswordResetPending { get; init; }
    public bool FreeProtectionEligible { get; init; } = true;
    public string FreeProtectionReason { get; init; } = "Eligible";
}

internal static class VaultListParser
{
    /// <summary>
    /// Returns an empty list for null, blank or "-" input, for a non-array root and for malformed
    /// JSON, so one syntax error drops every row. Elements that are not objects, or that lack a
    /// non-blank id, are skipped, and duplicate ids are kept.
    /// </summary>
    public static IReadOnlyList<VaultItem> Parse(string? value)
    {
        if (string.IsNullOrWhiteSpace(value) || value == "-")
        {
            return Array.Empty<VaultItem>();
        }

        try
        {
            using var document = JsonDocument.Parse(value);
            if (document.RootElement.ValueKind != JsonValueKind.Array)
            {
                return Array.Empty<VaultItem>();
            }

            var items = new List<VaultItem>();
            foreach (var item in document.RootElement.EnumerateArray())
            {
                if (item.ValueKind != JsonValueKind.Object)
                {
                    continue;
                }

                var id = StringValue(item, "id");
                if (string.IsNullOrWhiteSpace(id))
                {
                    continue;
                }

                // A pending flag is true only for JSON true or the exact string "true", so "TRUE"
                // gives false. Eligibility is false only for JSON false or "false", so a missing
                // field stays eligible.
                items.Add(new VaultItem
                {
                    Id = id,
                    Name = StringValue(item, "name"),
                    Path = StringValue(item, "path"),
                    Status = StringValue(item, "status", "Unconfigured"),
                    SizeBytes = StringValue(item, "sizeBytes", "-"),
                    MountLetter = StringValue(item, "mountLetter", "-"),
                    RecoveryKeySavePending = StringValue(item, "recoveryKeySavePending") == "true",
                    RecoveryPasswordResetPending = StringValue(item, "recoveryPasswordResetPending") == "true",
                    FreeProtectionEligible = StringValue(item, "freeProtectionEligible", "true") != "false",
                    FreeProtectionReason = StringValue(item, "freeProtectionReason", "Eligible")
                });
            }

            return items;
        }
        catch (JsonException)
        {
            return Array.Empty<VaultItem>();
        }
    }

    /// <summary>
    /// Strings come back as-is, numbers as raw JSON text (1024 gives "1024"), booleans as "true" or
    /// "false". Null, object, array or missing properties give the fallback.
    /// </summary>
    private static string StringValue(JsonElement item, string name, string fallback = "")
    {
        return item.TryGetProperty(name, out var value)
            ? value.ValueKind switch
            {
                JsonValueKind.String => value.GetString() ?? fallback,
                JsonValueKind.Number => value.GetRawText(),
                JsonValueKind.True => "true",
                JsonValueKind.False => "false",
                _ => fallback
            }
            : fallback;
    }
}
