using System.Globalization;
using System.Text.Json;

namespace SuperWatchDog.UI.Services;

/// <summary>
/// Looks texts up in the embedded zh-CN and en-US string tables. The setting is "auto", "zh-CN"
/// or "en-US"; "auto" follows the Windows display language.
/// </summary>
public sealed class I18nService
{
    private const string Auto = "auto";
    private const string Chinese = "zh-CN";
    private const string English = "en-US";
    private static readonly Dictionary<string, IReadOnlyDictionary<string, string>> Tables = new(StringComparer.Ordinal);
    private IReadOnlyDictionary<string, string> _strings = new Dictionary<string, string>();

    public I18nService(string cultureSetting)
    {
        SetCulture(cultureSetting);
    }

    public string ConfiguredCultureName { get; private set; } = Auto;

    public string CurrentCultureName { get; private set; } = English;

    public void SetCulture(string cultureName)
    {
        ConfiguredCultureName = NormalizeCultureName(cultureName);
        CurrentCultureName = ConfiguredCultureName != Auto
            ? ConfiguredCultureName
            : CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "zh" ? Chinese : English;
        _strings = LoadTable(CurrentCultureName);
    }

    /// <summary>
    /// Any Chinese name maps to the one Chinese table, any English name to the English one, and
    /// everything else to "auto".
    /// </summary>
    public static string NormalizeCultureName(string cultureName)
    {
        var value = cultureName?.Trim() ?? string.Empty;
        if (value.StartsWith("zh", StringComparison.OrdinalIgnoreCase))
        {
            return Chinese;
        }

        return value.StartsWith("en", StringComparison.OrdinalIgnoreCase) ? English : Auto;
    }

    /// <summary>
    /// A missing text gives the key itself, which callers use to detect that no text exists.
    /// </summary>
    public string GetString(string key) => GetString(key, key);

    public string GetString(string key, string fallback) =>
        _strings.TryGetValue(key, out var text) ? text : fallback;

    public string Format(string key, IReadOnlyDictionary<string, string> values) => Fill(GetString(key), values);

    /// <summary>
    /// The service's own message key wins; without a text for it the service's Chinese fallback
    /// is shown, and without that the key.
    /// </summary>
    public string MessageFromResponse(string messageKey, IReadOnlyDictionary<string, string> messageArgs, string fallbackZhCN)
    {
        if (!string.IsNullOrWhiteSpace(messageKey) && _strings.TryGetValue(messageKey, out var text))
        {
            return Fill(text, messageArgs);
        }

        return string.IsNullOrWhiteSpace(fallbackZhCN) ? messageKey : Fill(fallbackZhCN, messageArgs);
    }

    private static string Fill(string text, IReadOnlyDictionary<string, string>? values)
    {
        foreach (var pair in values ?? new Dictionary<string, string>())
        {
            text = text.Replace("{" + pair.Key + "}", pair.Value, StringComparison.Ordinal);
        }

        return text;
    }

    private static IReadOnlyDictionary<string, string> LoadTable(string cultureName)
    {
        lock (Tables)
        {
            if (!Tables.TryGetValue(cultureName, out var table))
            {
                using var stream = typeof(I18nService).Assembly.GetManifestResourceStream($"SuperWatchDog.UI.Localization.strings.{cultureName}.json");
                table = stream is null
                    ? new Dictionary<string, string>()
                    : JsonSerializer.Deserialize<Dictionary<string, string>>(stream) ?? new Dictionary<string, string>();
                Tables[cultureName] = table;
            }

            return table;
        }
    }
}
