/*
 * Tests macro syncing between the client's native macro list and the platform's cloud macro API,
 * with MacroServer standing in for the HTTP API. NativeMacroAdapter is built over the test World
 * and uses server.Request as its transport. Settle then calls Poll until a condition holds, so
 * each test moves syncing forward by polling, not by awaiting tasks. The server keeps a JSON copy
 * of every request, gives server ids to new macros and can be set to fail. With these, the tests
 * check the import, merged edits, the queue kept on disk, refused sessions and repeat settings.
 */
using System.Net;
using System.Reflection;
using System.Xml;
using Brivilix.Macros;
using ClassicUO.Game;
using ClassicUO.Game.Managers;
using ClassicUO.Game.UI.Controls;
using ClassicUO.Game.UI.Gumps;
using ClassicUO.Network;

namespace Brivilix.Client.Tests;

/// <summary>The cloud macro API in memory: it assigns server ids to new macros, like the platform.</summary>
sealed class MacroServer
{
    readonly SystemTextMacroJson json = new();
    public MacroDocument Document = new();
    public long Revision;
    public List<MacroMutation?> Requests = new();
    public Exception? Fail;

    /// <summary>
    /// Makes a deep copy by a JSON round trip, so neither side can change the other's objects after
    /// a call.
    /// </summary>
    T Copy<T>(T value) => json.Deserialize<T>(json.Serialize(value!));

    /// <summary>
    /// A null change is a read: it is recorded as null and leaves the document and the revision
    /// alone. When Fail is set, the call faults only after the request is recorded, so tests can
    /// still count failed attempts.
    /// </summary>
    public Task<MacroResponse> Request(string route, MacroMutation? change, CancellationToken cancellation)
    {
        Requests.Add(change == null ? null : Copy(change));
        if (Fail != null) return Task.FromException<MacroResponse>(Fail);
        Dictionary<string, string> mappings = new();
        if (change != null)
        {
            foreach (SavedMacro upsert in change.upserts.Select(Copy))
            {
                // An id the document does not hold yet is replaced by server- plus the macro name,
                // and the client id is mapped to it. For example, a new Greet comes back as
                // server-Greet.
                if (Document.macros.All(m => m.id != upsert.id)) upsert.id = mappings[upsert.id] = "server-" + upsert.name;
                // Removing by id first makes the upsert replace a stored macro instead of adding a
                // second copy.
                Document.macros.RemoveAll(m => m.id == upsert.id);
                Document.macros.Add(upsert);
            }
            // Deletes are matched against the ids as they stand after the upserts.
            Document.macros.RemoveAll(m => change.deletes.Contains(m.id));
            // A null id unbinds the key. Otherwise a binding to a new macro's client id is
            // rewritten to its server id.
            foreach ((string key, string id) in change.bindings.keyboard)
                if (id == null) Document.bindings.keyboard.Remove(key); else Document.bindings.keyboard[key] = mappings.GetValueOrDefault(id, id);
            // Revision counts the mutations that were applied; initialized turns true after the
            // first one.
            Revision++;
        }
        // The response echoes the mutation id and lists the server id each new macro got, so the
        // client can adopt those ids.
        return Task.FromResult(new MacroResponse { shardId = "brivilix", revision = Revision, initialized = Revision > 0, document = Copy(Document), acknowledgedMutationId = change?.mutationId, idMappings = mappings });
    }
}

/// <summary>Answers every request with 503, the given body and a 7 second Retry-After.</summary>
sealed class Refusing(string body) : HttpMessageHandler
{
    /// <summary>
    /// The 7-second Retry-After is what the platform client is expected to report as RetryAfter.
    /// </summary>
    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellation) =>
        Task.FromResult(new HttpResponseMessage(HttpStatusCode.ServiceUnavailable) { Content = new StringContent(body), Headers = { RetryAfter = new(TimeSpan.FromSeconds(7)) } });
}

public class MacroTests
{
    /// <summary>
    /// The player's serial; the adapter's local files are named after it.
    /// </summary>
    const uint Serial = 0x1234;
    /// <summary>
    /// Each test gets its own folder, because xUnit builds a new class instance for every test.
    /// </summary>
    readonly string directory = Path.Combine(Path.GetTempPath(), "brivilix-macro-tests", Guid.NewGuid().ToString("N"));
    readonly string user = Guid.NewGuid().ToString();
    readonly MacroServer server = new();
    readonly World world = new() { Player = new PlayerMobile { Serial = Serial } };

    /// <summary>
    /// The XML always sets ctrl to True and the other modifiers to False; key defaults to 0.
    /// </summary>
    static Macro Native(string name, string actions, int key = 0)
    {
        XmlDocument xml = new();
        xml.LoadXml($"<macro name=\"{name}\" key=\"{key}\" alt=\"False\" ctrl=\"True\" shift=\"False\" mousebutton=\"0\" wheelscroll=\"False\" wheelup=\"False\"><actions>{actions}</actions></macro>");
        Macro macro = new(name);
        macro.Load(xml.DocumentElement!);
        return macro;
    }

