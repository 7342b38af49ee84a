/*
 * Keeps a signed-in session with a web platform and turns it into launch data for the game client.
 * Every call goes through RequestAsync, which sends JSON, caps the time and size of each reply,
 * and picks up a CSRF token from any reply that carries one. Sign-in and registration fill Account
 * through the session endpoint, and the account methods then require both Account and that token.
 * PrepareLaunchAsync checks the catalog, downloads assets, opens a game session, checks its
 * configuration, and packs it with the session cookies into a JSON blob of at most 16 KiB.
 * LogoutAsync clears the token, the account and the cookies.
 */
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Brivilix.Launcher;

public sealed record PlatformAccount(Guid Id, string Username, string Email, string GameAccount, bool MfaEnabled);
public sealed record MfaEnrollment(string Secret, byte[] Qr);

public sealed class PlatformApi : IDisposable
{
    /// <summary>
    /// Web defaults read and write camelCase names case-insensitively, so the manifest and the
    /// launch keys use the server's casing.
    /// </summary>
    static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    readonly HttpClient _http;
    readonly CookieContainer _cookies;
    /// <summary>
    /// Empty means no session token has been received yet. RequireAccount and RefreshAccountAsync
    /// treat an empty token as signed out.
    /// </summary>
    string _csrf = "";

    public string Locale { get; }
    public PlatformAccount? Account { get; private set; }

    /// <summary>
    /// The locale must be a key of LauncherLocale.Names, because it is sent on every request and
    /// used as an asset folder name.
    /// </summary>
    public PlatformApi(string locale, HttpMessageHandler? handler = null, CookieContainer? cookies = null)
    {
        if (!LauncherLocale.Names.ContainsKey(locale)) throw new ArgumentException("Invalid display language.", nameof(locale));
        Locale = locale;
        _cookies = cookies ?? new CookieContainer();
        // Redirects are turned off, so a 3xx reply reaches RequestAsync and is rejected there.
        // CookieHeader reads _cookies, so a handler passed in must store its cookies in that same
        // container for launches to work.
        handler ??= new HttpClientHandler { AllowAutoRedirect = false, CookieContainer = _cookies, UseCookies = true, UseDefaultCredentials = false };
        _http = new HttpClient(handler) { BaseAddress = LauncherEnvironment.Origin, Timeout = TimeSpan.FromSeconds(20) };
    }

