/*
 * Drives the launcher's main window on Avalonia's headless platform and calls its core routines
 * directly, checking the status text the window shows, the saved config and the requests that
 * reach a local HTTP listener. The assembly attribute makes TestApp the application for every
 * AvaloniaFact, and the static constructor sets XDG_CONFIG_HOME to a fresh temp folder before any
 * test runs. FakeShard is one listener shared by all tests; each test swaps its per-path replies
 * before acting. Window saves a config and opens the window, Play fills the fields and clicks
 * Play, and Until polls the status text while pumping the UI thread.
 */
using System.Diagnostics;
using System.Net;
using System.Reflection;
using System.Text;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.Threading;

[assembly: AvaloniaTestApplication(typeof(Demigod.Tests.TestApp))]

namespace Demigod.Tests;

/// <summary>
/// Named by the assembly attribute; BuildAvaloniaApp configures it for the headless platform with
/// default options, so windows are created and shown without a screen.
/// </summary>
public sealed class TestApp : Avalonia.Application
{
    public static Avalonia.AppBuilder BuildAvaloniaApp() => Avalonia.AppBuilder.Configure<TestApp>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}

/// <summary>A shard on the port that the test's launcher-config.json names, answering each path with the reply set for it.</summary>
sealed class FakeShard
{
    /// <summary>
    /// Built at most once per process, so the listener starts on first use and serves every later
    /// test; replies set by one test stay until another test overwrites them.
    /// </summary>
    public static readonly FakeShard Instance = new();
    /// <summary>
    /// Keyed by absolute path such as "/account"; the function runs on every request, so a closure
    /// can count calls, as the token tests do.
    /// </summary>
    public readonly Dictionary<string, Func<string>> Replies = new();
    /// <summary>
    /// Each entry is the path, a space, then the whole request body, which is what the tests search
    /// with StartsWith and Contains.
    /// </summary>
    public readonly List<string> Requests = new();

    FakeShard()
    {
        var listener = new HttpListener();
        // Port 48594 is the one CoreRules expects in Shard.AccountApi.
        listener.Prefixes.Add("http://127.0.0.1:48594/");
        listener.Start();
        Task.Run(async () =>
        {
            // Serves one request at a time on a pool thread and never leaves the loop.
            while (true)
            {
                var context = await listener.GetContextAsync();
                var path = context.Request.Url!.AbsolutePath;
                lock (Requests) Requests.Add(path + " " + new StreamReader(context.Request.InputStream).ReadToEnd());
                // A path with no reply set gets {"ok":false}, a plain failure with no error text.
                var body = Encoding.UTF8.GetBytes(Replies.TryGetValue(path, out var reply) ? reply() : "{\"ok\":false}");
                await context.Response.OutputStream.WriteAsync(body);
                context.Response.Close();
            }
        });
    }
}

public class DemigodTests
{
    /// <summary>
    /// A new GUID per test run keeps configs and client folders apart from earlier runs.
    /// </summary>
    static readonly string Home = Path.Combine(Path.GetTempPath(), "demigod-tests", Guid.NewGuid().ToString("N"));