    /// <summary>
    /// Two actions that the import is expected to turn into CastSpell Heal and Say healed.
    /// </summary>
    const string Heal = "<action code=\"15\" subcode=\"40\" submenutype=\"1\" /><action code=\"1\" subcode=\"0\" submenutype=\"0\" text=\"healed\" />";

    /// <summary>
    /// Replaces the world's macros with the given ones and writes an empty legacy macros.xml, so
    /// each adapter starts from exactly that list.
    /// </summary>
    NativeMacroAdapter Adapter(params Macro[] natives)
    {
        world.Macros.Clear();
        foreach (Macro macro in natives) world.Macros.PushToBack(macro);
        string legacy = Path.Combine(directory, "macros.xml");
        Directory.CreateDirectory(directory);
        File.WriteAllText(legacy, "<macros />");
        return new NativeMacroAdapter(world, world.Macros, directory, user, "brivilix", Serial, new SystemTextMacroJson(), server.Request, false, legacy, true);
    }

    /// <summary>
    /// Polls at most 80 times, 50 ms apart (about 4 seconds), then fails the test if the condition
    /// still does not hold.
    /// </summary>
    static void Settle(NativeMacroAdapter adapter, Func<bool> done)
    {
        for (int i = 0; i < 80 && !done(); i++)
        {
            adapter.Poll(false);
            Thread.Sleep(50);
        }
        Assert.True(done());
    }

    /// <summary>
    /// Single fails when the name matches no macro or more than one.
    /// </summary>
    Macro Named(string name) => world.Macros.GetAllMacros().Single(m => m.Name == name);

    [Fact]
    public void LegacyMacrosAreImportedThenEditsSynced()
    {
        NativeMacroAdapter adapter = Adapter(Native("Heal self", Heal, key: 0x4000003A), Native("Greet", "<action code=\"1\" subcode=\"0\" submenutype=\"0\" text=\"Hail!\" />"));
        // The first sync imports both legacy macros as one mutation, which brings the server to
        // revision 1.
        Settle(adapter, () => server.Revision == 1);
        MacroMutation import = server.Requests.OfType<MacroMutation>().Single();
        Assert.True(import.import);
        SavedMacro heal = import.upserts.Single(m => m.name == "Heal self");
        Assert.Equal(("CastSpell", "Heal", "", 1), (heal.actions[0].type, heal.actions[0].option, heal.actions[0].text, heal.repeat));
        Assert.Equal(("Say", null, "healed"), (heal.actions[1].type, heal.actions[1].option, heal.actions[1].text));
        // The import binds the key of Heal self with ctrl, expected as CTRL+F1, to the client id
        // that heal was sent with.
        Assert.Equal(heal.id, import.bindings.keyboard["CTRL+F1"]);
        // The legacy file is kept under the user, the shard and the serial.
        Assert.True(File.Exists(Path.Combine(directory, user, "brivilix", Serial + ".legacy.xml")));
        // The server ids are adopted, and an edit is sent as an upsert under the server id.
        world.Macros.Clear();
        world.Macros.PushToBack(Native("Heal self", Heal, key: 0x4000003A));
        world.Macros.PushToBack(Native("Greet", "<action code=\"1\" subcode=\"0\" submenutype=\"0\" text=\"Well met!\" />"));
        Settle(adapter, () => server.Revision == 2);
        MacroMutation edit = server.Requests.OfType<MacroMutation>().Last();
        Assert.False(edit.import);
        Assert.Equal(("server-Greet", "Well met!"), (edit.upserts.Single().id, edit.upserts.Single().actions[0].text));
        Assert.Empty(edit.deletes);
        Assert.Equal("Macros saved on server.", adapter.Status);
        // A second start reads the macros back from the platform.
        adapter.Dispose();
        Directory.Delete(Path.Combine(directory, user), true);
        using NativeMacroAdapter again = Adapter();
        Settle(again, () => world.Macros.GetAllMacros().Count() == 2);
        Assert.Equal("Well met!", server.Document.macros.Single(m => m.name == "Greet").actions[0].text);
    }

