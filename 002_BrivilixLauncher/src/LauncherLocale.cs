/*
 * Loads launcher text for each supported language from two JSON files per language. The first is
 * Locales/<lang>.json, which has a "version" and a "launcher" object. The second is
 * LauncherLocales/<lang>.json, whose entries override keys that appear in both. Any missing file
 * or property makes construction throw.
 */
using System.Text.Json;

namespace Brivilix.Launcher;

public sealed class LauncherLocale
{
    public static readonly IReadOnlyDictionary<string, string> Names = new Dictionary<string, string> { ["en"] = "English", ["tr"] = "Türkçe", ["ru"] = "Русский" };
    private readonly Dictionary<string, Dictionary<string, string>> _messages = [];
    private readonly Dictionary<string, string> _versions = [];

    public LauncherLocale(string directory)
    {
        foreach (var language in Names.Keys)
        {
            using var document = JsonDocument.Parse(File.ReadAllText(Path.Combine(directory, "Locales", language + ".json")));
            _versions[language] = document.RootElement.GetProperty("version").GetString() ?? throw new InvalidDataException("Missing catalog version.");
            var messages = JsonSerializer.Deserialize<Dictionary<string, string>>(document.RootElement.GetProperty("launcher"))!;
            foreach (var (key, value) in JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(Path.Combine(directory, "LauncherLocales", language + ".json")))!) messages[key] = value;
            _messages[language] = messages;
        }
    }
    public string Version(string language) => _versions[language];
    /// <summary>
    /// A missing key returns the key itself, but an unknown language throws.
    /// </summary>
    public string Text(string key, string language) => _messages[language].GetValueOrDefault(key, key);
}
