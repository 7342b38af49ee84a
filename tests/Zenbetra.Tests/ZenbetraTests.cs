/*
 * Loads MainForm from the launcher executable and calls its private static helpers by reflection,
 * and runs a separate starter executable as a child process. Folder builds a temporary tree whose
 * Orion config files all point at OldPath, so each test can see which paths were rewritten. The
 * starter test copies an executable into the client's place and checks its log and the rewritten
 * configs; the form test routes web requests through a refused proxy to force the offline footer.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Windows.Forms;

namespace Zenbetra.Tests;

public class ZenbetraTests
{
    const string OldPath = "C:/Old/Place";
    /// <summary>
    /// Loaded once from the test output folder; MainForm is looked up in the global namespace.
    /// </summary>
    static readonly Type Launcher = Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "ZENBETRA Launcher.exe")).GetType("MainForm")!;

    /// <summary>
    /// Invokes a private static method; void methods return null, which Call&lt;object&gt; passes
    /// through.
    /// </summary>
    static T Call<T>(string method, params object[] arguments) =>
        (T)Launcher.GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, arguments)!;

    /// <summary>
    /// The root folder exists only if at least one file is given, which
    /// CrashMessageTakesTheNewestLogsLastLines uses to get a missing folder.
    /// </summary>
    static string Folder(params string[] files)
    {
        var root = Path.Combine(Path.GetTempPath(), "zenbetra-tests", Guid.NewGuid().ToString("N"));
        foreach (var file in files)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(root, file))!);
            // Profiles.xml gets two profiles, only the first with orion_path; any other file gets
            // CRLF-separated data with indexes 3 and 2 and one path element of each kind.
            File.WriteAllText(Path.Combine(root, file), file.EndsWith("Profiles.xml")
                ? $"<profiles><profile uo_path=\"{OldPath}\" orion_path=\"{OldPath}\"/><profile uo_path=\"{OldPath}\"/></profiles>"
                : $"<data>\r\n    <x orionindex=\"3\" uofilesindex=\"2\"/>\r\n    <orionpath path=\"{OldPath}\"/>\r\n    <uopath path=\"{OldPath}\"/>\r\n</data>");
        }
        return root;
    }

    static string Orion(string root, string file) => File.ReadAllText(Path.Combine(root, "Orion Launcher", "Config", file));

    [Fact]
    public void StarterWiresAndStartsTheClientBesideIt()
    {
        // One pass with Orion as the only client present, one with ClassicUO.
        foreach (var client in new[] { Path.Combine("Orion Launcher", "OrionLauncher64.exe"), Path.Combine("ClassicUO", "ClassicUO.exe") })
        {
            var root = Folder(Path.Combine("Orion Launcher", "Config", "Profiles.xml"), Path.Combine("Orion Launcher", "Config", "Config.xml"));
            Directory.CreateDirectory(Path.Combine(root, Path.GetDirectoryName(client)!));
            // The starter is expected to start whatever sits at this client path; the copied
            // program writes a log naming the folder it started in.
            File.Copy(Path.Combine(AppContext.BaseDirectory, "ClientStandIn.exe"), Path.Combine(root, client));
            File.Copy(Path.Combine(AppContext.BaseDirectory, "ZENBETRA.exe"), Path.Combine(root, "ZENBETRA.exe"));
            var start = new ProcessStartInfo(Path.Combine(root, "ZENBETRA.exe")) { UseShellExecute = false };
            // MONO_IOMAP=all makes Mono match file paths without regard to case;
            // CLIENT_STANDIN_EXIT is handed to the copied client.
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            start.EnvironmentVariables["CLIENT_STANDIN_EXIT"] = "0";
            using (var run = Process.Start(start)!) Assert.True(run.WaitForExit(60_000));
            var log = Path.Combine(root, Path.GetDirectoryName(client)!, "stand-in.log");
            // Waits up to 10 seconds, since the client can still be starting after the starter
            // exits.
            for (var i = 0; i < 100 && !File.Exists(log); i++) Thread.Sleep(100);
            Assert.Contains("client stand-in started in " + Path.Combine(root, Path.GetDirectoryName(client)!), File.ReadAllText(log));
            var orion = client.StartsWith("Orion");
            // Orion's files are pointed at the folder only when Orion is the client that starts.
            Assert.Equal(orion, !Orion(root, "Profiles.xml").Contains(OldPath));
            // Orion's game path is the Game folder that ClassicUO is given too.
            Assert.Equal(orion, Orion(root, "Profiles.xml").Contains($"uo_path=\"{root}/Game\""));
            Assert.Equal(!orion, File.Exists(Path.Combine(root, "ClassicUO", "settings.json")));
            // Backslashes are doubled as JSON escapes them.
            if (!orion) Assert.Contains(Path.Combine(root, "Game").Replace("\\", "\\\\"), File.ReadAllText(Path.Combine(root, "ClassicUO", "settings.json")));
        }
    }

    [Fact]
    public void PlayRewritesTheClientConfigs()
    {
        var root = Folder(Path.Combine("Orion Launcher", "Config", "Profiles.xml"), Path.Combine("Orion Launcher", "Config", "Config.xml"));
        Call<object>("FixOrion", root);
        Call<object>("FixOrion", root);
        // Both profiles get the Game folder as uo_path; orion_path is set only where it already
        // existed.
        Assert.Equal($"<profiles><profile uo_path=\"{root}/Game\" orion_path=\"{root}\"/><profile uo_path=\"{root}/Game\"/></profiles>", Orion(root, "Profiles.xml"));
        // Rewriting twice leaves one path element of each kind, and the indexes at 0.
        Assert.Equal($"<data>\r\n    <x orionindex=\"0\" uofilesindex=\"0\"/>\r\n    <orionpath path=\"{root}\"/>\r\n    <uopath path=\"{root}/Game\"/>\r\n</data>", Orion(root, "Config.xml"));
        Directory.CreateDirectory(Path.Combine(root, "ClassicUO"));
        // The ClassicUO folder is created first so settings.json can be written into it.
        Call<object>("FixClassicUO", root);
        var settings = File.ReadAllText(Path.Combine(root, "ClassicUO", "settings.json"));
        Assert.Contains("\"ultimaonlinedirectory\": \"" + Path.Combine(root, "Game") + "\"", settings);
        Assert.Contains("\"ip\": \"zenbetra.net\"", settings);
    }

    [Fact]
    public void FeedFailureBeforeTheWindowShowsLeavesItOffline()
    {
        // Port 0 picks a free port; once stopped, connections to it are refused.
        var refused = new TcpListener(IPAddress.Loopback, 0);
        refused.Start();
        // The feed request goes through this proxy, which refuses it once stopped.
        WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + ((IPEndPoint)refused.LocalEndpoint).Port);
        refused.Stop();
        // The true argument allows a non-public constructor.
        using var form = (Form)Activator.CreateInstance(Launcher, true);
        // Gives the feed check time to fail before the form is shown.
        Thread.Sleep(500);
        form.Show();
        // Pumps messages until the form's checking flag clears, at most 100 rounds of 100 ms.
        for (var i = 0; i < 100 && (bool)Launcher.GetField("checking", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(form); i++)
        {
            Application.DoEvents();
            Thread.Sleep(100);
        }
        // Resets the process-wide proxy so later requests are not refused.
        WebRequest.DefaultWebProxy = null;
        Assert.Equal("zenbetra.net unreachable", Launcher.GetField("footerRight", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(form));
    }

    [Fact]
    public void CrashMessageTakesTheNewestLogsLastLines()
    {
        var logs = Folder();
        // A missing folder yields an empty string.
        Assert.Equal("", Call<string>("LastLogTail", logs));
        Directory.CreateDirectory(logs);
        File.WriteAllLines(Path.Combine(logs, "new.txt"), Enumerable.Range(1, 12).Select(i => "line " + i));
        File.WriteAllText(Path.Combine(logs, "old.txt"), "old");
        // Dated a day back so new.txt is the newest .txt file.
        File.SetLastWriteTime(Path.Combine(logs, "old.txt"), DateTime.Now.AddDays(-1));
        // Newest of all, but not a .txt file, so it is passed over.
        File.WriteAllText(Path.Combine(logs, "newer.log"), "not a txt");
        var tail = Call<string>("LastLogTail", logs).Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
        Assert.Equal(Enumerable.Range(5, 8).Select(i => "line " + i), tail);
    }
}
