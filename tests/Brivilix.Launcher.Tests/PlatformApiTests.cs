/*
 * Tests PlatformApi against a FakeHandler that answers each request by its path and query, so
 * sign-in, session lookup, MFA, launch preparation and logout run without a network. Platform
 * supplies default canned replies, and a test can pass an answer function that overrides chosen
 * paths. MobileConfig builds the connection settings that launch preparation reads. Cookies seeds
 * a container with the session and game cookies plus extra cookies on other paths. Each test signs
 * in first, because later calls reuse the CSRF token and account that sign-in stores.
 */
using System.Net;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Brivilix.Launcher.Tests;

public class PlatformApiTests
{
    /// <summary>
    /// The 43-character length matches what the CSRF check requires, so Csrf passes as a valid
    /// token; the cookie values only need to be recognisable in the launch data.
    /// </summary>
    static readonly string Csrf = new('c', 43), SessionCookie = new('s', 43), GameCookie = new('g', 43);
    /// <summary>
    /// These are new GUIDs on each run, so assertions compare against whatever the fake server
    /// returned rather than against fixed values.
    /// </summary>
    static readonly Guid UserId = Guid.NewGuid(), GameId = Guid.NewGuid();
    static readonly JsonSerializerOptions Web = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// PrepareLaunchAsync accepts this config as it stands;
    /// PrepareLaunchRefusesBadConnectionSettings changes one field at a time to check each refusal.
    /// The manifest is the same one served at the mobile-assets path, so the two agree unless a
    /// test changes one of them.
    /// </summary>
    static JsonObject MobileConfig() => new()
    {
        ["gameSessionId"] = GameId.ToString(), ["locale"] = "en", ["localeVersion"] = "1",
        ["manifest"] = JsonSerializer.SerializeToNode(AssetDownloaderTests.Manifest(), Web),
        ["shard"] = new JsonObject { ["encryption"] = 0, ["clientVersion"] = "7.0.10.3" },
        ["transport"] = new JsonObject { ["url"] = "wss://launcher.example/game/ws:9443", ["key"] = new string('k', 22) },
        ["macroSync"] = new JsonObject { ["version"] = 1, ["shardId"] = "brivilix" },
    };

    /// <summary>
    /// The answer function is tried first, and a null result falls through to the default switch,
    /// so an override only has to cover the paths it changes.
    /// </summary>
    internal static FakeHandler Platform(Func<string, HttpResponseMessage?>? answer = null) => new(request =>
    {
        var path = request.RequestUri!.PathAndQuery;
        // Matching uses path plus query, so the assets entry only matches when locale=en is sent.
        // A play request whose body contains prepareOnly gets an empty object, any other play
        // request gets the game id, and unknown paths get an empty object.
        return answer?.Invoke(path) ?? path switch
        {
            "/api/login" or "/api/register" => FakeHandler.Json($"{{\"csrf\":\"{Csrf}\"}}"),
            "/api/session" => FakeHandler.Json($"{{\"user\":{{\"id\":\"{UserId}\",\"username\":\"traveller\",\"email\":\"t@game.example\",\"gameAccount\":\"traveller\",\"mfaEnabled\":false}}}}"),
            "/api/play" when request.Content!.ReadAsStringAsync().Result.Contains("prepareOnly") => FakeHandler.Json("{}"),
            "/api/play" => FakeHandler.Json($"{{\"id\":\"{GameId}\"}}"),
            "/local/mobile-assets?locale=en" => FakeHandler.Json(JsonSerializer.Serialize(AssetDownloaderTests.Manifest(), Web)),
            "/local/mobile-config" => FakeHandler.Json(MobileConfig().ToJsonString()),
            _ => FakeHandler.Json("{}"),
        };
    });