    [Fact]
    public async Task FailuresKeepTheQueueOrBlockUntilRetry()
    {
        using NativeMacroAdapter adapter = Adapter(Native("Greet", "<action code=\"1\" subcode=\"0\" submenutype=\"0\" text=\"Hail!\" />"));
        Settle(adapter, () => server.Revision == 1);
        // From here on, every request faults after it is recorded.
        server.Fail = new HttpRequestException("offline");
        // Edits made one after another leave as one merged mutation.
        world.Macros.PushToBack(Native("Bow", "<action code=\"18\" subcode=\"0\" submenutype=\"0\" />"));
        adapter.Capture();
        world.Macros.PushToBack(Native("Salute", "<action code=\"19\" subcode=\"0\" submenutype=\"0\" />"));
        adapter.Capture();
        // Two non-null requests are expected: the import, and one mutation that carries both Bow
        // and Salute.
        Settle(adapter, () => server.Requests.Count(r => r != null) == 2);
        Assert.Equal(["Bow", "Salute"], server.Requests.Last()!.upserts.Select(m => m.name).Order());
        Assert.Equal("Saved on this device. Synchronization pending.", adapter.Status);
        // The pending mutation is kept on disk in Serial.json, under the user and the shard.
        string queue = File.ReadAllText(Path.Combine(directory, user, "brivilix", Serial + ".json"));
        Assert.Contains("\"Bow\"", queue);
        // The saved queue is read by a new client, and the same mutation goes out once the server is back.
        MacroSyncClient reloaded = new(directory, user, "brivilix", Serial, new SystemTextMacroJson(), server.Request);
        Assert.Contains(reloaded.Document.macros, m => m.name == "Bow");
        server.Fail = null;
        // With the server answering again, RetryAsync sends the queued mutation, and the revision
        // goes to 2.
        await adapter.RetryAsync();
        Assert.Equal(2, server.Revision);
        Assert.Contains(server.Document.macros, m => m.name == "Bow");
        // A refused session blocks every sync until Retry.
        server.Fail = new MacroHttpException(401, "expired");
        world.Macros.PushToBack(Native("Wave", "<action code=\"2\" subcode=\"0\" submenutype=\"0\" text=\"waves\" />"));
        Settle(adapter, () => adapter.Status == "Macro session expired. Sign in again.");
        int sent = server.Requests.Count;
        await adapter.FlushAsync();
        Assert.Equal(sent, server.Requests.Count);
        // A 409 shows the server's message in the status.
        server.Fail = new MacroHttpException(409, "Too many macros");
        await adapter.RetryAsync();
        Assert.Equal("Could not save: Too many macros", adapter.Status);
    }

    [Fact]
    public async Task RefusedPlatformRequestsKeepTheirStatusAndRetryDelay()
    {
        using MacroPlatformClient client = new(LaunchTests.Start());
        // A body with an error field gives that text as the message. A message field, or a body
        // that is not an object, falls back to the generic text.
        foreach ((string body, string message) in new[] { ("{\"error\":\"Busy\"}", "Busy"), ("{\"message\":\"Busy\"}", "Macro request failed."), ("[]", "Macro request failed.") })
        {
            // Reflection swaps the private http field for a client over Refusing, so every request
            // gets the 503.
            typeof(MacroPlatformClient).GetField("http", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(client, new HttpClient(new Refusing(body)));
            MacroHttpException refused = await Assert.ThrowsAsync<MacroHttpException>(() => client.RequestAsync("api/characters/1/macros", null, default));
            // The status, the message and the 7-second Retry-After must all come from the refused
            // response.
            Assert.Equal((503, message, 7), (refused.Status, refused.Message, refused.RetryAfter));
        }
    }

    [Fact]
    public void RepeatFromTheSettingsGumpRunsTheActionsAgainAndUnsupportedMacrosAreRefused()
    {
        // The server starts at revision 1 with a cloud macro that uses an object reference. The
        // adapter starts with one local Heal macro, so the settled state is revision 2 with both
        // macros in the world.
        server.Document.macros.Add(new SavedMacro { id = "cloud-use", name = "Use thing", actions = [new MacroAction { type = "UseObject", @object = new ObjectReference { serial = 7 } }] });
        server.Revision = 1;
        using NativeMacroAdapter adapter = Adapter(Native("Heal self", Heal));
        Settle(adapter, () => server.Revision == 2 && world.Macros.GetAllMacros().Count() == 2);
        Macro heal = Named("Heal self");
        adapter.OpenSettings(heal);
        Gump gump = UIManager.Gumps.Last();
        // The first NiceButton is Repeat. Two clicks raise repeat from 1 to 3, and gump.Update
        // refreshes its label.
        NiceButton repeat = gump.Children.OfType<NiceButton>().First();
        repeat.Click();
        repeat.Click();
        gump.Update();
        Assert.Equal(("Repeat: 3", 3), (repeat.TextLabel.Text, adapter.Repeat(heal)));
        Assert.True(world.Macros.Run(heal));
        // Running the macro carries out its two actions three times in a row.
        Assert.Equal(["CastSpell", "Say healed", "CastSpell", "Say healed", "CastSpell", "Say healed"], world.Macros.Executed);
        // The new repeat count is synced to the server as well.
        Settle(adapter, () => server.Document.macros.Single(m => m.name == "Heal self").repeat == 3);
        // Retry asks the platform again.
        int requests = server.Requests.Count;
        // The last NiceButton is Retry, which sends another request.
        gump.Children.OfType<NiceButton>().Last().Click();
        Settle(adapter, () => server.Requests.Count > requests);
        // The object-targeting macro is kept as a placeholder that does not run.
        Macro use = Named("Use thing");
        // The UseObject macro is kept as an unsupported placeholder. Running it returns false and
        // shows a message box, and the server copy keeps its original action.
        Assert.True(adapter.IsUnsupported(use));
        Assert.False(world.Macros.Run(use));
        Assert.Contains(UIManager.Gumps.OfType<MessageBoxGump>(), g => g.Text.StartsWith("This client cannot run all actions"));
        Assert.Equal("UseObject", server.Document.macros.Single(m => m.id == "cloud-use").actions[0].type);
    }
}
