// Stand-in for the Demigod shard: not the real shard. In memory it keeps accounts (POST /account:
// {action "create", username, password, email}, a taken name refused, at most two accounts per
// email), hands out launcher login tokens (POST /launcher-login: {username, password} ->
// {ok, token, expires_in, host, port}), answers their state (POST /token-status: {token} ->
// {ok, used, seen, expired, online}), and runs the game login port it hands out: a client that
// sends "LOGIN name token" with a live token of that account marks the token seen and used, and the
// account online while it stays connected.
// Usage: ShardStandIn [--urls http://127.0.0.1:8593] [--game-port 4593] [--token-seconds 300]
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json.Nodes;

var arguments = args.Chunk(2).Where(p => p.Length == 2).ToDictionary(p => p[0], p => p[1]);
string Argument(string name, string fallback) => arguments.GetValueOrDefault("--" + name, fallback);
var gamePort = int.Parse(Argument("game-port", "4593"));
var tokenSeconds = int.Parse(Argument("token-seconds", "300"));
var accounts = new ConcurrentDictionary<string, Account>(StringComparer.OrdinalIgnoreCase);
var tokens = new ConcurrentDictionary<string, Token>();

var builder = WebApplication.CreateBuilder(args);
builder.WebHost.UseUrls(Argument("urls", "http://127.0.0.1:8593"));
var app = builder.Build();
static string Text(JsonObject body, string key) => body[key]?.GetValue<string>() ?? "";
static IResult Refuse(string error) => Results.Json(new { ok = false, error });

app.MapPost("/account", (JsonObject body) =>
{
    var (name, password, email) = (Text(body, "username"), Text(body, "password"), Text(body, "email").Trim());
    if (Text(body, "action") != "create") return Refuse("Unknown action.");
    if (name.Length is < 3 or > 16 || password.Length is < 6 or > 20 || !email.Contains('@')) return Refuse("Invalid account details.");
    lock (accounts)
    {
        if (accounts.Values.Count(a => a.Email.Equals(email, StringComparison.OrdinalIgnoreCase)) >= 2) return Refuse("That email already has two accounts.");
        if (!accounts.TryAdd(name, new Account(name, password, email))) return Refuse("That account name is taken.");
    }
    Console.WriteLine($"account created: {name}");
    return Results.Json(new { ok = true });
});

app.MapPost("/launcher-login", (JsonObject body) =>
{
    if (!accounts.TryGetValue(Text(body, "username"), out var account) || account.Password != Text(body, "password")) return Refuse("Wrong account name or password.");
    var token = new Token(account, Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16)), DateTime.UtcNow.AddSeconds(tokenSeconds));
    tokens[token.Value] = token;
    Console.WriteLine($"token issued for {account.Name}, expires in {tokenSeconds} s");
    return Results.Json(new { ok = true, token = token.Value, expires_in = tokenSeconds, host = "127.0.0.1", port = gamePort });
});

app.MapPost("/token-status", (JsonObject body) => tokens.TryGetValue(Text(body, "token"), out var t)
    ? Results.Json(new { ok = true, used = t.Used, seen = t.Seen, expired = !t.Used && DateTime.UtcNow > t.Expires, online = t.Account.Online > 0 })
    : Refuse("Unknown token."));

var listener = new TcpListener(IPAddress.Loopback, gamePort);
listener.Start();
_ = Task.Run(async () =>
{
    while (true) _ = Serve(await listener.AcceptTcpClientAsync());
});

async Task Serve(TcpClient client)
{
    using var _ = client;
    var reader = new StreamReader(client.GetStream());
    var writer = new StreamWriter(client.GetStream()) { AutoFlush = true };
    var words = (await reader.ReadLineAsync() ?? "").Split(' ');
    if (words is not ["LOGIN", var name, var value] || !tokens.TryGetValue(value, out var token) || !token.Account.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
    {
        await writer.WriteLineAsync("DENIED unknown account or token");
        return;
    }
    token.Seen = true;
    if (token.Used || DateTime.UtcNow > token.Expires)
    {
        await writer.WriteLineAsync("DENIED token used or expired");
        return;
    }
    token.Used = true;
    Interlocked.Increment(ref token.Account.Online);
    Console.WriteLine($"{name} logged in to the game port");
    try
    {
        await writer.WriteLineAsync($"WELCOME {name}");
        while (await reader.ReadLineAsync() is not null) { }
    }
    catch (IOException) { }
    finally
    {
        Interlocked.Decrement(ref token.Account.Online);
        Console.WriteLine($"{name} left the game port");
    }
}

app.Run();

sealed record Account(string Name, string Password, string Email)
{
    public int Online;
}

sealed record Token(Account Account, string Value, DateTime Expires)
{
    public bool Seen { get; set; }
    public bool Used { get; set; }
}
