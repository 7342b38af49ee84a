/*
 * Tests three things: how launch data read from standard input becomes a PlatformSession and
 * client settings, how PlatformFrame encodes and checks frames, and how client texts follow the
 * session language. Data builds one valid launch JSON and lets a test change a single field. Start
 * pushes that JSON through Console.In and returns the static PlatformSession.Current, so every
 * later call in any test sees the session started last. Console.In and that session are shared by
 * the whole process, so the assembly attribute turns off parallel test runs.
 */
using System.Resources;
using System.Text.Json.Nodes;
using System.Xml;
using Brivilix.Macros;
using ClassicUO.Configuration;
using ClassicUO.Game;
using ClassicUO.Game.Managers;
using ClassicUO.Game.UI.Controls;
using ClassicUO.Game.UI.Gumps;
using ClassicUO.Network;
using ClassicUO.Resources;
using ClassicUO.Utility.Localization;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Brivilix.Client.Tests;

public class LaunchTests
{
    /// <summary>
    /// Each call gets fresh GUIDs for the game session and the macro user. The change callback runs
    /// after the valid object is built, so a test can replace or remove exactly one field.
    /// </summary>
    internal static string Data(string locale = "en", Action<JsonObject>? change = null)
    {
        JsonObject data = new()
        {
            ["origin"] = "https://launcher.example", ["transportUrl"] = "wss://launcher.example/game/ws:2593",
            ["transportKey"] = new string('k', 22), ["cookie"] = $"__Host-gp_session={new string('s', 43)}; __Host-gp_game={new string('g', 43)}",
            ["locale"] = locale, ["uoDirectory"] = "game", ["clientVersion"] = "7.0.10.3", ["gameSessionId"] = Guid.NewGuid().ToString(),
            ["gameAccount"] = "traveller",
            ["macroSync"] = new JsonObject { ["version"] = 1, ["userId"] = Guid.NewGuid().ToString(), ["shardId"] = "brivilix", ["csrf"] = new string('c', 43) },
        };
        change?.Invoke(data);
        return data.ToJsonString();
    }

    internal static PlatformSession Start(string locale = "en")
    {
        // ReadFromLauncher is given -platform-stdin and reads from Console.In, so the input is
        // swapped in first.
        Console.SetIn(new StringReader(Data(locale)));
        PlatformSession.ReadFromLauncher(["-platform-stdin"]);
        return PlatformSession.Current!;
    }

    [Fact]
    public void LaunchDataFromStdinConfiguresTheClient()
    {
        PlatformSession session = Start("tr");
        Settings settings = new() { Username = "old", Password = "old", AutoLogin = true, Plugins = ["plugin.dll"] };
        session.Apply(settings);
        // The trailing :2593 of the transport URL becomes Port and the part before it becomes IP.
        // Apply also blanks the stored name and password, whatever they were before.
        Assert.Equal(("wss://launcher.example/game/ws", (ushort)2593, "tr", "", ""), (settings.IP, settings.Port, settings.DisplayLanguage, settings.Username, settings.Password));
        // The relative uoDirectory is expected back as an absolute path, and AutoLogin is turned
        // off.
        Assert.Equal((Path.GetFullPath("game"), "7.0.10.3", false), (settings.UltimaOnlineDirectory, settings.ClientVersion, settings.AutoLogin));
        Assert.Empty(settings.Plugins);
        // The 22-character key is expected to give a 16-byte TransportKey; a 21-character key is
        // refused in the next test.
        Assert.Equal((16, "brivilix"), (session.TransportKey.Length, session.MacroShardId));
    }