    /// <summary>
    /// A null body means GET and any other body means POST. The reply must be JSON on success and
    /// on error alike, because it is parsed before the status is checked.
    /// </summary>
    async Task<JsonElement> RequestAsync(string path, object? body = null, CancellationToken cancellation = default)
    {
        // The linked source ends each call after 20 seconds even when the caller's token never
        // fires. Cancelling the caller's token still ends it sooner.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        deadline.CancelAfter(TimeSpan.FromSeconds(20));
        cancellation = deadline.Token;
        // The path is resolved against Origin and must stay on that host and port with no user
        // info. An absolute URL or a path starting with "//other.host" fails here.
        var uri = new Uri(LauncherEnvironment.Origin, path);
        if (uri.GetLeftPart(UriPartial.Authority) != LauncherEnvironment.Origin.GetLeftPart(UriPartial.Authority) || uri.UserInfo.Length != 0)
            throw new InvalidDataException("Invalid platform address.");
        using var request = new HttpRequestMessage(body is null ? HttpMethod.Get : HttpMethod.Post, uri);
        request.Headers.Add("X-Display-Language", Locale);
        if (body is not null)
        {
            request.Content = JsonContent.Create(body);
            // POSTs carry the Origin header and, once known, the CSRF token. GETs carry neither.
            request.Headers.Add("Origin", LauncherEnvironment.Origin.GetLeftPart(UriPartial.Authority));
            if (_csrf.Length > 0) request.Headers.Add("X-CSRF-Token", _csrf);
        }
        // ResponseHeadersRead lets the loop below count bytes as they arrive instead of buffering
        // the whole body first.
        using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellation);
        if ((int)response.StatusCode is >= 300 and < 400) throw new PlatformException("Sunucudan geçerli bir yanıt alınamadı.", response.StatusCode);
        using var input = await response.Content.ReadAsStreamAsync(cancellation);
        using var bytes = new MemoryStream();
        var buffer = new byte[81920];
        int read;
        while ((read = await input.ReadAsync(buffer, cancellation)) > 0)
        {
            // The size is checked before each write, so the buffer never grows past 8 MiB. A 9 MiB
            // body throws after about 8 MiB has been read.
            if (bytes.Length + read > 8 * 1024 * 1024) throw new PlatformException("Sunucudan geçerli bir yanıt alınamadı.");
            bytes.Write(buffer, 0, read);
        }
        using var document = JsonDocument.Parse(bytes.ToArray());
        var root = document.RootElement;
        // On failure, the server's "error" string becomes the message when it is a string, and the
        // HTTP status is kept.
        if (!response.IsSuccessStatusCode)
        {
            throw new PlatformException(
                root.TryGetProperty("error", out var error) && error.ValueKind == JsonValueKind.String
                    ? error.GetString()!
                    : "İşlem tamamlanamadı.",
                response.StatusCode);
        }
        // Any successful reply may rotate the token. It must be exactly 43 characters of letters,
        // digits, "_" or "-", or the call fails and the old token stays.
        if (root.TryGetProperty("csrf", out var csrf))
        {
            var token = csrf.GetString() ?? "";
            if (!Regex.IsMatch(token, "\\A[A-Za-z0-9_-]{43}\\z")) throw new PlatformException("Web oturumu doğrulanamadı.");
            _csrf = token;
        }
        // Clone copies the element out, because the document is disposed when the method returns.
        return root.Clone();
    }

    public async Task<PlatformAccount> SignInAsync(string identity, string password, string code, CancellationToken cancellation = default)
    {
        // Only the identity is trimmed, so the password and code are sent exactly as typed.
        await RequestAsync("api/login", new { identity = identity.Trim(), password, code, locale = Locale }, cancellation);
        return await RefreshAccountAsync(cancellation);
    }

    public async Task<PlatformAccount> RegisterAsync(string username, string email, string password, CancellationToken cancellation = default)
    {
        await RequestAsync("api/register", new { username, email, password, locale = Locale }, cancellation);
        return await RefreshAccountAsync(cancellation);
    }

    /// <summary>
    /// The session GET both returns the user and may issue the CSRF token that later POSTs need.
    /// </summary>
    public async Task<PlatformAccount> RefreshAccountAsync(CancellationToken cancellation = default)
    {
        var root = await RequestAsync("api/session", cancellation: cancellation);
        // An empty token or a missing or non-GUID user id counts as not signed in, and is reported
        // as Unauthorized.
        if (_csrf.Length == 0 || !root.TryGetProperty("user", out var user) || !Guid.TryParse(user.GetProperty("id").GetString(), out var id))
            throw new PlatformException("Web oturumu doğrulanamadı.", HttpStatusCode.Unauthorized);
        Account = new PlatformAccount(id,
            RequiredString(user, "username"), RequiredString(user, "email"), RequiredString(user, "gameAccount"),
            user.GetProperty("mfaEnabled").GetBoolean());
        return Account;
    }

    public async Task ChangePasswordAsync(string currentPassword, string password, string code, CancellationToken cancellation = default)
    {
        RequireAccount();
        await RequestAsync("api/password", new { currentPassword, password, code }, cancellation);
        // The account is fetched again after the change, which also picks up any token the server
        // rotated.
        await RefreshAccountAsync(cancellation);
    }

    public async Task<MfaEnrollment> SetupMfaAsync(string password, CancellationToken cancellation = default)
    {
        RequireAccount();
        var root = await RequestAsync("api/mfa/setup", new { password }, cancellation);
        var qr = RequiredString(root, "qr");
        if (!qr.StartsWith("data:image/png;base64,", StringComparison.Ordinal))
            throw new PlatformException("Sunucudan geçerli bir yanıt alınamadı.");
        // The data-URL prefix is stripped before decoding, and an invalid base64 string throws a
        // FormatException from Convert.
        var png = Convert.FromBase64String(qr["data:image/png;base64,".Length..]);
        // The decoded bytes must start with the eight-byte PNG file signature, so the caller
        // always gets image bytes.
        if (png.Length < 8 || !png.AsSpan(0, 8).SequenceEqual(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }))
            throw new PlatformException("Sunucudan geçerli bir yanıt alınamadı.");
        return new MfaEnrollment(RequiredString(root, "secret"), png);
    }

    public async Task<string[]> EnableMfaAsync(string code, CancellationToken cancellation = default)
    {
        RequireAccount();
        var root = await RequestAsync("api/mfa/enable", new { code }, cancellation);
        // Recovery codes must be a non-empty array with no null or empty entries.
        var codes = JsonSerializer.Deserialize<string[]>(root.GetProperty("recoveryCodes"));
        if (codes is null || codes.Length == 0 || codes.Any(string.IsNullOrEmpty)) throw new PlatformException("Sunucudan geçerli bir yanıt alınamadı.");
        // The MFA flag is flipped locally without a new session fetch, and the other account
        // fields are kept.
        Account = Account! with { MfaEnabled = true };
        return codes;
    }

    public async Task DisableMfaAsync(string password, string code, CancellationToken cancellation = default)
    {
        RequireAccount();
        await RequestAsync("api/mfa/disable", new { password, code }, cancellation);
        Account = Account! with { MfaEnabled = false };
    }

    public async Task<byte[]> PrepareLaunchAsync(string rootDirectory, string catalogVersion,
        AssetDownloader downloader, IProgress<string>? progress = null, CancellationToken cancellation = default)
    {
        var account = RequireAccount();
        // The prepareOnly call comes before the manifest fetch and the asset download. A game
        // session is opened only by the second play call, after assets are ready.
        await RequestAsync("api/play", new { locale = Locale, prepareOnly = true }, cancellation);
        var payload = await RequestAsync("local/mobile-assets?locale=" + Locale, cancellation: cancellation);
        var manifest = JsonSerializer.Deserialize<DesktopManifest>(payload, JsonOptions)
            ?? throw new InvalidDataException("Invalid manifest.");
        // The manifest must match both the locale and the catalog version the app was built with,
        // otherwise the user is told to update.
        if (manifest.Locale != Locale || manifest.LocaleVersion != catalogVersion) throw CatalogChanged();
        var assets = Path.Combine(rootDirectory, "Assets");
        // Assets for the current locale go under Assets/<locale>. The folders of every other known
        // locale are passed alongside.
        var prepared = await downloader.PrepareAsync(
            manifest,
            Path.Combine(assets, Locale),
            LauncherLocale.Names.Keys.Where(language => language != Locale).Select(language => Path.Combine(assets, language)),
            progress,
            cancellation);
        var root = await RequestAsync("api/play", new { locale = Locale }, cancellation);
        var gameId = RequiredString(root, "id");
        if (!Guid.TryParse(gameId, out _)) throw new PlatformException("Oyun oturumu açılamadı.");
        var mobile = await RequestAsync("local/mobile-config", cancellation: cancellation);
        // The config must name the same game session and locale, and report shard encryption as 0.
        if (RequiredString(mobile, "gameSessionId") != gameId || RequiredString(mobile, "locale") != Locale ||
            mobile.GetProperty("shard").GetProperty("encryption").GetInt32() != 0)
            throw new PlatformException("Sunucu masaüstü bağlantı yapılandırmasını sağlamadı.");
        // The manifest inside the config is compared by structure with the one used for the
        // download. Assets prepared earlier therefore belong to this session.
        if (RequiredString(mobile, "localeVersion") != catalogVersion ||
            !JsonNode.DeepEquals(
                JsonNode.Parse(payload.GetRawText()),
                JsonNode.Parse(mobile.GetProperty("manifest").GetRawText())))
            throw CatalogChanged();
        var transport = mobile.GetProperty("transport");
        var transportUrl = RequiredString(transport, "url");
        var transportKey = RequiredString(transport, "key");
        var version = RequiredString(mobile.GetProperty("shard"), "clientVersion");
        var origin = LauncherEnvironment.Origin;
        if (!Uri.TryCreate(transportUrl, UriKind.Absolute, out var parsed) || parsed.Scheme != "wss" ||
            parsed.Authority != origin.Authority || parsed.UserInfo.Length != 0 ||
            parsed.Query.Length != 0 || parsed.Fragment.Length != 0 ||
            !Regex.IsMatch(parsed.AbsolutePath, "\\A/game/ws:[0-9]{1,5}\\z") ||
            !ushort.TryParse(parsed.AbsolutePath[9..], out var port) || port == 0 ||
            !Regex.IsMatch(transportKey, "\\A[A-Za-z0-9_-]{22}\\z") ||
            !Regex.IsMatch(version, "\\A[0-9]{1,3}(\\.[0-9]{1,3}){3}\\z") ||
            !Regex.IsMatch(account.GameAccount, "\\A[A-Za-z][A-Za-z0-9_]{0,28}\\z"))
            throw new PlatformException("Sunucu masaüstü bağlantı yapılandırmasını sağlamadı.");
        // Each cookie must occur exactly once for the origin, be Secure with path "/", and have a
        // 43-character value. It is returned as "name=value".
        string CookieHeader(string name)
        {
            var cookies = _cookies.GetCookies(origin).Cast<Cookie>()
                .Where(c => c.Name == name).ToArray();
            if (cookies.Length != 1 || !cookies[0].Secure || cookies[0].Path != "/" ||
                !Regex.IsMatch(cookies[0].Value, "\\A[A-Za-z0-9_-]{43}\\z"))
                throw new PlatformException("Oyun oturumu doğrulanamadı.");
            return name + "=" + cookies[0].Value;
        }
        // These keys, plus the optional macroSync entry, make up the whole launch blob handed to
        // the client.
        var launch = new Dictionary<string, object?>
        {
            ["origin"] = origin.GetLeftPart(UriPartial.Authority),
            ["transportUrl"] = transportUrl,
            ["transportKey"] = transportKey,
            ["cookie"] = CookieHeader("__Host-gp_session") + "; " + CookieHeader("__Host-gp_game"),
            ["locale"] = Locale,
            ["uoDirectory"] = prepared,
            ["clientVersion"] = version,
            ["gameSessionId"] = gameId,
            ["gameAccount"] = account.GameAccount,
        };
        // Macro sync is added only when the config advertises version 1 with a valid lowercase
        // shard id. It also carries the user id and the current CSRF token.
        if (mobile.TryGetProperty("macroSync", out var macroSync) &&
            macroSync.GetProperty("version").GetInt32() == 1)
        {
            var shard = RequiredString(macroSync, "shardId");
            if (!Regex.IsMatch(shard, "\\A[a-z0-9][a-z0-9_-]{0,63}\\z"))
                throw new InvalidDataException("Invalid macro shard.");
            launch["macroSync"] = new
            {
                version = 1,
                userId = account.Id,
                shardId = shard,
                csrf = _csrf
            };
        }
        var result = JsonSerializer.SerializeToUtf8Bytes(launch, JsonOptions);
        // Launch data larger than 16 KiB is refused rather than returned.
        if (result.Length > 16 * 1024) throw new InvalidDataException("Platform launch data is too large.");
        return result;
    }

    /// <summary>
    /// Account methods call this first, so without an account and a token no request is sent.
    /// </summary>
    PlatformAccount RequireAccount() => Account is not null && _csrf.Length > 0
        ? Account
        : throw new PlatformException("Önce hesabınıza giriş yapın.");

    static PlatformException CatalogChanged() =>
        new("Çeviri paketi güncellendi. Uygulamayı güncelleyin.");

    /// <summary>
    /// A missing key throws KeyNotFoundException from GetProperty, while a null or empty value
    /// throws PlatformException.
    /// </summary>
    static string RequiredString(JsonElement value, string key)
    {
        var text = value.GetProperty(key).GetString();
        return string.IsNullOrEmpty(text) ? throw new PlatformException("Sunucudan geçerli bir yanıt alınamadı.") : text;
    }

    /// <summary>
    /// The logout POST has its own 5-second limit and runs only when a token exists. Network,
    /// timeout, platform and JSON errors are ignored.
    /// </summary>
    public async Task LogoutAsync()
    {
        try
        {
            if (_csrf.Length > 0)
            {
                using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
                await RequestAsync("api/logout", new { }, timeout.Token);
            }
        }
        catch (Exception exception) when (exception is HttpRequestException or OperationCanceledException or
            PlatformException or JsonException) { }
        finally
        {
            // The finally block clears local state even if the server call failed or was skipped.
            _csrf = "";
            Account = null;
            // Every cookie in the container is marked expired, including cookies for hosts other
            // than the origin.
            foreach (Cookie cookie in _cookies.GetAllCookies()) cookie.Expired = true;
        }
    }

    /// <summary>
    /// Disposing the HttpClient also disposes its handler, including one passed to the constructor.
    /// </summary>
    public void Dispose() => _http.Dispose();
}
