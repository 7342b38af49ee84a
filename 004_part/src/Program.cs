using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows.Forms;

/*  ZENBETRA Launcher (Windows)
 *  -------------------------------------------------------------------------
 *  Lives in the root of the ZENBETRA client folder and starts whichever client
 *  is installed next to it (Orion Launcher preferred, ClassicUO as a
 *  fallback), wiring up the game client path for that launcher first.
 */
static class Program
{
    [STAThread]
    static void Main()
    {
        // BaseDirectory ends with a backslash; trimming it keeps the forward-slash path written
        // for Orion from ending in '/'.
        string here = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\');
        try
        {
            string orion = Path.Combine(here, "Orion Launcher\\OrionLauncher64.exe");
            string cuo = Path.Combine(here, "ClassicUO\\ClassicUO.exe");
            // Orion Launcher wins when both clients are present.
            if (File.Exists(orion)) { FixOrion(here); Launch(orion); }
            else if (File.Exists(cuo)) { FixClassicUO(here); Launch(cuo); }
            else MessageBox.Show("Neither Orion Launcher nor ClassicUO was found next to this file.\r\n\r\nKeep ZENBETRA.exe inside the unpacked client folder.",
                                 "ZENBETRA", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        catch (Exception ex)
        {
            // Any read, write or start failure ends here as a message box instead of an unhandled
            // crash.
            MessageBox.Show("Could not start the client:\r\n\r\n" + ex.Message, "ZENBETRA",
                            MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    static void Launch(string exe)
    {
        ProcessStartInfo psi = new ProcessStartInfo(exe);
        // Run the client from its own folder so relative files resolve there, not beside this
        // launcher.
        psi.WorkingDirectory = Path.GetDirectoryName(exe);
        Process.Start(psi);
    }

    // Point Orion Launcher (and its managed Orion) at this folder.
    static void FixOrion(string here)
    {
        // Forward slashes, as the launcher writes, escaped for the XML attribute values.
        string path = System.Security.SecurityElement.Escape(here.Replace('\\', '/'));
        // The game data sits in the Game subfolder, the same one ClassicUO is given.
        string game = System.Security.SecurityElement.Escape(Path.Combine(here, "Game").Replace('\\', '/'));

        // Launcher profiles: uo_path and orion_path.
        string profiles = Path.Combine(here, "Orion Launcher\\Config\\Profiles.xml");
        // A missing settings file is skipped silently and the launcher still starts.
        if (File.Exists(profiles))
        {
            string x = File.ReadAllText(profiles);
            // "$" is doubled so the replacement takes the path literally.
            x = Regex.Replace(x, "uo_path=\"[^\"]*\"", "uo_path=\"" + game.Replace("$", "$$") + "\"");
            x = Regex.Replace(x, "orion_path=\"[^\"]*\"", "orion_path=\"" + path.Replace("$", "$$") + "\"");
            // Written back as UTF-8 without a byte order mark.
            File.WriteAllText(profiles, x, new System.Text.UTF8Encoding(false));
        }

        // Launcher config: point the Orion path at this folder and the game path at Game.
        string config = Path.Combine(here, "Orion Launcher\\Config\\Config.xml");
        if (File.Exists(config))
        {
            string x = File.ReadAllText(config);
            // Existing path entries in this exact form are removed first, so repeated runs don't
            // add duplicates before fresh ones are appended.
            x = Regex.Replace(x, "\\s*<orionpath path=\"[^\"]*\"/>", "");
            x = Regex.Replace(x, "\\s*<uopath path=\"[^\"]*\"/>", "");
            x = Regex.Replace(x, "orionindex=\"[^\"]*\"", "orionindex=\"0\"");
            x = Regex.Replace(x, "uofilesindex=\"[^\"]*\"", "uofilesindex=\"0\"");
            // If there is no closing data tag, nothing is appended.
            x = x.Replace("</data>",
                "    <orionpath path=\"" + path + "\"/>\r\n" +
                "    <uopath path=\"" + game + "\"/>\r\n" +
                "</data>");
            File.WriteAllText(config, x, new System.Text.UTF8Encoding(false));
        }
    }

    // ClassicUO reads its client path from its own settings.json, seeded with
    // the defaults for this client (server, 6.0.3.0, the unpacked Game).
    static void FixClassicUO(string here)
    {
        string game = Path.Combine(here, "Game");
        // JSON needs doubled backslashes, so C:\Client\Game is written as C:\\Client\\Game.
        string gameJson = game.Replace("\\", "\\\\");
        string json =
            "{\r\n" +
            "  \"username\": \"\",\r\n" +
            "  \"password\": \"\",\r\n" +
            "  \"ip\": \"game-server.example\",\r\n" +
            "  \"port\": 5005,\r\n" +
            "  \"ultimaonlinedirectory\": \"" + gameJson + "\",\r\n" +
            "  \"profilespath\": \"\",\r\n" +
            "  \"clientversion\": \"6.0.3.0\",\r\n" +
            "  \"lastcharactername\": \"\",\r\n" +
            "  \"last_server_name\": \"ZENBETRA\",\r\n" +
            "  \"encryption\": 0,\r\n" +
            "  \"use_verdata\": false,\r\n" +
            "  \"saveaccount\": false,\r\n" +
            "  \"autologin\": false,\r\n" +
            "  \"reconnect\": false,\r\n" +
            "  \"login_music\": true,\r\n" +
            "  \"plugins\": []\r\n" +
            "}\r\n";
        // The whole file is overwritten on every launch, dropping any saved username or settings.
        File.WriteAllText(Path.Combine(here, "ClassicUO\\settings.json"), json, new System.Text.UTF8Encoding(false));
    }
}
