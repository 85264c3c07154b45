/*
 * Loads the en-US and zh-CN string tables embedded in the UI assembly and checks that they hold
 * the same keys with the same placeholders. It then scans every .cs file under the UI's src folder
 * for literal keys that the English table lacks.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using SuperWatchDog.UI.Services;

namespace SuperWatchDog.Tests.Localization;

public sealed class StringTableTests
{
    // A key passed literally as the first argument of a text lookup, e.g. Text("Vault.Title") or
    // _i18n.GetString("App.Title", "SuperWatchDog").
    private static readonly Regex LiteralKey = new(
        @"(?<!\w)(?:Text|text|_text|m_text|GetString|Format)\(\s*""([A-Z][A-Za-z0-9]*(?:\.[A-Za-z0-9]+)+)""\s*[,)]");

    [Fact]
    public void BothTablesHoldTheSameKeysAndEveryKeyTheSourcePasses()
    {
        var english = Table("en-US");
        var chinese = Table("zh-CN");
        Assert.Equal(english.Keys.Order(StringComparer.Ordinal), chinese.Keys.Order(StringComparer.Ordinal));
        foreach (var (key, text) in english)
        {
            // Callers fill placeholders by name or position, so both languages need the same ones.
            Assert.True(Placeholders(text).SetEquals(Placeholders(chinese[key])), key);
        }

        var sources = Directory.EnumerateFiles(Path.Combine(RepositoryRoot(), "003_SuperWatchDogUI", "src"), "*.cs", SearchOption.AllDirectories);
        var used = sources.SelectMany(file => LiteralKey.Matches(File.ReadAllText(file)).Select(match => match.Groups[1].Value)).ToHashSet();
        // NotEmpty keeps a wrong path or broken pattern from passing with nothing scanned; missing
        // keys are sorted so a failure lists them in a stable order.
        Assert.NotEmpty(used);
        Assert.Empty(used.Where(key => !english.ContainsKey(key)).Order());
    }

    private static Dictionary<string, string> Table(string culture)
    {
        using var stream = typeof(I18nService).Assembly.GetManifestResourceStream($"SuperWatchDog.UI.Localization.strings.{culture}.json");
        Assert.NotNull(stream);
        return JsonSerializer.Deserialize<Dictionary<string, string>>(stream)!;
    }

    private static HashSet<string> Placeholders(string text) =>
        Regex.Matches(text, @"\{[^}]*\}").Select(match => match.Value).ToHashSet();

    private static string RepositoryRoot()
    {
        var directory = new DirectoryInfo(AppContext.BaseDirectory);
        // Walks up from the test output folder until SuperWatchDog.slnx appears, throwing once it
        // runs out of parent folders.
        while (!File.Exists(Path.Combine(directory.FullName, "SuperWatchDog.slnx")))
        {
            directory = directory.Parent ?? throw new DirectoryNotFoundException("SuperWatchDog.slnx");
        }

        return directory.FullName;
    }
}
