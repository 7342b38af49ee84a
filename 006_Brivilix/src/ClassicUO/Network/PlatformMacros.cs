/*
 * Ties the macro adapter's lifetime to the game session. Enter builds a MacroPlatformClient and a
 * NativeMacroAdapter when the launcher supplied a macro shard. Update drives polling and refreshes
 * when the window regains focus. Leave captures, flushes for up to three seconds, and disposes the
 * adapter before the client it sends through.
 */
using System.Net.WebSockets;
using ClassicUO.Configuration;
using ClassicUO.Game;
using ClassicUO.Game.Data;
using ClassicUO.Game.Managers;
using ClassicUO.Game.UI.Gumps;
using ClassicUO.Network;
using ClassicUO.Utility.Logging;
using Brivilix.Macros;

namespace ClassicUO.Network;

// Creates the native macro adapter from the stored platform session.
internal static class PlatformMacros
{
    private static MacroPlatformClient? client;
    private static bool wasActive = true;

    public static void Enter(World world, bool legacyPresent)
    {
        PlatformSession? session = PlatformSession.Current;

        if (session?.MacroShardId is null)
        {
            return;
        }

        // Any adapter and client from an earlier Enter are disposed first, so only the newest
        // client stays in use.
        NativeMacroAdapter.Current?.Dispose();
        client?.Dispose();
        client = new MacroPlatformClient(session);
        string directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Brivilix", "Macros");

        try
        {
            // No reference to the adapter is kept here; Update and Leave reach it through
            // NativeMacroAdapter.Current.
            _ = new NativeMacroAdapter(world, world.Macros, directory, session.MacroUserId!, session.MacroShardId,
                world.Player.Serial, new SystemTextMacroJson(), client.RequestAsync,
                false, Path.Combine(ProfileManager.ProfilePath, "macros.xml"), legacyPresent);
        }
        catch (Exception exception)
        {
            Log.Error("Macro initialization failed: " + exception.Message);
            UIManager.Add(new MessageBoxGump(world, 350, 160, exception.Message, null, false, MessageButtonType.OK));
        }
    }

    public static void Update()
    {
        NativeMacroAdapter? native = NativeMacroAdapter.Current;
        native?.Poll(UIManager.Gumps.OfType<OptionsGump>().Any());

        // A refresh happens only on the change from inactive to active. wasActive starts true, so
        // the first frame never triggers one.
        if (Client.Game.IsActive && !wasActive)
        {
            native?.RefreshAsync();
        }

        wasActive = Client.Game.IsActive;
    }

    public static void Leave()
    {
        NativeMacroAdapter? native = NativeMacroAdapter.Current;
        MacroPlatformClient? owned = client;
        client = null;

        if (native is null)
        {
            owned?.Dispose();
            return;
        }

        native.Capture();

        try
        {
            // The flush runs before the client is disposed, because the adapter's requests go
            // through client.RequestAsync. A timeout or failure is ignored, so leaving waits at
            // most three seconds and does not throw.
            native.FlushAsync().Wait(TimeSpan.FromSeconds(3));
        }
        catch (Exception)
        {
        }

        native.Dispose();
        owned?.Dispose();
    }
}
