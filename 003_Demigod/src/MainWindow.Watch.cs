using System;
using System.Diagnostics;
using System.Threading.Tasks;

namespace Demigod;

internal sealed partial class MainWindow
{
    /// <summary>
    /// Polls the token's state once a second. The launcher exits once the client has logged in with
    /// the token; a client that exits first, or a token that expires unused, ends in ShowError.
    /// </summary>
    private async void WatchLoginThenExit(Process process, string token, int expiresSeconds)
    {
        _watching = true;
        _status.Text = "Waiting for the client to log in…";
        var deadline = DateTime.UtcNow.AddSeconds(expiresSeconds);
        while (true)
        {
            await Task.Delay(1000);
            if (process.HasExited)
            {
                var log = LauncherCore.ReadLaunchLog();
                await StopWatching("The client closed before logging in." + (log.Length > 0 ? "\n\n" + log : ""));
                return;
            }
            var status = await LauncherCore.TokenStatus(token);
            if (status is { Ok: true, Used: true } && status.Online != false)
            {
                _watching = false;
                Close();
                return;
            }
            if (status is { Ok: true, Expired: true } || DateTime.UtcNow > deadline)
            {
                // The unused client is closed and the password it saved is wiped.
                LauncherCore.CloseUnusedClient(process);
                await StopWatching("The login expired before the client signed in. Press play to try again.");
                return;
            }
        }
    }

    private async Task StopWatching(string message)
    {
        _watching = false;
        // The window may have been hidden while watching; the error needs it on screen.
        Show();
        await ShowError(message);
    }
}
