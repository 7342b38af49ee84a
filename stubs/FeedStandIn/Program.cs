// Stand-in for the ZENBETRA site's launcher feed (https://zenbetra.net/?q=launcher): serves the
// JSON file given to it ({"server": {"up", "online", "chars"}, "news": [{"date", "text"}]}), read
// anew on every request. It is not the real site.
// Usage: FeedStandIn --feed FILE [--cert PEM --key PEM] [--urls https://127.0.0.1:443]
var arguments = args.Chunk(2).Where(p => p.Length == 2).ToDictionary(p => p[0], p => p[1]);
string Argument(string name, string fallback) => arguments.GetValueOrDefault("--" + name, fallback);
var tls = Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", ".tls");
var feed = Path.GetFullPath(Argument("feed", "feed.json"));
var builder = WebApplication.CreateBuilder(args);
builder.WebHost.UseUrls(Argument("urls", "https://127.0.0.1:443"));
builder.WebHost.ConfigureKestrel(k => k.ConfigureHttpsDefaults(h => h.ServerCertificate =
    System.Security.Cryptography.X509Certificates.X509Certificate2.CreateFromPemFile(
        Argument("cert", Path.Combine(tls, "server.pem")), Argument("key", Path.Combine(tls, "server.key")))));
var app = builder.Build();
app.MapGet("/", (string? q) => q == "launcher" ? Results.Text(File.ReadAllText(feed), "application/json") : Results.NotFound());
app.Run();