    /// <summary>
    /// Both __Host- cookies use path "/" with Secure set. Each extra path adds an "other" cookie,
    /// so logout can be checked to clear cookies beyond the root path.
    /// </summary>
    static CookieContainer Cookies(params string[] paths)
    {
        var cookies = new CookieContainer();
        cookies.Add(new Cookie("__Host-gp_session", SessionCookie, "/", "launcher.example") { Secure = true });
        cookies.Add(new Cookie("__Host-gp_game", GameCookie, "/", "launcher.example") { Secure = true });
        foreach (var path in paths) cookies.Add(new Cookie("other", "x", path, "launcher.example"));
        return cookies;
    }

    [Fact]
    public async Task SignInThenSession()
    {
        var handler = Platform();
        using var api = new PlatformApi("en", handler, new CookieContainer());
        // The identity is passed with surrounding spaces, and the body assertion below shows it is
        // sent trimmed.
        var account = await api.SignInAsync(" traveller ", "secret", "");
        Assert.Equal(new PlatformAccount(UserId, "traveller", "t@game.example", "traveller", false), account);
        // Requests[0] is the login request; the session fetch follows as a GET in Requests[1].
        var login = handler.Requests[0];
        Assert.Equal("https://launcher.example", login.Headers.GetValues("Origin").Single());
        Assert.Equal("en", login.Headers.GetValues("X-Display-Language").Single());
        Assert.Contains("\"identity\":\"traveller\"", handler.Bodies[0]);
        // Login carries no CSRF header; the token returned by login is sent on later calls, as
        // Requests[2] shows.
        Assert.False(login.Headers.Contains("X-CSRF-Token"));
        Assert.Equal(HttpMethod.Get, handler.Requests[1].Method);
        await api.ChangePasswordAsync("secret", "a new long password", "");
        Assert.Equal(Csrf, handler.Requests[2].Headers.GetValues("X-CSRF-Token").Single());
    }

    [Fact]
    public async Task ErrorsBecomePlatformExceptions()
    {
        // Each call builds a new Turkish-language PlatformApi whose login path returns the given
        // response, and disposes it after the expected throw.
        async Task<PlatformException> Login(HttpResponseMessage response)
        {
            using var api = new PlatformApi("tr", Platform(path => path == "/api/login" ? response : null));
            return await Assert.ThrowsAsync<PlatformException>(() => api.SignInAsync("traveller", "wrong", ""));
        }
        // An error field from the server is surfaced as the message, together with the response
        // status.
        var wrong = await Login(FakeHandler.Json("{\"error\":\"Parola yanlış.\"}", HttpStatusCode.BadRequest));
        Assert.Equal(("Parola yanlış.", HttpStatusCode.BadRequest), (wrong.Message, wrong.Status));
        // A 500 reply without an error field yields the generic localized message instead.
        Assert.Equal("İşlem tamamlanamadı.", (await Login(FakeHandler.Json("{}", HttpStatusCode.InternalServerError))).Message);
        // A redirect is not followed and is reported with its Found status.
        Assert.Equal(HttpStatusCode.Found, (await Login(new HttpResponseMessage(HttpStatusCode.Found))).Status);
        // The CSRF token must be 43 URL-safe characters, and a session without one does not count.
        Assert.Equal("Web oturumu doğrulanamadı.", (await Login(FakeHandler.Json($"{{\"csrf\":\"{Csrf[1..]}+\"}}"))).Message);
        // A successful login reply that has no csrf field is reported as Unauthorized.
        Assert.Equal(HttpStatusCode.Unauthorized, (await Login(FakeHandler.Json("{}"))).Status);
        using var signedOut = new PlatformApi("en", Platform());
        // Without a sign-in, SetupMfaAsync throws.
        await Assert.ThrowsAsync<PlatformException>(() => signedOut.SetupMfaAsync("secret"));
    }

