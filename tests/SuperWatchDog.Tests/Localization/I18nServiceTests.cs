/*
 * Covers how I18nService picks its culture and looks up texts, plus how UserFacingErrorFormatter
 * builds an error line. Lookups fall back in a fixed order, the table text, then a supplied
 * fallback, then the key itself, and placeholders in braces are filled by name from a dictionary.
 */
using System.Globalization;
using SuperWatchDog.Shared.Ipc;
using SuperWatchDog.UI.Services;

namespace SuperWatchDog.Tests.Localization;

public sealed class I18nServiceTests
{
    [Theory]
    [InlineData("zh-CN", "zh-CN")]
    [InlineData("zh-TW", "zh-CN")]
    [InlineData("fr-FR", "en-US")]
    public void AutoFollowsTheWindowsDisplayLanguage(string uiCulture, string expected)
    {
        // CurrentUICulture is ambient, so it is restored in finally to keep the change from
        // leaking into other tests.
        var previous = CultureInfo.CurrentUICulture;
        try
        {
            CultureInfo.CurrentUICulture = new CultureInfo(uiCulture);
            // With "auto", zh-TW still resolves to zh-CN and any other language, such as fr-FR, to
            // en-US, while ConfiguredCultureName stays "auto".
            var i18n = new I18nService("auto");

            Assert.Equal("auto", i18n.ConfiguredCultureName);
            Assert.Equal(expected, i18n.CurrentCultureName);
        }
        finally
        {
            CultureInfo.CurrentUICulture = previous;
        }
    }

    [Fact]
    public void SetCultureSwitchesTheTexts()
    {
        var i18n = new I18nService("zh-CN");
        var chinese = i18n.GetString("Status.Title");

        i18n.SetCulture("en-US");

        // The vault page tells English from this one text.
        Assert.Equal("Status", i18n.GetString("Status.Title"));
        Assert.NotEqual(chinese, i18n.GetString("Status.Title"));
        Assert.Equal("en-US", i18n.ConfiguredCultureName);
    }

    [Fact]
    public void MissingTextGivesTheKeyOrTheFallback()
    {
        var i18n = new I18nService("en-US");

        Assert.Equal("No.Such.Key", i18n.GetString("No.Such.Key"));
        Assert.Equal("raw", i18n.GetString("No.Such.Key", "raw"));
        // A missing key comes back unchanged even when arguments are given; a present one has
        // {completed} and {total} filled, giving "3 / 7 files".
        Assert.Equal("No.Such.Key", i18n.Format("No.Such.Key", new Dictionary<string, string> { ["count"] = "3" }));
        Assert.Equal("3 / 7 files", i18n.Format("SuperShred.Progress.FileCount",
            new Dictionary<string, string> { ["completed"] = "3", ["total"] = "7" }));
    }

    [Theory]
    [InlineData("Error.Generic", "服务忙 {code}", "The operation failed (E1).")]
    [InlineData("No.Such.Key", "服务忙 {code}", "服务忙 E1")]
    [InlineData("No.Such.Key", "", "No.Such.Key")]
    public void MessageFromResponseUsesTheKeyThenTheChineseFallbackThenTheKey(string messageKey, string fallbackZhCN, string expected)
    {
        var i18n = new I18nService("en-US");

        // The Chinese fallback is used even under en-US and has {code} filled, so "服务忙 {code}"
        // becomes "服务忙 E1"; an empty fallback leaves the key.
        Assert.Equal(expected, i18n.MessageFromResponse(messageKey, new Dictionary<string, string> { ["code"] = "E1" }, fallbackZhCN));
    }

    [Theory]
    [InlineData("Error.Service.Unavailable", "", "The background service is not available.")]
    [InlineData("No.Such.Key", "服务忙", "服务忙")]
    [InlineData("No.Such.Key", "", "The operation failed (SWD_X).")]
    [InlineData("", "", "The operation failed (SWD_X).")]
    public void UserFacingErrorUsesTheMessageThenTheFallbackThenTheCode(string messageKey, string fallbackZhCN, string expected)
    {
        var response = new IpcResponse { Code = "SWD_X", MessageKey = messageKey, FallbackZhCN = fallbackZhCN };

        // When neither the message key nor the fallback gives text, an empty key included, the
        // code SWD_X is shown inside the generic failure sentence.
        Assert.Equal(expected, UserFacingErrorFormatter.Format(new I18nService("en-US"), response));
    }

    [Theory]
    [InlineData("zh-CN", "zh-CN")]
    [InlineData("zh-Hans", "zh-CN")]
    [InlineData(" en-us ", "en-US")]
    [InlineData("en-GB", "en-US")]
    [InlineData("auto", "auto")]
    [InlineData("fr-FR", "auto")]
    [InlineData("", "auto")]
    [InlineData(null, "auto")]
    public void NormalizeCultureNameMapsToTheThreeSettings(string? input, string expected)
    {
        // Input is trimmed and matched without regard to case, only three values come out, and
        // unknown, empty or null input becomes "auto"; the ! only silences the nullable warning so
        // null can reach the method.
        Assert.Equal(expected, I18nService.NormalizeCultureName(input!));
    }
}
