using System.Text.Json;
using ClassicUO.Network;

namespace ClassicUO.Utility.Localization;

/// <summary>
/// The client's own texts in the session's language (en, tr, ru), read once from
/// client-locale.json beside the client: {language: {group: {name: text}}}, where group "texts"
/// holds the client's English source texts.
/// </summary>
internal static class ClientLocale
{
    private static readonly string[] Languages = ["en", "tr", "ru"];
    private static readonly Lazy<Dictionary<string, Dictionary<string, Dictionary<string, string>>>> Catalog = new(() =>
    {
        string path = Path.Combine(AppContext.BaseDirectory, "client-locale.json");
        return File.Exists(path) ? JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, Dictionary<string, string>>>>(File.ReadAllText(path))! : [];
    });

    internal static bool IsSupported(string locale) => Languages.Contains(locale);

    /// <summary>The source text in the session's language; the English source when none is listed.</summary>
    internal static string Text(string source) => Native("texts", source) ?? source;

    /// <summary>The named text of a group in the session's language, or null.</summary>
    internal static string? Native(string group, string name) =>
        Catalog.Value.TryGetValue(PlatformSession.Current?.Locale ?? "en", out var groups) && groups.TryGetValue(group, out var texts) && texts.TryGetValue(name, out var text) ? text : null;
}
