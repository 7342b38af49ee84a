// Stand-in for the game client's start (the host's part; it is not the game client and renders
// nothing): reads the launch data from the launcher, applies it to the settings, connects through
// the platform gateway, logs in (the stand-in game server answers the account name with the
// player's serial), loads the profile's macros.xml and enters cloud macro sync, then runs the
// client loop until the gateway ends or the process is stopped. Saving macros.xml while it runs
// stands in for editing macros in the client. On the way it opens the first macro's cloud settings
// gump, presses its repeat button and runs that macro.
using System.Text;
using System.Xml;
using ClassicUO.Configuration;
using ClassicUO.Game;
using ClassicUO.Game.Managers;
using ClassicUO.Game.UI.Controls;
using ClassicUO.Game.UI.Gumps;
using ClassicUO.Network;
using ClassicUO.Network.Socket;

namespace ClassicUO;

internal static class Bootstrap
{
    private static int Main(string[] args)
    {
        PlatformSession.ReadFromLauncher(args);
        PlatformSession? session = PlatformSession.Current;
        if (session == null)
        {
            Console.Error.WriteLine("Start this client from the Brivilix launcher (-platform-stdin).");
            return 1;
        }

        Settings settings = new();
        session.Apply(settings);
        Console.WriteLine($"Session {session.GameSessionId} for {session.GameAccount}; language {settings.DisplayLanguage}; game files {settings.UltimaOnlineDirectory}");
        using PlatformSocketWrapper socket = new(session);
        bool ended = false;
        socket.OnDisconnected += (_, _) => ended = true;
        socket.OnError += (_, error) => { Console.Error.WriteLine("Gateway error: " + error); ended = true; };
        socket.Connect(new Uri(settings.IP + ":" + settings.Port));
        session.ProcessEvents();
        if (!socket.IsConnected)
            return 2;

        Console.WriteLine("Connected to the game gateway.");
        byte[] login = Encoding.UTF8.GetBytes(session.GameAccount);
        socket.Send(login, 0, login.Length);
        World world = new();
        byte[] buffer = new byte[4096];
        for (int waited = 0; world.Player.Serial == 0 && !ended && waited < 200; waited++)
        {
            if (socket.Read(buffer) >= 5 && buffer[0] == 0x1B)
                world.Player.Serial = (uint)(buffer[1] << 24 | buffer[2] << 16 | buffer[3] << 8 | buffer[4]);
            Thread.Sleep(50);
            session.ProcessEvents();
        }

        if (world.Player.Serial == 0)
            return 3;

        Console.WriteLine($"Logged in as {session.GameAccount}, character 0x{world.Player.Serial:X8}.");
        ProfileManager.ProfilePath = Path.Combine(Environment.CurrentDirectory, "Profiles", session.GameAccount);
        Directory.CreateDirectory(ProfileManager.ProfilePath);
        string legacy = Path.Combine(ProfileManager.ProfilePath, "macros.xml");
        DateTime loaded = LoadMacros(world.Macros, legacy);
        PlatformMacros.Enter(world, File.Exists(legacy));
        string status = "";
        bool shown = false;
        while (!ended)
        {
            session.ProcessEvents();
            if (File.Exists(legacy) && File.GetLastWriteTimeUtc(legacy) != loaded)
            {
                loaded = LoadMacros(world.Macros, legacy);
                Console.WriteLine("macros.xml changed: macros reloaded.");
            }

            PlatformMacros.Update();
            if (!shown && Brivilix.Macros.NativeMacroAdapter.Current is { Ready: true } adapter && world.Macros.GetAllMacros().FirstOrDefault() is { } first)
            {
                // The first macro's cloud settings: its repeat button is pressed once, then the
                // macro runs with the actions that the adapter prepares.
                shown = true;
                adapter.OpenSettings(first);
                Gump gump = UIManager.Gumps.Last();
                gump.Children.OfType<NiceButton>().First().Click();
                gump.Update();
                Console.WriteLine($"Settings of '{first.Name}': " + string.Join(" | ", gump.Children.Select(c => c is NiceButton button ? button.TextLabel.Text : ((Label)c).Text)));
                world.Macros.Executed.Clear();
                Console.WriteLine(world.Macros.Run(first) ? $"Ran '{first.Name}': " + string.Join(", ", world.Macros.Executed) : $"'{first.Name}' was not run.");
            }

            string now = Brivilix.Macros.NativeMacroAdapter.Current?.Status + " Macros: " + string.Join(", ", world.Macros.GetAllMacros().Select(m => m.Name));
            if (now != status)
                Console.WriteLine("Cloud macros: " + (status = now));
            Thread.Sleep(50);
        }

        PlatformMacros.Leave();
        return 0;
    }

    /// <summary>Loads the native macros from the profile's macros.xml (a macros root of macro elements).</summary>
    private static DateTime LoadMacros(MacroManager manager, string path)
    {
        if (!File.Exists(path))
            return DateTime.MinValue;

        XmlDocument document = new();
        document.Load(path);
        manager.Clear();
        foreach (XmlElement element in document.DocumentElement!.SelectNodes("macro")!)
        {
            Macro macro = new(element.GetAttribute("name"));
            macro.Load(element);
            manager.PushToBack(macro);
        }

        return File.GetLastWriteTimeUtc(path);
    }
}
