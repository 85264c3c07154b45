/*
 * Tests UiSettingsStore, which stores key=value lines in a file. Keys match regardless of case,
 * values may contain '=', RemoveByPrefix drops matching keys, and malformed lines are skipped.
 * Separate instances on the same path see each other's saves, so every Save reaches the file.
 */
using SuperWatchDog.UI.Services;

namespace SuperWatchDog.Tests.Views;

public sealed class UiSettingsStoreTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("swd-settings-").FullName;

    public void Dispose() => Directory.Delete(_root, true);

    [Fact]
    public void SavedValuesReadBackWithKeysIgnoringCase()
    {
        var path = Path.Combine(_root, "config", "ui-settings.txt");
        // The config subfolder does not exist yet, so Save has to create it. The next instance
        // then reads this value from the file.
        new UiSettingsStore(path).Save("ui.language", "en-US");
        new UiSettingsStore(path).Save("UI.Theme", "a=b");

        var store = new UiSettingsStore(path);
        Assert.Equal("en-US", store.Load("UI.LANGUAGE", "auto"));
        // "a=b" comes back whole, so a line is split only at its first '='.
        Assert.Equal("a=b", store.Load("ui.theme", ""));
        Assert.Equal("auto", store.Load("ui.missing", "auto"));
    }

    [Fact]
    public void RemoveByPrefixDropsOnlyThoseKeys()
    {
        var store = new UiSettingsStore(Path.Combine(_root, "ui-settings.txt"));
        store.Save("window.left", "1");
        store.Save("Window.top", "2");
        store.Save("ui.language", "zh-CN");

        // The prefix match also ignores case: "WINDOW." removes both "window.left" and
        // "Window.top".
        store.RemoveByPrefix("WINDOW.");

        Assert.False(store.Contains("window.left"));
        Assert.False(store.Contains("window.top"));
        Assert.True(store.Contains("ui.language"));
    }

    [Fact]
    public void LinesWithoutAKeyAreIgnoredAndTheLastDuplicateWins()
    {
        var path = Path.Combine(_root, "ui-settings.txt");
        // "=orphan" has an empty key and "no separator" has no '='. "a=1" and "A=2" name the same
        // key, and the later line wins.
        File.WriteAllLines(path, ["=orphan", "no separator", "a=1", "A=2"]);

        var store = new UiSettingsStore(path);
        Assert.Equal("2", store.Load("a", ""));
        Assert.False(store.Contains("no separator"));
        Assert.False(store.Contains(""));
    }
}
