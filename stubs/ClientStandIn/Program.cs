// Stand-in for the game client executables that the ZENBETRA and Demigod launchers start (Orion
// Launcher, ClassicUO). It is not a game client: it prints, and appends to stand-in.log in its
// working folder, with what arguments and in which folder it was started. Given -ip, -port,
// -username and -password it connects to that game login port and logs in with them (one line
// "LOGIN username password"), printing the answer. It then runs until it is closed.
// CLIENT_STANDIN_EXIT=N makes it write Logs/client.txt and exit at once with code N instead;
// CLIENT_STANDIN_LOGIN=0 makes it skip the login (a client that never logs in).
using System.Net.Sockets;

var here = Environment.CurrentDirectory;
var line = $"client stand-in started in {here} with: {string.Join(" ", args)}";
Console.WriteLine(line);
File.AppendAllText(Path.Combine(here, "stand-in.log"), line + Environment.NewLine);

if (int.TryParse(Environment.GetEnvironmentVariable("CLIENT_STANDIN_EXIT"), out var code))
{
    Directory.CreateDirectory(Path.Combine(here, "Logs"));
    File.WriteAllLines(Path.Combine(here, "Logs", "client.txt"), ["loading client files", "no usable graphics device found", $"exiting with code {code}"]);
    return code;
}

string? Argument(string name) => Array.IndexOf(args, name) is var i and >= 0 && i + 1 < args.Length ? args[i + 1] : null;
if (Environment.GetEnvironmentVariable("CLIENT_STANDIN_LOGIN") != "0" && Argument("-ip") is { } ip && int.TryParse(Argument("-port"), out var port))
{
    using var client = new TcpClient(ip, port);
    var stream = client.GetStream();
    var writer = new StreamWriter(stream) { AutoFlush = true };
    var reader = new StreamReader(stream);
    writer.WriteLine($"LOGIN {Argument("-username")} {Argument("-password")}");
    Console.WriteLine("game server: " + reader.ReadLine());
    // Stays connected until the server or a kill ends it.
    while (reader.ReadLine() is { } message) Console.WriteLine("game server: " + message);
    return 0;
}
Thread.Sleep(Timeout.Infinite);
return 0;
