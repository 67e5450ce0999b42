using System.Diagnostics;
using Evralin.Runtime.Common.Processes;

namespace Host;

/// <summary>
/// Startet den Updater (<c>ZalneTro updater --watch --root &lt;DataRoot&gt; --install-root &lt;InstallRoot&gt;</c>) und
/// startet ihn nach <see cref="HostOptions.UpdaterRestartDelay"/> neu, wenn er nicht mit 0 endet; <see cref="Stop"/>
/// beendet ihn (der Updater kennt keinen geordneten Stopp). <c>args</c> stehen vor den Updater-Argumenten.
/// </summary>
public sealed class UpdaterSupervisor(HostPaths paths, HostOptions options, Action<string> log, string exe,
    IReadOnlyList<string>? args) : IDisposable
{
    private readonly CancellationTokenSource _stop = new();
    private readonly object _gate = new();
    private Process? _process;
    private Task? _watch;

    public void Start() => _watch = Task.Run(WatchAsync);

    private async Task WatchAsync()
    {
        // Extra args come first, then the updater arguments. With args null only the updater part
        // remains.
        string[] arguments = [.. args ?? [], "updater", "--watch", "--root", paths.DataRoot, "--install-root", paths.InstallRoot];
        while (!_stop.IsCancellationRequested)
        {
            Process process;
            try
            {
                // Stop cancels under this same lock, so either this check sees the cancellation or
                // Stop sees _process and kills it. A process cannot be started unnoticed after
                // Stop.
                lock (_gate)
                {
                    if (_stop.IsCancellationRequested) return;
                    process = _process = Process.Start(new ProcessStartInfo(exe, arguments) { UseShellExecute = false })!;
                }
            }
            catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
            {
                log($"Updater {exe} nicht startbar ({ex.Message}) — neuer Versuch in {options.UpdaterRestartDelay}.");
                if (!await DelayAsync()) return;
                continue;
            }
            log($"Updater gestartet (pid {process.Id}).");
            // A cancelled wait ends supervision; the process itself is ended by Stop.
            try { await process.WaitForExitAsync(_stop.Token).ConfigureAwait(false); }
            catch (OperationCanceledException) { return; }
            // Exit code 0 ends supervision for good. Any other code restarts after
            // UpdaterRestartDelay.
            if (process.ExitCode == 0)
            {
                log("Updater endete mit 0 — kein Neustart.");
                return;
            }
            log($"Updater endete mit {process.ExitCode} — Neustart in {options.UpdaterRestartDelay}.");
            // _process is cleared under the lock before Dispose, so Stop never kills an already
            // disposed process.
            lock (_gate) _process = null;
            process.Dispose();
            if (!await DelayAsync()) return;
        }
    }

    /// <summary>
    /// Returns false when Stop cancels during the delay, which ends the watch loop.
    /// </summary>
    private async Task<bool> DelayAsync()
    {
        try { await Task.Delay(options.UpdaterRestartDelay, _stop.Token).ConfigureAwait(false); return true; }
        catch (OperationCanceledException) { return false; }
    }

    public void Stop()
    {
        lock (_gate)
        {
            _stop.Cancel();
            if (_process is { } process)
            {
                ProcessKill.TreeBestEffort(process, log, "Updater");
                // Waits at most KillGrace for the process to exit after the kill.
                process.WaitForExit(options.KillGrace);
            }
        }
        // The watch task gets KillGrace to finish. A fault in it is swallowed so Stop does not
        // throw.
        try { _watch?.Wait(options.KillGrace); } catch (AggregateException) { }
    }

    public void Dispose()
    {
        Stop();
        _process?.Dispose();
        _stop.Dispose();
    }
}
