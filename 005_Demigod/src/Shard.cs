/*
 * Holds the shard's fixed names and client settings and resolves its server and API endpoints.
 * Each endpoint takes its value from launcher-config.json in AppContext.BaseDirectory when that
 * file has one, and otherwise uses its built-in default. The file is read once, on the first
 * lookup, during static initialisation of the endpoint fields.
 */
using System;
using System.IO;
using System.Text.Json;

namespace Demigod;

public static class Shard
{
    public const string Name = "Demigod";
    public const string Subtitle = "FREESHARD";
    public const string AppDataFolder = "Demigod";
    public const string ShortcutName = "Demigod.lnk";
    public const bool SharedClassicUoSettings = true;

    // Public endpoints (override by editing the file named launcher-config.json
    // in the same folder as Demigod.exe - no rebuild required).
    private const string DefaultHost = "play.freeshard.example";
    private const string DefaultPort = "4593";
    private const string DefaultApiBase = "https://freeshard.example/api/";

    /// <summary>
    /// Cached root of the config file. It stays null when the file is missing or fails to parse,
    /// and the loaded flag prevents any re-read.
    /// </summary>
    private static JsonElement? _config;
    private static bool _configLoaded;
    private static string Endpoint(string name, string fallback)
    {
        if (!_configLoaded)
        {
            _configLoaded = true;
            try
            {
                var configPath = Path.Combine(AppContext.BaseDirectory, "launcher-config.json");
                if (File.Exists(configPath))
                    using (var document = JsonDocument.Parse(File.ReadAllText(configPath)))
                        _config = document.RootElement.Clone();
            }
            catch { _config = null; }
        }
        if (_config is { ValueKind: JsonValueKind.Object } config
            && config.TryGetProperty(name, out var value))
        {
            // Numbers come back as raw text, so "port": 2593 gives "2593". Blank strings, other
            // value kinds and a non-object root fall back to the default.
            string? text = value.ValueKind == JsonValueKind.Number ? value.GetRawText()
                         : value.ValueKind == JsonValueKind.String ? value.GetString()
                         : null;
            if (!string.IsNullOrWhiteSpace(text)) return text;
        }
        return fallback;
    }
    /// <summary>
    /// These initialisers run in this order at type initialisation, so the first one loads the
    /// config file for all the rest.
    /// </summary>
    public static readonly string Host = Endpoint("host", DefaultHost);
    public static readonly string Port = Endpoint("port", DefaultPort);
    public static readonly string AccountApi = Endpoint("accountApi", DefaultApiBase + "account.php");
    public static readonly string LauncherLoginApi = Endpoint("launcherLoginApi", DefaultApiBase + "launcher-login");
    public static readonly string TokenStatusApi = Endpoint("tokenStatusApi", DefaultApiBase + "token-status");

    public const string Encryption = "0";
    public const string ClientVersion = "7.0.20.0";
    public const int TokenSeconds = 300;
}
