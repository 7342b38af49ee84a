/*
 * Runs GameProcess against small shell scripts. The tests check that launch data reaches the
 * client on stdin, that its stdout and stderr land in client.log, and that cancelling kills it and
 * RunAsync refuses a second client while one runs.
 */
using System.Diagnostics;
using System.Text;

namespace Brivilix.Launcher.Tests;

public class GameProcessTests
{
    static string Client(string body)
    {
        var path = Path.Combine(Temp.Directory(), "client.sh");
        File.WriteAllText(path, "#!/bin/sh\n" + body + "\n");
        // A script needs the execute bit, so these tests rely on a Unix chmod.
        Process.Start("chmod", $"+x \"{path}\"")!.WaitForExit();
        return path;
    }

    [Fact]
    public async Task LaunchDataReachesTheClientAndItsOutputTheLog()
    {
        var directory = Temp.Directory();
        var started = false;
        using var game = new GameProcess();
        // The script prints its arguments and copies stdin. It then ends that line with echo,
        // since the JSON has no newline, and writes one line to stderr.
        await game.RunAsync(Client("echo \"args: $*\"; cat; echo; echo failure >&2"), directory, Encoding.UTF8.GetBytes("{\"locale\":\"en\"}"), () => started = true);
        Assert.True(started);
        Assert.False(game.IsRunning);
        var log = File.ReadAllLines(Path.Combine(directory, "client.log"));
        Assert.Contains("args: -platform-stdin", log);
        Assert.Contains("{\"locale\":\"en\"}", log);
        Assert.Contains("failure", log);
    }

    [Fact]
    public async Task CancelKillsTheClient()
    {
        using var cancel = new CancellationTokenSource();
        using var game = new GameProcess();
        // exec makes sleep replace the shell, and the started callback cancels the run after 500
        // ms.
        var run = game.RunAsync(Client("exec sleep 60"), Temp.Directory(), [], () => cancel.CancelAfter(500), cancel.Token);
        var watch = Stopwatch.StartNew();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => run);
        Assert.True(watch.Elapsed < TimeSpan.FromSeconds(30));
        Assert.False(game.IsRunning);
        // A second RunAsync while the first is running must throw InvalidOperationException. The
        // finally stops the first run and awaits it, so nothing outlives the test.
        await Assert.ThrowsAsync<InvalidOperationException>(async () =>
        {
            var first = game.RunAsync(Client("exec sleep 60"), Temp.Directory(), [], () => { });
            try { await game.RunAsync(Client("true"), Temp.Directory(), [], () => { }); }
            finally { game.Stop(); await first; }
        });
    }
}