    static DemigodTests() => Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Home);

    /// <summary>
    /// Writes an empty client.exe, plus tiledata.uop only when valid is true; CoreRules shows
    /// IsValidUoPath accepts the first kind of folder and rejects the second.
    /// </summary>
    static string UoFolder(bool valid = true)
    {
        var folder = Path.Combine(Home, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, "client.exe"), "");
        if (valid) File.WriteAllText(Path.Combine(folder, "tiledata.uop"), "");
        return folder;
    }

    static MainWindow Window(string? uoPath)
    {
        // LastUsername "hero" is what StartAsksForTheClientFolderUntilOneIsValid expects to see
        // prefilled in the username box.
        LauncherCore.SaveConfig(new Config { UoPath = uoPath, LastUsername = "hero" });
        var window = new MainWindow();
        window.Show();
        return window;
    }

    /// <summary>
    /// Reads a private instance field of MainWindow by name, so renaming a field fails the tests at
    /// this call.
    /// </summary>
    static T Get<T>(MainWindow window, string field) => (T)typeof(MainWindow).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(window)!;

    static async Task<string> Until(MainWindow window, Func<string, bool> done)
    {
        // At most 100 rounds of 50 ms, about 5 seconds; after that the current text is returned
        // even if done never held, so the caller's assert shows what was displayed.
        for (var i = 0; i < 100; i++)
        {
            Dispatcher.UIThread.RunJobs();
            var text = Get<TextBlock>(window, "_status").Text ?? "";
            if (done(text)) return text;
            await Task.Delay(50);
        }
        return Get<TextBlock>(window, "_status").Text ?? "";
    }

    /// <summary>
    /// A non-null email first clicks the create tab; confirm defaults to the password, so sign-in
    /// calls never trip the mismatch check.
    /// </summary>
    static async Task<string> Play(MainWindow window, string name, string password, string? email = null, string? confirm = null)
    {
        if (email is not null) Get<Button>(window, "_createTab").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Get<TextBox>(window, "_username").Text = name;
        Get<TextBox>(window, "_password").Text = password;
        Get<TextBox>(window, "_email").Text = email;
        Get<TextBox>(window, "_confirm").Text = confirm ?? password;
        // Captured so Until waits for the status to change from what the click started with.
        var before = Get<TextBlock>(window, "_status").Text;
        Get<Button>(window, "_play").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        // A status ending in '…' counts as still in progress; the wait also needs a dialog owned
        // by the window, so every outcome tested here raises one.
        var status = await Until(window, text => text != before && !text.EndsWith('…') && window.OwnedWindows.Count > 0);
        // ToList copies the owned windows, because closing a dialog changes the collection.
        foreach (var dialog in window.OwnedWindows.ToList()) dialog.Close();
        Assert.True(Get<Button>(window, "_play").IsEnabled);
        return status;
    }

    [AvaloniaFact]
    public void StartAsksForTheClientFolderUntilOneIsValid()
    {
        // A folder without tiledata.uop gives the first-run prompt instead of the sign-in prompt.
        Assert.Equal("First, point this at your Ultima Online 7.0.20 files.", Get<TextBlock>(Window(UoFolder(valid: false)), "_status").Text);
        var folder = UoFolder();
        var window = Window(folder);
        Assert.Equal("Sign in with your Demigod account.", Get<TextBlock>(window, "_status").Text);
        Assert.Equal(folder, Get<TextBlock>(window, "_pathLabel").Text);
        Assert.Equal("hero", Get<TextBox>(window, "_username").Text);
        window.Close();
    }

    [AvaloniaFact]
    public async Task InputErrorsAreShownBeforeAnyRequest()
    {
        var window = Window(UoFolder());
        // "ab" is 2 characters, below the 3-character minimum; "12345" is 5, below the 6-character
        // password minimum.
        Assert.Equal("Account names are 3–16 characters.", await Play(window, "ab", "secret1"));
        Assert.Equal("Passwords must be 6–20 characters.", await Play(window, "hero", "12345"));
        Assert.Equal("Enter a valid email address.", await Play(window, "hero", "secret1", "hero@example"));
        Assert.Equal("The passwords do not match.", await Play(window, "hero", "secret1", "hero@game.example", "secret2"));
        // No request body may carry the rejected name, showing validation stops before anything is
        // sent.
        Assert.DoesNotContain(FakeShard.Instance.Requests, r => r.Contains("\"ab\""));
        window.Close();
    }

    [AvaloniaFact]
    public async Task CreateAndPlaySignsInAndReportsTheShardsAnswers()
    {
        var shard = FakeShard.Instance;
        var window = Window(UoFolder());
        shard.Replies["/account"] = () => "{\"ok\":false,\"error\":\"That account name is taken.\"}";
        Assert.Equal("That account name is taken.", await Play(window, "taken", "secret1", "a@game.example"));
        shard.Replies["/account"] = () => "{\"ok\":true}";
        var tokens = 0;
        // The first call fails and the second returns a token, so tokens ends at 2 only if a
        // failed request is retried once.
        shard.Replies["/launcher-login"] = () => ++tokens == 1 ? "{\"ok\":false}" : "{\"ok\":true,\"token\":\"t0k3n\",\"expires_in\":60}";
        // The token request is tried twice; the client is then missing beside this test host.
        Assert.Equal("ClassicUO is missing from this launcher folder. Re-download Demigod.", await Play(window, "newhero", "secret1", "b@game.example"));
        Assert.Equal(2, tokens);
        Assert.Contains(shard.Requests, r => r.StartsWith("/account") && r.Contains("\"action\":\"create\"") && r.Contains("\"email\":\"b@game.example\""));
        // The name is saved after a successful create and token, even though starting the client
        // then fails.
        Assert.Equal("newhero", LauncherCore.LoadConfig().LastUsername);
        shard.Replies["/launcher-login"] = () => "{\"ok\":false,\"error\":\"Wrong account name or password.\"}";
        // Back on the sign-in tab, so Play sends no email and the shard's login error is shown as
        // is.
        Get<Button>(window, "_signInTab").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Assert.Equal("Wrong account name or password.", await Play(window, "newhero", "wrong1"));
        window.Close();
    }

    [AvaloniaFact]
    public async Task WatchingEndsInExitOrError()
    {
        var shard = FakeShard.Instance;
        // Private method taking the client process, a name and a number, invoked directly so no
        // real login is needed.
        var watch = typeof(MainWindow).GetMethod("WatchLoginThenExit", BindingFlags.NonPublic | BindingFlags.Instance)!;
        // A client that dies before the login shows the error.
        var window = Window(UoFolder());
        // "true" exits at once, before any token-status poll can report a login.
        watch.Invoke(window, [Process.Start("true"), "dead", 60]);
        Assert.Equal("The client closed before logging in.", await Until(window, text => !text.StartsWith("Waiting")));
        foreach (var dialog in window.OwnedWindows.ToList()) dialog.Close();
        // A token that expires unused closes the client.
        shard.Replies["/token-status"] = () => "{\"ok\":true,\"used\":false,\"expired\":true}";
        // "sleep 30" stays alive long enough that its exit within 5 seconds shows the launcher
        // ended it.
        using var unused = Process.Start("sleep", "30");
        watch.Invoke(window, [unused, "late", 60]);
        Assert.StartsWith("The login expired", await Until(window, text => !text.StartsWith("Waiting")));
        Assert.True(unused.WaitForExit(5000));
        foreach (var dialog in window.OwnedWindows.ToList()) dialog.Close();
        // Closing while watching only hides the window; the login then ends the launcher.
        shard.Replies["/token-status"] = () => "{\"ok\":true,\"used\":false,\"seen\":true}";
        using var client = Process.Start("sleep", "30");
        watch.Invoke(window, [client, "good", 60]);
        window.Close();
        // Runs the close handling so IsVisible reflects it.
        Dispatcher.UIThread.RunJobs();
        Assert.False(window.IsVisible);
        var closed = false;
        window.Closed += (_, _) => closed = true;
        shard.Replies["/token-status"] = () => "{\"ok\":true,\"used\":true,\"online\":true}";
        // Up to 60 rounds of 50 ms, about 3 seconds, for the used token to close the window.
        for (var i = 0; i < 60 && !closed; i++) { Dispatcher.UIThread.RunJobs(); await Task.Delay(50); }
        Assert.True(closed);
        client.Kill();
    }

    /// <summary>
    /// A plain Fact: only static LauncherCore methods are called, with no window.
    /// </summary>
    [Fact]
    public void ClientSettingsArePatchedWithTheEncodedToken()
    {
        // Invokes a private static LauncherCore method by name with the given arguments.
        static object? Private(string name, params object[] arguments) =>
            typeof(LauncherCore).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, arguments);
        string machine = Environment.MachineName;
        // "1-" then each token character XORed with the machine name's character at the same
        // index, wrapping around, in two upper-case hex digits; with a machine name "AB", 't'
        // (0x74) XOR 'A' (0x41) gives "35".
        string expected = "1-" + string.Concat("t0k3n".Select((c, i) => ((byte)(c ^ machine[i % machine.Length])).ToString("X2")));
        Assert.Equal(expected, Private("EncryptCuoPassword", "t0k3n"));
        // An empty password yields an empty string, with no "1-" prefix.
        Assert.Equal("", Private("EncryptCuoPassword", ""));
        string profile = Path.Combine(UoFolder(), "Profiles", "profile.json");
        Directory.CreateDirectory(Path.GetDirectoryName(profile)!);
        File.WriteAllText(profile, "{\"keep\": 1, \"autologin\": false}");
        Private("PatchSettingsFile", profile, "hero", expected, "127.0.0.1", 4593, "/uo");
        var json = System.Text.Json.Nodes.JsonNode.Parse(File.ReadAllText(profile))!;
        // The unknown "keep" key survives; password and password_enc both get the encoded value,
        // autologin turns true and the client version is fixed at 7.0.20.0.
        Assert.Equal((1, "hero", expected, expected, 4593, true, "7.0.20.0", "/uo"), ((int)json["keep"]!, (string)json["username"]!, (string)json["password"]!,
            (string)json["password_enc"]!, (int)json["port"]!, (bool)json["autologin"]!, (string)json["clientversion"]!, (string)json["ultimaonlinedirectory"]!));
        // A file holding a JSON array instead of an object.
        File.WriteAllText(profile, "[1]");
        Private("PatchSettingsFile", profile, "hero", expected, "127.0.0.1", 4593, "/uo");
        // Reading ["keep"] here only works on an object, so the array was replaced by a newly
        // written object without the old content.
        Assert.Null(System.Text.Json.Nodes.JsonNode.Parse(File.ReadAllText(profile))!["keep"]);
    }

    [Fact]
    public async Task CoreRules()
    {
        // The game port is 48593 while the account API sits on 48594, the port FakeShard listens
        // on.
        Assert.Equal(("127.0.0.1", "48593", "http://127.0.0.1:48594/account"), (Shard.Host, Shard.Port, Shard.AccountApi));
        var valid = UoFolder();
        Assert.True(LauncherCore.IsValidUoPath(valid));
        Assert.False(LauncherCore.IsValidUoPath(UoFolder(valid: false)));
        Assert.False(LauncherCore.IsValidUoPath(null));
        Assert.Equal(valid, LauncherCore.ResolvedUoPath(new Config { UoPath = valid }));
        var tries = 0;
        // Every reply carries the running count, so the error text shows how many requests were
        // made.
        FakeShard.Instance.Replies["/launcher-login"] = () => $"{{\"ok\":false,\"error\":\"try {++tries}\"}}";
        Assert.Equal("try 1", (await LauncherCore.RequestTokenAsync("hero", "secret1", false))!.Error);
        // With retry on, two more requests are made ("try 2", then "try 3") and the last error is
        // returned.
        Assert.Equal("try 3", (await LauncherCore.RequestTokenAsync("hero", "secret1", true))!.Error);
        // An invalid client folder fails before any launch, with the folder message as the error.
        Assert.False(LauncherCore.TryLaunch("hero", "t", "h", "1", UoFolder(valid: false), out _, out var error));
        Assert.Equal("Select the folder that contains your Ultima Online 7.0.20 client.exe.", error);
    }
}