    [Fact]
    public async Task MfaSetupEnableAndDisable()
    {
        // The first eight bytes are the PNG signature, and the trailing zero gives a minimal
        // payload after it.
        var png = new byte[] { 137, 80, 78, 71, 13, 10, 26, 10, 0 };
        // The handler lambda captures qr and codes, so reassigning them below changes what the
        // fake server returns.
        string qr = "data:image/png;base64," + Convert.ToBase64String(png), codes = "[\"a1\",\"b2\"]";
        var handler = Platform(path => path switch
        {
            "/api/mfa/setup" => FakeHandler.Json($"{{\"secret\":\"SECRET\",\"qr\":\"{qr}\"}}"),
            "/api/mfa/enable" => FakeHandler.Json($"{{\"recoveryCodes\":{codes}}}"),
            _ => null,
        });
        using var api = new PlatformApi("en", handler, new CookieContainer());
        await api.SignInAsync("traveller", "secret", "");
        var enrollment = await api.SetupMfaAsync("secret");
        Assert.Equal("SECRET", enrollment.Secret);
        Assert.Equal(png, enrollment.Qr);
        Assert.Equal(new[] { "a1", "b2" }, await api.EnableMfaAsync("123456"));
        // EnableMfaAsync updates the cached Account, and DisableMfaAsync clears the flag again.
        Assert.True(api.Account!.MfaEnabled);
        await api.DisableMfaAsync("secret", "654321");
        Assert.Equal("/api/mfa/disable", handler.Requests.Last().RequestUri!.AbsolutePath);
        var disable = JsonNode.Parse(handler.Bodies.Last())!;
        Assert.Equal(("secret", "654321"), (disable["password"]!.GetValue<string>(), disable["code"]!.GetValue<string>()));
        Assert.False(api.Account!.MfaEnabled);
        // A QR that is not a PNG data URL, or lacks the PNG signature, and empty recovery codes are refused.
        foreach (var bad in new[] { "data:image/gif;base64," + Convert.ToBase64String(png), "data:image/png;base64," + Convert.ToBase64String(png.Skip(1).ToArray()) })
        {
            // The second bad value drops the first byte, so the decoded data no longer starts with
            // the signature.
            qr = bad;
            await Assert.ThrowsAsync<PlatformException>(() => api.SetupMfaAsync("secret"));
        }
        foreach (var bad in new[] { "[]", "[\"a1\",\"\"]" })
        {
            codes = bad;
            await Assert.ThrowsAsync<PlatformException>(() => api.EnableMfaAsync("123456"));
        }
        // The refused enable attempts leave MfaEnabled false, as it was after disabling.
        Assert.False(api.Account!.MfaEnabled);
    }

    /// <summary>
    /// Signs in, then prepares the launch with a downloader that answers every request with the
    /// tiledata bytes, and returns the raw launch data that callers parse as JSON.
    /// </summary>
    static async Task<byte[]> Launch(string root, Func<string, HttpResponseMessage?>? answer = null, CookieContainer? cookies = null)
    {
        // The default container holds both the session and game cookies; the refusal test passes
        // one without the game cookie.
        using var api = new PlatformApi("en", Platform(answer), cookies ?? Cookies());
        await api.SignInAsync("traveller", "secret", "");
        using var downloader = new AssetDownloader(new FakeHandler(_ => FakeHandler.Bytes(AssetDownloaderTests.Tiledata)));
        return await api.PrepareLaunchAsync(root, "1", downloader);
    }

    [Fact]
    public async Task PrepareLaunchBuildsTheLaunchData()
    {
        var root = Temp.Directory();
        using var launch = JsonDocument.Parse(await Launch(root));
        var data = launch.RootElement;
        Assert.Equal("https://launcher.example", data.GetProperty("origin").GetString());
        Assert.Equal("wss://launcher.example/game/ws:9443", data.GetProperty("transportUrl").GetString());
        // The cookie value holds only the two __Host- cookies, joined with "; ".
        Assert.Equal($"__Host-gp_session={SessionCookie}; __Host-gp_game={GameCookie}", data.GetProperty("cookie").GetString());
        // Assets are written under root/Assets/<locale>.
        Assert.Equal(Path.Combine(root, "Assets", "en"), data.GetProperty("uoDirectory").GetString());
        Assert.True(File.Exists(Path.Combine(root, "Assets", "en", "tiledata.mul")));
        Assert.Equal(GameId.ToString(), data.GetProperty("gameSessionId").GetString());
        Assert.Equal("7.0.10.3", data.GetProperty("clientVersion").GetString());
        var macros = data.GetProperty("macroSync");
        // macroSync combines the user id from the session, the shard id from the config and the
        // CSRF token from sign-in.
        Assert.Equal((UserId.ToString(), "brivilix", Csrf), (macros.GetProperty("userId").GetString(), macros.GetProperty("shardId").GetString(), macros.GetProperty("csrf").GetString()));
    }