    [Fact]
    public void ParseRejectsEachBadField()
    {
        // Each change breaks one rule: an http origin or one with a path, a transport host other
        // than the origin's, port 0, port 70000 (which does not fit the ushort Port), a query
        // after the port, a missing or repeated cookie, a short key, a three-part client version,
        // an account name starting with a digit, an unsupported locale, and a bad macroSync
        // version, shard name case, user id or csrf.
        foreach (Action<JsonObject> change in new Action<JsonObject>[]
                 {
                     o => o["origin"] = "http://launcher.example", o => o["origin"] = "https://launcher.example/path",
                     o => o["transportUrl"] = "wss://other.example/game/ws:2593", o => o["transportUrl"] = "wss://launcher.example/game/ws:0",
                     o => o["transportUrl"] = "wss://launcher.example/game/ws:70000", o => o["transportUrl"] = "wss://launcher.example/game/ws:1?x",
                     o => o["cookie"] = $"__Host-gp_session={new string('s', 43)}",
                     o => o["cookie"] = $"__Host-gp_session={new string('s', 43)}; __Host-gp_session={new string('s', 43)}",
                     o => o["transportKey"] = new string('k', 21), o => o["clientVersion"] = "7.0.10", o => o["gameAccount"] = "1abc",
                     o => o["locale"] = "de", o => o["macroSync"]!["version"] = 2, o => o["macroSync"]!["shardId"] = "Brivilix",
                     o => o["macroSync"]!["userId"] = "user", o => o["macroSync"]!["csrf"] = "short",
                 })
            Assert.Throws<InvalidDataException>(() => PlatformSession.Parse(Data(change: change)));
        // macroSync is optional; without it the session has no macro shard.
        Assert.Null(PlatformSession.Parse(Data(change: o => o.Remove("macroSync"))).MacroShardId);
        // A missing locale falls back to en.
        Assert.Equal("en", PlatformSession.Parse(Data(change: o => o.Remove("locale"))).Locale);
        // 16,385 spaces, one more than 16 KiB, must be refused on read.
        Console.SetIn(new StringReader(new string(' ', 16_385)));
        Assert.Throws<InvalidDataException>(() => PlatformSession.ReadFromLauncher(["-platform-stdin"]));
    }

    [Fact]
    public void FramesRoundTripAndBadFramesAreRefused()
    {
        // The key is the bytes 1 to 16. The lengths cover empty, tiny and both sides of 2048.
        byte[] key = Enumerable.Range(1, 16).Select(i => (byte)i).ToArray();
        foreach (int length in new[] { 0, 1, 2, 3, 6, 2048, 2049 })
        {
            byte[] payload = Enumerable.Range(0, length).Select(i => (byte)(i * 31 + 7)).ToArray();
            byte[] frame = PlatformFrame.Encode(1, payload, key);
            Assert.Equal(payload, PlatformFrame.Decode(frame, key, out uint kind));
            Assert.Equal(1u, kind);
        }
        // After encoding 2048 zero bytes, the 2040 bytes that follow the first six must not all be
        // zero, so the payload does not travel as it is.
        Assert.NotEqual(new byte[2048], PlatformFrame.Encode(4, new byte[2048], key).Skip(6).Take(2040));
        // A 5-byte buffer must be refused on decode.
        Assert.Throws<InvalidDataException>(() => PlatformFrame.Decode(new byte[5], key, out _));
        // Decoding with the key reversed must fail.
        Assert.Throws<InvalidDataException>(() => PlatformFrame.Decode(PlatformFrame.Encode(0, new byte[64], key), key.Reverse().ToArray(), out _));
        // Kind 17 encodes, but decoding refuses it.
        Assert.Throws<InvalidDataException>(() => PlatformFrame.Decode(PlatformFrame.Encode(17, new byte[8], key), key, out _));
        // A 15-byte key is refused as soon as Encode is called.
        Assert.Throws<ArgumentException>(() => PlatformFrame.Encode(0, new byte[8], new byte[15]));
    }

    [Fact]
    public void ClientTextsFollowTheSessionLanguage()
    {
        // The base name matches no embedded resources, so any answer has to come from the client's
        // own texts.
        LocalizedResourceManager resources = new("Missing.Resources", typeof(LaunchTests).Assembly, "ResGumps");
        Start("tr");
        // Under tr, a known key is translated, an unknown key comes back unchanged, and the
        // resource manager answers Macros from the client texts.
        Assert.Equal(("Tekrar", "Not listed", "Makrolar"), (ClientLocale.Text("Repeat"), ClientLocale.Text("Not listed"), resources.GetString("Macros", null)));
        // Native returns null, not the key, when it has no text.
        Assert.Null(ClientLocale.Native("ResGumps", "Not listed"));
        Start("ru");
        // NativeMacroAdapter.Text follows the same session language.
        Assert.Equal("Повтор", NativeMacroAdapter.Text("Repeat"));
        Start("en");
        Assert.Equal("Repeat", ClientLocale.Text("Repeat"));
        // Without a client text the embedded resources answer (and here there are none).
        Assert.Throws<MissingManifestResourceException>(() => resources.GetString("Macros", null));
        // ru is supported and de is not.
        Assert.True(ClientLocale.IsSupported("ru"));
        Assert.False(ClientLocale.IsSupported("de"));
    }
}
