/*
 * Drives the launcher's side of a login. It finds where the program is installed, loads and saves
 * a small JSON config under the user's application data, asks the shard's web API for a
 * short-lived token, and starts the ClassicUO client with that token as the password. Before
 * starting the client it writes the login into ClassicUO's settings and profile JSON files and
 * also passes the same values on the command line. On macOS the client's output is copied to a
 * launch log that ReadLaunchLog can show. CloseUnusedClient stops a client and blanks the stored
 * password again.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Threading.Tasks;

namespace Demigod;

/// <summary>
/// Persisted launcher settings, round-tripped as JSON through ConfigPath by LoadConfig and
/// SaveConfig; unset values stay null or false.
/// </summary>
public sealed class Config
{
    public string? UoPath { get; set; }
    public bool ShortcutCreated { get; set; }
    public string? LastUsername { get; set; }
}

/// <summary>
/// Shape of every reply from the shard API. The attributes map the snake_case JSON keys, and absent
/// keys leave defaults such as false and 0. Online is nullable, so a missing key stays distinct
/// from false.
/// </summary>
public sealed class ApiReply
{
    [JsonPropertyName("ok")] public bool Ok { get; set; }
    [JsonPropertyName("error")] public string? Error { get; set; }
    [JsonPropertyName("token")] public string? Token { get; set; }
    [JsonPropertyName("expires_in")] public int ExpiresIn { get; set; }
    [JsonPropertyName("host")] public string? Host { get; set; }
    [JsonPropertyName("port")] public int Port { get; set; }
    [JsonPropertyName("used")] public bool Used { get; set; }
    [JsonPropertyName("seen")] public bool Seen { get; set; }
    [JsonPropertyName("expired")] public bool Expired { get; set; }
    [JsonPropertyName("online")] public bool? Online { get; set; }
}

public static class LauncherCore
{
    /// <summary>
    /// One shared client serves all API calls; a request slower than 15 seconds throws instead of
    /// hanging the launcher.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };

    /// <summary>
    /// Folder holding the launcher's files. On macOS it is the folder that contains the .app
    /// bundle; otherwise it is the executable's own folder, or AppContext.BaseDirectory when the
    /// process path has no directory.
    /// </summary>
    public static string InstallRoot
    {
        get
        {
            var exeDir = Path.GetDirectoryName(Environment.ProcessPath) ?? AppContext.BaseDirectory;
            var bundle = MacAppBundle;
            return bundle != null ? Path.GetDirectoryName(bundle) ?? exeDir : exeDir;
        }
    }

    // On macOS the executable lives in Name.app/Contents/MacOS; returns the .app folder.
    public static string? MacAppBundle
    {
        get
        {
            // Each name is checked: .app case-insensitively, Contents and MacOS case-sensitively.
            // Any mismatch, or a path too short to climb three levels, returns null.
            if (!OperatingSystem.IsMacOS() || Environment.ProcessPath is not { } exe) return null;
            var macOsDir = Path.GetDirectoryName(exe);
            var contentsDir = macOsDir == null ? null : Path.GetDirectoryName(macOsDir);
            var bundle = contentsDir == null ? null : Path.GetDirectoryName(contentsDir);
            if (bundle != null && bundle.EndsWith(".app", StringComparison.OrdinalIgnoreCase)
                && string.Equals(Path.GetFileName(contentsDir), "Contents", StringComparison.Ordinal)
                && string.Equals(Path.GetFileName(macOsDir), "MacOS", StringComparison.Ordinal))
                return bundle;
            return null;
        }
    }

    /// <summary>
    /// Getting the path also creates the application-data folder, so SaveConfig can write without
    /// checking for it first.
    /// </summary>
    public static string ConfigPath
    {
        get
        {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), Shard.AppDataFolder);
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, "launcher.json");
        }
    }
    public static string ClassicUoDir => Path.Combine(InstallRoot, "ClassicUO");
    /// <summary>
    /// Non-Windows builds may ship the binary as ClassicUO or cuo. When neither exists, the
    /// ClassicUO name is returned, so TryLaunch's existence check reports it as missing.
    /// </summary>
    public static string ClassicUoExe
    {
        get
        {
            if (OperatingSystem.IsWindows()) return Path.Combine(ClassicUoDir, "ClassicUO.exe");
            var named = Path.Combine(ClassicUoDir, "ClassicUO");
            if (File.Exists(named)) return named;
            var shortName = Path.Combine(ClassicUoDir, "cuo");
            return File.Exists(shortName) ? shortName : named;
        }
    }

    public static string BundledClientDir => Path.Combine(InstallRoot, "Client");
    public static bool IsBundledClient => IsValidUoPath(BundledClientDir);
    /// <summary>
    /// Prefers the saved path, then the bundled Client folder. If neither is valid, the saved value
    /// is returned, possibly null, and TryLaunch then rejects it.
    /// </summary>
    public static string ResolvedUoPath(Config config) =>
        IsValidUoPath(config.UoPath) ? config.UoPath! :
        IsValidUoPath(BundledClientDir) ? BundledClientDir : config.UoPath!;

    /// <summary>
    /// Posts the credentials once. Only when retry is set, and the first reply lacks Ok together
    /// with a non-blank token, does it post a second time and return that reply instead. An
    /// exception from the first call propagates without a retry.
    /// </summary>
    public static async Task<ApiReply?> RequestTokenAsync(string username, string password, bool retry)
    {
        var first = await PostApiAsync(Shard.LauncherLoginApi, new { username, password });
        if (first?.Ok == true && !string.IsNullOrWhiteSpace(first.Token)) return first;
        return retry ? await PostApiAsync(Shard.LauncherLoginApi, new { username, password }) : first;
    }

    /// <summary>
    /// Sends the payload as a JSON body and parses the body whatever the HTTP status is, so API
    /// errors arrive as a reply with Ok false. A body that is not JSON throws, and a JSON null
    /// yields null.
    /// </summary>
    public static async Task<ApiReply?> PostApiAsync(string url, object payload)
    {
        using var req = new HttpRequestMessage(HttpMethod.Post, url);
        req.Content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json");
        using var resp = await Http.SendAsync(req);
        var text = await resp.Content.ReadAsStringAsync();
        return JsonSerializer.Deserialize<ApiReply>(text);
    }

    /// <summary>
    /// Any failure, including timeouts and unparseable bodies, becomes null, so callers cannot tell
    /// a failed check from an absent reply.
    /// </summary>
    public static async Task<ApiReply?> TokenStatus(string token)
    {
        try { return await PostApiAsync(Shard.TokenStatusApi, new { token }); }
        catch { return null; }
    }

    /// <summary>
    /// Checks the UO folder and the client binary, copies Clilocs.txt, writes the session into the
    /// settings files, then starts the client. On false, error holds a message for the player and
    /// cuo stays null. Exceptions from writing the settings files are outside the try block and
    /// reach the caller.
    /// </summary>
    public static bool TryLaunch(string username, string token, string host, string port, string uoPath, out Process? cuo, out string error)
    {
        error = "";
        cuo = null;
        if (!IsValidUoPath(uoPath)) { error = "Select the folder that contains your Ultima Online 7.0.20 client.exe."; return false; }
        if (!File.Exists(ClassicUoExe)) { error = "ClassicUO is missing from this launcher folder. Re-download Demigod."; return false; }
        TryPatchClilocs(uoPath);

        var encrypted = EncryptCuoPassword(token);
        WriteClassicUoSession(username, encrypted, host, port, uoPath);

        var args = new[]
        {
            "-ip", host, "-port", port, "-encryption", Shard.Encryption,
            "-clientversion", Shard.ClientVersion, "-uopath", uoPath,
            "-username", username, "-password", token, "-password_enc", encrypted,
            "-autologin", "true", "-saveaccount", "false", "-skiploginscreen", "-reconnect", "false"
        };

        try
        {
            if (OperatingSystem.IsMacOS())
            {
                try
                {
                    // Sets the binary to rwxr-xr-x so it can be executed. A failure here is
                    // ignored and left for Process.Start to surface.
                    File.SetUnixFileMode(ClassicUoExe,
                        UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute |
                        UnixFileMode.GroupRead | UnixFileMode.GroupExecute |
                        UnixFileMode.OtherRead | UnixFileMode.OtherExecute);
                }
                catch { }
            }

            var psi = new ProcessStartInfo
            {
                FileName = ClassicUoExe,
                WorkingDirectory = ClassicUoDir,
                UseShellExecute = false
            };
            foreach (var arg in args) psi.ArgumentList.Add(arg);
            // When the bundled MoltenVK driver manifest exists, VK_ICD_FILENAMES points the Vulkan
            // loader at it.
            var mvkIcd = Path.Combine(ClassicUoDir, "vulkan", "icd.d", "MoltenVK_icd.json");
            if (OperatingSystem.IsMacOS() && File.Exists(mvkIcd))
                psi.Environment["VK_ICD_FILENAMES"] = mvkIcd;

            if (OperatingSystem.IsMacOS())
            {
                // Removing the old log first means ReadLaunchLog never shows output from an
                // earlier run, even if this start fails.
                try { File.Delete(LaunchLogPath); } catch { }
                psi.RedirectStandardOutput = true;
                psi.RedirectStandardError = true;
            }

            cuo = Process.Start(psi);
            // Redirection is set only on macOS, so only there is output captured. Redirected
            // streams must be read, or the client could block on a full pipe.
            if (cuo != null && psi.RedirectStandardError) CaptureLaunchLog(cuo);
            return true;
        }
        catch (Exception ex) { error = "Could not start ClassicUO: " + ex.Message; return false; }
    }

    public static string LaunchLogPath => Path.Combine(ClassicUoDir, "launch.log");
    public static string ReadLaunchLog()
    {
        try
        {
            if (!File.Exists(LaunchLogPath)) return "";
            var text = File.ReadAllText(LaunchLogPath).Trim();
            // Returns only the last 700 characters of the trimmed text. A missing or unreadable
            // log gives an empty string.
            return text.Length > 700 ? text[^700..] : text;
        }
        catch { return ""; }
    }

    private static void CaptureLaunchLog(Process cuo)
    {
        // FileShare.ReadWrite lets ReadLaunchLog open the file while the client still writes.
        // AutoFlush makes each line visible at once. Synchronized, because stdout and stderr
        // lines arrive on two threads.
        var log = TextWriter.Synchronized(new StreamWriter(new FileStream(LaunchLogPath, FileMode.Create, FileAccess.Write, FileShare.ReadWrite))
        {
            AutoFlush = true
        });
        void Write(string? line)
        {
            if (line == null) return;
            try { log.WriteLine(line); } catch { }
        }
        cuo.OutputDataReceived += (_, e) => Write(e.Data);
        cuo.ErrorDataReceived += (_, e) => Write(e.Data);
        cuo.BeginOutputReadLine();
        cuo.BeginErrorReadLine();
        // The writer is closed when the client exits. EnableRaisingEvents must be set for Exited
        // to fire at all.
        cuo.Exited += (_, _) => { try { log.Dispose(); } catch { } };
        cuo.EnableRaisingEvents = true;
    }

    /// <summary>
    /// Asks the client to close. If it is still running after two seconds, or the request throws,
    /// the client is killed together with its child processes.
    /// </summary>
    public static void CloseUnusedClient(Process cuo)
    {
        try
        {
            cuo.CloseMainWindow();
            if (!cuo.WaitForExit(2000)) cuo.Kill(true);
        }
        catch
        {
            try { cuo.Kill(true); } catch { }
        }

        // Never leave a fresh password behind after the player cancels login.
        try
        {
            var settingsPath = Path.Combine(ClassicUoDir, "settings.json");
            if (!File.Exists(settingsPath)) return;
            // Only the top-level settings.json is cleared here; profile files written by
            // WriteClassicUoSession keep their values.
            if (JsonNode.Parse(File.ReadAllText(settingsPath)) is not JsonObject json) return;
            json["password"] = ""; json["password_enc"] = ""; json["autologin"] = false;
            File.WriteAllText(settingsPath, json.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
        }
        catch { }
    }

    /// <summary>
    /// A usable UO folder needs client.exe plus tiledata in either .mul or .uop form. A null, blank
    /// or missing folder fails.
    /// </summary>
    public static bool IsValidUoPath(string? dir)
    {
        if (string.IsNullOrWhiteSpace(dir) || !Directory.Exists(dir)) return false;
        if (!File.Exists(Path.Combine(dir, "client.exe"))) return false;
        return File.Exists(Path.Combine(dir, "tiledata.mul")) || File.Exists(Path.Combine(dir, "tiledata.uop"));
    }

    /// <summary>
    /// A missing, unreadable or malformed config gives defaults, and a document that is JSON null
    /// also gives a fresh Config.
    /// </summary>
    public static Config LoadConfig()
    {
        try
        {
            if (File.Exists(ConfigPath))
                return JsonSerializer.Deserialize<Config>(File.ReadAllText(ConfigPath)) ?? new Config();
        }
        catch { }
        return new Config();
    }

    /// <summary>
    /// Exceptions from writing the file are not caught here.
    /// </summary>
    public static void SaveConfig(Config cfg) =>
        File.WriteAllText(ConfigPath, JsonSerializer.Serialize(cfg, new JsonSerializerOptions { WriteIndented = true }));

    /// <summary>
    /// Uses the machine name as a repeating XOR key and writes each byte as two hex digits after a
    /// "1-" prefix. For example, source AB with machine PC gives 0x41^0x50=11 and 0x42^0x43=01, so
    /// the result is 1-1101. An empty source or machine name gives an empty string.
    /// </summary>
    private static string EncryptCuoPassword(string source)
    {
        if (string.IsNullOrEmpty(source))
            return "";

        string machine = Environment.MachineName ?? "";
        if (machine.Length == 0)
            return "";

        byte[] bytes = Encoding.ASCII.GetBytes(source);
        var sb = new StringBuilder(source.Length * 2 + 2);
        sb.Append("1-");
        int keyIndex = 0;
        foreach (byte value in bytes)
        {
            sb.AppendFormat("{0:X2}", (byte)(value ^ machine[keyIndex++]));
            if (keyIndex >= machine.Length)
                keyIndex = 0;
        }

        return sb.ToString();
    }

    private static void WriteClassicUoSession(string username, string encrypted, string host, string port, string uoPath)
    {
        // When the port text is not a number, the port falls back to Shard.Port, and then to 4593.
        // For example, an empty port uses Shard.Port.
        int parsedPort = int.TryParse(port, out var p) ? p : (int.TryParse(Shard.Port, out var dp) ? dp : 4593);

        var files = new List<string>
        {
            Path.Combine(ClassicUoDir, "settings.json"),
            Path.Combine(ClassicUoDir, "demigod-login.json"),
        };

        var profileRoots = new List<string>
        {
            Path.Combine(ClassicUoDir, "Data", "Profiles"),
        };
        // With shared settings on, the per-user ClassicUO folders are searched too, ahead of the
        // launcher's own profile folder.
        if (Shard.SharedClassicUoSettings)
        {
            profileRoots.Insert(0, Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "ClassicUO"));
            profileRoots.Insert(0, Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "ClassicUO"));
        }

        foreach (var root in profileRoots)
        {
            if (!Directory.Exists(root))
                continue;

            // Every matching file in any subfolder is patched, so each saved profile receives the
            // new login.
            foreach (var profile in Directory.GetFiles(root, "*.json", SearchOption.AllDirectories))
            {
                var name = Path.GetFileName(profile);
                if (name.Equals("settings.json", StringComparison.OrdinalIgnoreCase) ||
                    name.Equals("profile.json", StringComparison.OrdinalIgnoreCase) ||
                    name.Equals("globalprofile.json", StringComparison.OrdinalIgnoreCase) ||
                    name.Equals("default.json", StringComparison.OrdinalIgnoreCase))
                {
                    files.Add(profile);
                }
            }
        }

        // The case-insensitive Distinct makes a path listed twice get patched only once.
        foreach (var file in files.Distinct(StringComparer.OrdinalIgnoreCase))
            PatchSettingsFile(file, username, encrypted, host, parsedPort, uoPath);
    }

    /// <summary>
    /// Keeps every existing key and overwrites only the login fields. A missing, unparseable or
    /// non-object file is replaced by a new object.
    /// </summary>
    private static void PatchSettingsFile(string path, string username, string encrypted, string host, int port, string uoPath)
    {
        JsonObject json;
        try
        {
            json = File.Exists(path)
                ? JsonNode.Parse(File.ReadAllText(path)) as JsonObject ?? new JsonObject()
                : new JsonObject();
        }
        catch { json = new JsonObject(); }

        json["username"] = username;
        // Both password fields hold the encoded token; the plain token appears only on the command
        // line.
        json["password"] = encrypted;
        json["password_enc"] = encrypted;
        json["ip"] = host;
        json["port"] = port;
        // Encryption is stored as a number, or 0 when Shard.Encryption is not an integer.
        json["encryption"] = int.TryParse(Shard.Encryption, out var encryption) ? encryption : 0;
        json["autologin"] = true;
        json["saveaccount"] = false;
        json["reconnect"] = false;
        json["clientversion"] = Shard.ClientVersion;
        json["ultimaonlinedirectory"] = uoPath;

        var dir = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        File.WriteAllText(path, json.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
    }

    /// <summary>
    /// Copies the first Clilocs.txt found, checking the root before the Client folder, over the one
    /// in the UO folder. A failed copy is ignored, and the second source is not tried.
    /// </summary>
    private static void TryPatchClilocs(string uoPath)
    {
        var dest = Path.Combine(uoPath, "Clilocs.txt");
        foreach (var source in new[]
        {
            Path.Combine(InstallRoot, "Clilocs.txt"),
            Path.Combine(InstallRoot, "Client", "Clilocs.txt"),
        })
        {
            if (File.Exists(source))
            {
                try { File.Copy(source, dest, overwrite: true); } catch { }
                return;
            }
        }
    }
}
