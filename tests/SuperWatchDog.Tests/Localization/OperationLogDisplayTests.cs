/*
 * Writes entries through LocalOperationLog into a temporary SWD_UI_DATA_ROOT and checks that
 * OperationLogDisplayFormatter turns each into a localized title, detail and meta line. xUnit
 * builds a new instance for each test, so every test starts from an empty root that the
 * constructor sets and Dispose deletes.
 */
using SuperWatchDog.UI.Services;

namespace SuperWatchDog.Tests.Localization;

/// <summary>
/// The log lives under SWD_UI_DATA_ROOT, a process-wide setting.
/// </summary>
[Collection(EnvironmentCollection.Name)]
public sealed class OperationLogDisplayTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("swd-log-").FullName;

    public OperationLogDisplayTests()
    {
        Environment.SetEnvironmentVariable("SWD_UI_DATA_ROOT", _root);
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("SWD_UI_DATA_ROOT", null);
        Directory.Delete(_root, true);
    }

    private static LocalOperationLogEntry OnlyEntry() =>
        Assert.Single(LocalOperationLog.Query(new LocalOperationLogQuery(DateTime.Today, string.Empty, 0, 20)).Items);

    [Theory]
    [InlineData("en-US", "Protection triggered", "Protection was triggered: USB device removed. (code SWD_TEST)", "App · Actions")]
    [InlineData("zh-CN", "触发保护", "已触发保护：USB 设备拔出。 （代码 SWD_TEST）", "应用 · 保护动作")]
    public void LoggedEventReadsAsALocalizedLine(string culture, string title, string detail, string meta)
    {
        // The trigger name is localized before logging and stored as an argument, while the title
        // and detail keys are resolved only when displayed; under en-US that gives "Protection
        // triggered" and a detail sentence ending in "(code SWD_TEST)".
        var i18n = new I18nService(culture);
        // Logged the way MainWindow logs a pending protection trigger.
        LocalOperationLog.AppendEvent(
            "Policy",
            "Logs.Event.PendingProtectionTriggered",
            "Logs.EventDetail.PendingProtectionTriggered",
            new Dictionary<string, string> { ["trigger"] = i18n.GetString("Logs.Trigger.Usb") },
            level: "Warning",
            code: "SWD_TEST");

        var entry = OnlyEntry();
        var display = OperationLogDisplayFormatter.Create(entry, i18n.GetString);

        Assert.Equal(title, display.Title);
        Assert.Equal(detail, display.Detail);
        // Meta puts the time with seconds before the localized meta text; the single line uses
        // hours and minutes only, followed by "title: detail".
        Assert.Equal($"{entry.Timestamp:HH:mm:ss} · {meta}", display.Meta);
        Assert.Equal($"{entry.Timestamp:HH:mm} {title}: {detail}", OperationLogDisplayFormatter.CreateSingleLine(entry, i18n.GetString));
    }

    [Fact]
    public void LegacyIpcLineNamesTheCommandInWords()
    {
        // A plain message in the older form, with no keys, is still parsed: command=OpenVault
        // becomes "open the vault" in the detail.
        LocalOperationLog.Append("Vault", "IPC operation started command=OpenVault");

        var display = OperationLogDisplayFormatter.Create(OnlyEntry(), new I18nService("en-US").GetString);

        Assert.Equal("Background task started", display.Title);
        Assert.Equal("Started: open the vault.", display.Detail);
    }
}
