using System.Globalization;
using System.Text.RegularExpressions;

namespace SuperWatchDog.UI;

/// <summary>
/// Decodes the occasional process/service display name that Windows exposes with
/// literal UTF-16 escape text instead of the represented Unicode character.
/// </summary>
public static class UnicodeEscapeTextHelper
{
    private static readonly Regex UnicodeEscapeRegex = new(
        @"\\u([0-9a-fA-F]{4})",
        RegexOptions.Compiled
    );

    /// <summary>
    /// Null or empty input gives an empty string. Each match yields one UTF-16 char, so four digits
    /// cannot overflow the cast.
    /// </summary>
    public static string CleanDisplayText(string? value)
        => string.IsNullOrEmpty(value)
            ? string.Empty
            : UnicodeEscapeRegex.Replace(
                value,
                match => ((char)int.Parse(
                    match.Groups[1].Value,
                    NumberStyles.HexNumber,
                    CultureInfo.InvariantCulture
                )).ToString()
            );
}
