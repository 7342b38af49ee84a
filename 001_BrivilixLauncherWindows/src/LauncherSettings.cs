/*
 * Keeps the launcher's display language in launcher.json, under a directory taken from
 * BRIVILIX_DATA_DIRECTORY or else the local application data folder. Load returns defaults on any
 * read, access or parse error, and Save writes a temporary file and then moves it over the target.
 */
using System.Text.Json;

namespace Brivilix.Launcher.Windows;

internal sealed record LauncherSettings(string DisplayLanguage = "tr")
{
    internal static readonly string DataDirectory = Path.GetFullPath(Environment.GetEnvironmentVariable("BRIVILIX_DATA_DIRECTORY")
        ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Brivilix", "Desktop"));

    internal static LauncherSettings Load()
    {
        try
        {
            var saved = JsonSerializer.Deserialize<LauncherSettings>(File.ReadAllText(Path.Combine(DataDirectory, "launcher.json")));
            // A language code missing from LauncherLocale.Names is handled like a broken file, so
            // the default "tr" record is returned.
            if (saved is not null && LauncherLocale.Names.ContainsKey(saved.DisplayLanguage)) return saved;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException) { }
        return new();
    }

    internal void Save()
    {
        Directory.CreateDirectory(DataDirectory);
        var target = Path.Combine(DataDirectory, "launcher.json");
        var temporary = target + ".tmp-" + Guid.NewGuid().ToString("N");
        try
        {
            File.WriteAllText(temporary, JsonSerializer.Serialize(this));
            // The move replaces an existing launcher.json, so readers see either the old file or
            // the complete new one.
            File.Move(temporary, target, true);
        }
        finally
        {
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }
}
