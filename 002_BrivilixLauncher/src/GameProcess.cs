/*
 * Starts the game executable in a working directory and sends the bootstrap bytes over standard
 * input before closing it. Its stdout and stderr are written to client.log, the started callback
 * is invoked, and the method waits for exit. _process holds the running process so that IsRunning
 * blocks a second start and Stop can kill the process tree.
 */
using System.Diagnostics;
using System.IO;

namespace Brivilix.Launcher;

public sealed class GameProcess : IDisposable
{
    private Process? _process;
    public bool IsRunning => _process is { HasExited: false };

    public async Task RunAsync(string executable, string directory, byte[] bootstrap, Action started, CancellationToken cancellation = default)
    {
        if (IsRunning) throw new InvalidOperationException("The game is already running.");
        Directory.CreateDirectory(directory);
        var start = new ProcessStartInfo(Path.GetFullPath(executable))
        {
            WorkingDirectory = Path.GetFullPath(directory),
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true
        };
        start.ArgumentList.Add("-platform-stdin");
        using var process = new Process { StartInfo = start };
        // The log is overwritten on each run.
        using var log = new StreamWriter(Path.Combine(directory, "client.log"), false);
        var logLock = new object();
        // Output and error events may arrive on different threads, so writes share one lock and
        // are flushed line by line.
        process.OutputDataReceived += (_, args) => { if (args.Data is not null) lock (logLock) { log.WriteLine(args.Data); log.Flush(); } };
        process.ErrorDataReceived += (_, args) => { if (args.Data is not null) lock (logLock) { log.WriteLine(args.Data); log.Flush(); } };
        cancellation.ThrowIfCancellationRequested();
        if (!process.Start()) throw new IOException("The game could not be started.");
        _process = process;
        try
        {
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            await process.StandardInput.BaseStream.WriteAsync(bootstrap, cancellation);
            // Closing stdin marks the end of the bootstrap data for the child.
            process.StandardInput.Close();
            started();
            await process.WaitForExitAsync(cancellation);
            // The parameterless WaitForExit also waits for the redirected output handlers to
            // finish.
            process.WaitForExit();
        }
        finally
        {
            // If the run was cancelled or failed, the process tree is killed before the log writer
            // is disposed.
            Stop();
            process.WaitForExit();
            _process = null;
        }
    }
    public void Stop()
    {
        // The exception is caught for a process that exits between the check and the kill.
        try { if (IsRunning) _process!.Kill(true); }
        catch (InvalidOperationException) { }
    }
    public void Dispose() => Stop();
}
