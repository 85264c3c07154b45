/*
 * Persists string settings as key=value lines in one text file. Every call rereads the whole file
 * and every change rewrites it, so nothing is cached between calls and keys match
 * case-insensitively.
 */
using System.IO;

namespace SuperWatchDog.UI.Services;

internal sealed class UiSettingsStore(string path)
{
    private readonly string _path = path;

    public string Load(string key, string fallback)
    {
        return LoadAll().TryGetValue(key, out var value) ? value : fallback;
    }

    public bool Contains(string key)
    {
        return LoadAll().ContainsKey(key);
    }

    public void Save(string key, string value)
    {
        var settings = LoadAll();
        settings[key] = value;
        SaveAll(settings);
    }

    /// <summary>
    /// The file is rewritten even when no key matched.
    /// </summary>
    public void RemoveByPrefix(string prefix)
    {
        var settings = LoadAll()
            .Where(item => !item.Key.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            .ToDictionary(item => item.Key, item => item.Value, StringComparer.OrdinalIgnoreCase);
        SaveAll(settings);
    }

    private Dictionary<string, string> LoadAll()
    {
        var settings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (!File.Exists(_path))
        {
            return settings;
        }

        foreach (var line in File.ReadAllLines(_path))
        {
            // Splitting at the first '=' lets values contain '='. Lines with no '=' or with an
            // empty key are skipped, and a later duplicate key overrides an earlier one.
            var separator = line.IndexOf('=');
            if (separator > 0)
            {
                settings[line[..separator]] = line[(separator + 1)..];
            }
        }

        return settings;
    }

    private void SaveAll(IReadOnlyDictionary<string, string> settings)
    {
        // File.WriteAllLines does not create missing folders, so the parent directory is created
        // first.
        var directory = Path.GetDirectoryName(_path);
        if (!string.IsNullOrWhiteSpace(directory))
        {
            Directory.CreateDirectory(directory);
        }

        File.WriteAllLines(_path, settings
            .Select(item => $"{item.Key}={item.Value}"));
    }
}