    [Fact]
    public async Task PrepareLaunchRefusesBadConnectionSettings()
    {
        // Only the mobile-config path is replaced; every other path keeps its default reply.
        HttpResponseMessage? Config(string path, Action<JsonObject> change)
        {
            if (path != "/local/mobile-config") return null;
            var config = MobileConfig();
            change(config);
            return FakeHandler.Json(config.ToJsonString());
        }
        var refused = "Sunucu masaüstü bağlantı yapılandırmasını sağlamadı.";
        var changed = "Çeviri paketi güncellendi. Uygulamayı güncelleyin.";
        // Each case breaks one field of an otherwise valid config. The first seven cases are
        // refused as bad connection settings: a zero port, an explicit authority port, ws instead
        // of wss, a 21-character key, a short client version, nonzero encryption, and a session id
        // that differs from the play id. The last two are reported as a changed translation pack.
        foreach (var (change, message) in new (Action<JsonObject>, string)[]
                 {
                     (c => c["transport"]!["url"] = "wss://launcher.example/game/ws:0", refused),
                     (c => c["transport"]!["url"] = "wss://launcher.example:8443/game/ws:9443", refused),
                     (c => c["transport"]!["url"] = "ws://launcher.example/game/ws:9443", refused),
                     (c => c["transport"]!["key"] = new string('k', 21), refused),
                     (c => c["shard"]!["clientVersion"] = "7.0", refused),
                     (c => c["shard"]!["encryption"] = 1, refused),
                     (c => c["gameSessionId"] = Guid.NewGuid().ToString(), refused),
                     (c => c["localeVersion"] = "2", changed),
                     (c => c["manifest"]!["chunkSize"] = 1, changed),
                 })
        {
            var error = await Assert.ThrowsAsync<PlatformException>(() => Launch(Temp.Directory(), path => Config(path, change)));
            Assert.Equal(message, error.Message);
        }
        // This container has the session cookie but no game cookie.
        var session = new CookieContainer();
        session.Add(new Cookie("__Host-gp_session", SessionCookie, "/", "launcher.example") { Secure = true });
        Assert.Equal("Oyun oturumu doğrulanamadı.", (await Assert.ThrowsAsync<PlatformException>(() => Launch(Temp.Directory(), cookies: session))).Message);
        // An assets manifest whose LocaleVersion differs from the config's is also reported as a
        // changed translation pack.
        Assert.Equal(changed, (await Assert.ThrowsAsync<PlatformException>(() => Launch(Temp.Directory(),
            path => path.StartsWith("/local/mobile-assets") ? FakeHandler.Json(JsonSerializer.Serialize(AssetDownloaderTests.Manifest() with { LocaleVersion = "0" }, Web)) : null))).Message);
    }

    [Fact]
    public async Task LogoutExpiresEveryCookie()
    {
        var handler = Platform();
        // The extra cookies sit at /api and /local/deep, below the root path of the __Host-
        // cookies.
        var cookies = Cookies("/api", "/local/deep");
        using var api = new PlatformApi("en", handler, cookies);
        await api.SignInAsync("traveller", "secret", "");
        await api.LogoutAsync();
        Assert.Equal("/api/logout", handler.Requests.Last().RequestUri!.AbsolutePath);
        Assert.Null(api.Account);
        // URIs under each extra path also match the root cookies, so an empty result shows that
        // logout expired the root cookies and the deeper ones.
        Assert.Empty(cookies.GetCookies(new Uri("https://launcher.example/local/deep/x")));
        Assert.Empty(cookies.GetCookies(new Uri("https://launcher.example/api/x")));
    }
}
