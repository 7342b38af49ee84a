/*
 * Tests AssetDownloader's manifest, path and URL rules, and how it fetches, verifies, reuses and
 * refuses CDN files. The manifest built here always lists tiledata.mul: 1,500,000 bytes with two
 * chunk hashes and a whole-file SHA-256. FakeHandler plays the CDN and records each request, so a
 * test can tell whether a file came from disk or from the network.
 */
using System.Net;
using System.Security.Cryptography;

namespace Brivilix.Launcher.Tests;

public class AssetDownloaderTests
{
    /// <summary>
    /// Each byte is i*7 cut to one byte, so the data is not uniform.
    /// </summary>
    internal static readonly byte[] Tiledata = Enumerable.Range(0, 1_500_000).Select(i => (byte)(i * 7)).ToArray();

    /// <summary>
    /// Convert.ToHexString gives uppercase hex.
    /// </summary>
    static string Hash(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes));

    /// <summary>
    /// The chunk hashes cover the first ChunkSize bytes and then everything after them; the last
    /// argument hashes the whole file.
    /// </summary>
    internal static DesktopAsset TiledataAsset() => new("tiledata.mul", "https://cdn.launcher.example/objects/tiledata", Tiledata.Length,
        [Hash(Tiledata.AsSpan(0, AssetDownloader.ChunkSize).ToArray()), Hash(Tiledata.AsSpan(AssetDownloader.ChunkSize).ToArray())], true, Hash(Tiledata));

    /// <summary>
    /// Extra assets are added after tiledata, so tiledata stays first.
    /// </summary>
    internal static DesktopManifest Manifest(params DesktopAsset[] extra) => new("en", "1", "native-controls", AssetDownloader.ChunkSize, [TiledataAsset(), .. extra]);

    /// <summary>
    /// It reports no length, so the response carries no Content-Length, and an overlong body can
    /// only be caught while it is read.
    /// </summary>
    sealed class UnsizedContent(byte[] body) : HttpContent
    {
        protected override Task SerializeToStreamAsync(Stream stream, TransportContext? context) => stream.WriteAsync(body, 0, body.Length);
        protected override bool TryComputeLength(out long length) { length = 0; return false; }
    }

    [Fact]
    public void ManifestRulesRejectBadEntries()
    {
        AssetDownloader.Validate(Manifest());
        var tiledata = TiledataAsset();
        // Each manifest breaks one rule: tiledata not required, a web UI mode, an unknown locale,
        // a second path that differs only in case, a missing chunk hash, a .wav file, a short
        // hash, and an asset placed inside the tiledata.mul path.
        DesktopManifest[] bad =
        [
            Manifest() with { Fs = [tiledata with { Required = false }] },
            Manifest() with { UiMode = "web" },
            Manifest() with { Locale = "de" },
            Manifest(tiledata with { Path = "TILEDATA.MUL" }),
            Manifest() with { Fs = [tiledata with { ChunkHashes = tiledata.ChunkHashes.Take(1).ToArray() }] },
            Manifest(new DesktopAsset("music/a.wav", tiledata.Url, 1, [], false, tiledata.Sha256)),
            Manifest(new DesktopAsset("music/a.mp3", tiledata.Url, 1, [], false, "12")),
            Manifest(new DesktopAsset("tiledata.mul/a.mp3", tiledata.Url, 1, [], false, tiledata.Sha256)),
        ];
        foreach (var manifest in bad) Assert.Throws<InvalidDataException>(() => AssetDownloader.Validate(manifest));
        // Entries neither required nor hashed are skipped.
        AssetDownloader.Validate(Manifest(new DesktopAsset("../x", "http://elsewhere/", 1, [], false, null!)));

        Assert.Equal("art/gumps.mul", AssetDownloader.RelativePath("art/gumps.mul"));
        // These paths are refused: empty, a parent segment, an empty or dot segment, a trailing
        // dot or space, a colon, a backslash, and reserved Windows device names, even with an
        // extension or a trailing space.
        foreach (var path in new[] { "", "../x", "a//b", "a/.", "name.", "name ", "a:b", "a\\b", "CON", "com1.txt", "LPT¹", "nul .mul" })
            Assert.Throws<InvalidDataException>(() => AssetDownloader.RelativePath(path));

        Assert.Equal("/objects/x", AssetDownloader.AssetUrl("https://cdn.launcher.example/objects/x").AbsolutePath);
        // A URL is refused if it uses http, another host, a non-default port, user info or a
        // fragment, lies outside /objects/, or is not absolute.
        foreach (var url in new[] { "http://cdn.launcher.example/objects/x", "https://launcher.example/objects/x", "https://cdn.launcher.example:8443/objects/x",
                     "https://u@cdn.launcher.example/objects/x", "https://cdn.launcher.example/objects/x#f", "https://cdn.launcher.example/other/x", "objects/x" })
            Assert.Throws<InvalidDataException>(() => AssetDownloader.AssetUrl(url));
    }

    [Fact]
    public async Task DownloadsVerifiesAndReusesFiles()
    {
        var root = Temp.Directory();
        // Every request gets the full tiledata body.
        var cdn = new FakeHandler(_ => FakeHandler.Bytes(Tiledata));
        using var downloader = new AssetDownloader(cdn);
        var target = Path.Combine(root, "en");
        // PrepareAsync returns the folder it filled.
        Assert.Equal(target, await downloader.PrepareAsync(Manifest(), target));
        Assert.Equal(Tiledata, File.ReadAllBytes(Path.Combine(target, "tiledata.mul")));
        Assert.Equal("https://cdn.launcher.example/objects/tiledata", cdn.Requests.Single().RequestUri!.ToString());
        // A verified file is kept as it is.
        await downloader.PrepareAsync(Manifest(), target);
        Assert.Single(cdn.Requests);
        // Another language's folder is searched before the CDN.
        var other = Path.Combine(root, "tr");
        // The ru folder does not exist and is passed over. The en copy is verified and copied
        // without a CDN request.
        await downloader.PrepareAsync(Manifest(), other, [Path.Combine(root, "ru"), target]);
        Assert.Single(cdn.Requests);
        Assert.Equal(Tiledata, File.ReadAllBytes(Path.Combine(other, "tiledata.mul")));
        // A corrupt file is fetched again.
        var corrupt = (byte[])Tiledata.Clone();
        // Flipping one bit at offset 1,200,000 must fail verification. The missing search folder
        // offers no copy, so the file is fetched again.
        corrupt[1_200_000] ^= 1;
        File.WriteAllBytes(Path.Combine(other, "tiledata.mul"), corrupt);
        await downloader.PrepareAsync(Manifest(), other, [Path.Combine(root, "missing")]);
        Assert.Equal(2, cdn.Requests.Count);
        Assert.Equal(Tiledata, File.ReadAllBytes(Path.Combine(other, "tiledata.mul")));
    }

    [Fact]
    public async Task BadCdnBodiesAreRefusedAndLeaveNothing()
    {
        var target = Temp.Directory();
        var longer = Tiledata.Concat(new byte[] { 1 }).ToArray();
        // Four responses are tried: a longer body with a length, the same without one, a body of
        // the right size with wrong content, and a redirect. Each must throw and leave no file
        // behind.
        foreach (var response in new Func<HttpResponseMessage>[]
                 {
                     () => new HttpResponseMessage(HttpStatusCode.OK) { Content = new UnsizedContent(longer) },
                     () => FakeHandler.Bytes(longer),
                     () => FakeHandler.Bytes(Tiledata.Take(10).Concat(new byte[Tiledata.Length - 10]).ToArray()),
                     () => new HttpResponseMessage(HttpStatusCode.Found),
                 })
        {
            using var downloader = new AssetDownloader(new FakeHandler(_ => response()));
            await Assert.ThrowsAsync<InvalidDataException>(() => downloader.PrepareAsync(Manifest(), target));
            Assert.Empty(Directory.GetFiles(target));
        }
    }
}
