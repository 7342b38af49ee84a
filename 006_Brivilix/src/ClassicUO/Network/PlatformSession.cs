/*
 * Holds the launch data that the launcher writes to standard input, plus the small cross-thread
 * state the platform socket needs. ReadFromLauncher reads the data, Parse checks each field
 * strictly and throws InvalidDataException on a mismatch, and the result is stored in Current.
 * Apply then copies it into the client Settings. Socket code queues callbacks with Post, which run
 * on whichever thread calls ProcessEvents; it numbers connections with RegisterConnection and
 * records a lost game connection with MarkEnded.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;
using ClassicUO.Configuration;
using ClassicUO.Utility.Localization;

// Launch-only session data handed over by the launcher.
namespace ClassicUO.Network;

internal sealed class PlatformSession
{
    private readonly ConcurrentQueue<Action> _events = new();
    private int _connections;

    internal static PlatformSession? Current
    {
        get;
        private set;
    }
    internal Uri Origin
    {
        get;
        private set;
    } = null!;
    internal Uri TransportUri
    {
        get;
        private set;
    } = null!;
    internal string CookieHeader
    {
        get;
        private set;
    } = null!;
    internal byte[] TransportKey
    {
        get;
        private set;
    } = null!;
    internal string UoDirectory
    {
        get;
        private set;
    } = null!;
    internal string ClientVersion
    {
        get;
        private set;
    } = null!;
    internal Guid GameSessionId
    {
        get;
        private set;
    }

    internal string GameAccount
    {
        get;
        private set;
    } = null!;

    internal string Locale
    {
        get;
        private set;
    } = null!;

    internal string? MacroUserId
    {
        get;
        private set;
    }

    internal string? MacroShardId
    {
        get;
        private set;
    }

    internal string? MacroCsrf
    {
        get;
        private set;
    }

    internal bool ConnectionEnded
    {
        get;
        private set;
    }

    internal int RegisterConnection()
    {
        // The increment is atomic, so concurrent sockets get distinct numbers; the platform socket
        // treats any value above 1 as a game-phase connection.
        return Interlocked.Increment(ref _connections);
    }

    internal void Post(Action action)
    {
        _events.Enqueue(action);
    }

    internal void MarkEnded()
    {
        ConnectionEnded = true;
    }

    internal void ProcessEvents()
    {
        // Drains the queue until it is empty, including actions added while it drains.
        while (_events.TryDequeue(out Action? action))
        {
            action();
        }
    }

    internal static void ReadFromLauncher(string[] args)
    {
        if (!args.Contains("-platform-stdin", StringComparer.Ordinal))
        {
            return;
        }

        // The buffer is one char larger than the accepted maximum. Filling it completely means the
        // input is at least 16,385 chars, which is rejected; up to 16,384 chars are accepted.
        char[] data = new char[16_385];
        int read = Console.In.ReadBlock(data, 0, data.Length);

        if (read == data.Length)
        {
            throw new InvalidDataException("Platform launch data is too large.");
        }

        Current = Parse(new string(data, 0, read));
    }

    internal static PlatformSession Parse(string json)
    {
        using JsonDocument document = JsonDocument.Parse(json);
        JsonElement root = document.RootElement;
        // Reads a required string field; a missing property throws KeyNotFoundException, not
        // InvalidDataException.
        string value(string name)
        {
            return root.GetProperty(name).GetString()!;
        }

        Uri origin = new(value("origin"), UriKind.Absolute);
        Uri transport = new(value("transportUrl"), UriKind.Absolute);

        if (origin.Scheme != "https" || origin.AbsolutePath != "/" || origin.UserInfo.Length != 0 || origin.Query.Length != 0 || origin.Fragment.Length != 0 ||
            transport.Scheme != "wss" || transport.Authority != origin.Authority || transport.UserInfo.Length != 0 || transport.Query.Length != 0 || transport.Fragment.Length != 0 ||
            !Regex.IsMatch(transport.AbsolutePath, "^/game/ws:[0-9]{1,5}$"))
        {
            throw new InvalidDataException("Invalid platform transport origin.");
        }

        ushort port;

        // The regex allows up to 99999, so the parse is what rejects values above 65535; 0 is
        // refused as well.
        if (!ushort.TryParse(transport.AbsolutePath["/game/ws:".Length..], out port) || port == 0)
        {
            throw new InvalidDataException("Invalid platform shard port.");
        }

        string cookie = value("cookie");
        string[] cookies = cookie.Split(';', StringSplitOptions.TrimEntries);

        // The header must hold exactly two cookies, one of each name, each with a 43-character
        // token, in either order.
        if (cookies.Length != 2 || cookies.Count(item => Regex.IsMatch(item, "^__Host-gp_session=[A-Za-z0-9_-]{43}$")) != 1 || cookies.Count(item => Regex.IsMatch(item, "^__Host-gp_game=[A-Za-z0-9_-]{43}$")) != 1)
        {
            throw new InvalidDataException("Invalid platform session cookies.");
        }

        string keyValue = value("transportKey");

        if (!Regex.IsMatch(keyValue, "^[A-Za-z0-9_-]{22}$"))
        {
            throw new InvalidDataException("Invalid platform transport key.");
        }

        // 22 base64url characters plus "==" padding make 24 base64 characters, which decode to 16
        // bytes.
        byte[] key = Convert.FromBase64String(keyValue.Replace('-', '+').Replace('_', '/') + "==");
        if (key.Length != 16)
        {
            throw new InvalidDataException("Invalid platform transport key.");
        }

        string clientVersion = value("clientVersion");

        // Four dot-separated groups of 1-3 digits, for example 7.0.15.1.
        if (!Regex.IsMatch(clientVersion, "^[0-9]{1,3}(\\.[0-9]{1,3}){3}$"))
        {
            throw new InvalidDataException("Invalid platform client version.");
        }

        string gameAccount = value("gameAccount");

        // A letter followed by at most 28 letters, digits or underscores, so no more than 29
        // characters.
        if (!Regex.IsMatch(gameAccount, "^[A-Za-z][A-Za-z0-9_]{0,28}$"))
        {
            throw new InvalidDataException("Invalid platform account.");
        }

        // Defaults to "en" when absent; either way, the value must be a supported locale.
        string locale = root.TryGetProperty("locale", out JsonElement language) ? language.GetString()! : "en";
        if (!ClientLocale.IsSupported(locale))
        {
            throw new InvalidDataException("Invalid display language.");
        }

        // Optional macro fields control cloud synchronization state.
        string? macroUserId = null;
        string? shardId = null;
        string? csrf = null;

        if (root.TryGetProperty("macroSync", out JsonElement macro))
        {
            // Any invalid part of macroSync fails the whole parse. If macroSync is absent, all
            // three macro fields stay null, and PlatformMacros.Enter then returns without starting
            // sync.
            if (macro.GetProperty("version").GetInt32() != 1 ||
                !Guid.TryParse(macro.GetProperty("userId").GetString(), out Guid userId) ||
                !Regex.IsMatch(macro.GetProperty("shardId").GetString() ?? string.Empty, "^[a-z0-9][a-z0-9_-]{0,63}$") ||
                !Regex.IsMatch(macro.GetProperty("csrf").GetString() ?? string.Empty, "^[A-Za-z0-9_-]{43}$"))
            {
                throw new InvalidDataException("Invalid macro synchronization context.");
            }

            // Stored in Guid's default lowercase hyphenated form, however the launcher wrote it.
            macroUserId = userId.ToString();
            shardId = macro.GetProperty("shardId").GetString();
            csrf = macro.GetProperty("csrf").GetString();
        }

        return new PlatformSession
        {MacroUserId = macroUserId, MacroShardId = shardId, MacroCsrf = csrf, Origin = origin, TransportUri = transport, CookieHeader = cookie, TransportKey = key, UoDirectory = Path.GetFullPath(value("uoDirectory")), ClientVersion = clientVersion, GameSessionId = Guid.Parse(value("gameSessionId")), GameAccount = gameAccount, Locale = locale};
    }

    internal void Apply(Settings settings)
    {
        settings.Username = string.Empty;
        settings.Password = string.Empty;
        settings.IP = Origin.GetLeftPart(UriPartial.Authority).Replace("https://", "wss://") + "/game/ws";
        settings.Port = ushort.Parse(TransportUri.AbsolutePath["/game/ws:".Length..]);
        settings.UltimaOnlineDirectory = UoDirectory;
        settings.ClientVersion = ClientVersion;
        settings.IgnoreRelayIp = true;
        settings.AutoLogin = false;
        settings.Reconnect = false;
        settings.SaveAccount = false;
        settings.Encryption = 0;
        settings.Plugins = [];
        settings.DisplayLanguage = Locale;
    }
}

// Optional startup diagnostics.
internal static class PlatformStartupProbe
{
    /// <summary>
    /// Path prefix for diagnostic marker files; when it is unset or empty, no markers are written.
    /// </summary>
    private static readonly string? Report = Environment.GetEnvironmentVariable("CLASSICUO_PLATFORM_PROBE");
    private static readonly bool DialogPreview = Environment.GetEnvironmentVariable("CLASSICUO_DIALOG_PREVIEW") == "1";
    /// <summary>
    /// The offline preview also needs the dialog preview flag to be on.
    /// </summary>
    private static readonly bool OfflinePreview = Environment.GetEnvironmentVariable("CLASSICUO_DIALOG_PREVIEW_OFFLINE") == "1" && DialogPreview;
    private static int _frames;
    private static bool _captured;
    private static bool _dialogPreviewAdded;
    private static ClassicUO.Game.UI.Controls.Label? _previewSkill;

    internal static void Disconnected()
    {
        // Writes nothing unless _captured is true and a report path is set. Write failures are
        // swallowed, so diagnostics never interrupt a disconnect.
        if (!_captured || string.IsNullOrEmpty(Report))
        {
            return;
        }

        try
        {
            File.WriteAllText(Report + ".disconnected", "Gateway connection closed.\n");
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }
}
