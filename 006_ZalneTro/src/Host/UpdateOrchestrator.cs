using Evralin.Runtime.Common.Contracts;
using Evralin.Runtime.Common.Files;
using Evralin.Runtime.Common.Versions;

namespace Host;

/// <summary>
/// Führt ein vorbereitetes Update aus (§6.3), Schritt für Schritt nach <see cref="SwitchStep.HostOrder"/> mit
/// <c>state\switch-progress.json</c>: Server stoppen, Datenbank stoppen, Sicherung <c>pre-update-&lt;version&gt;</c>,
/// Ziel-Slot erneut prüfen, dann <c>update-in-progress.json</c> und <c>flip-request.json</c> schreiben und
/// <c>slot-ready.json</c> entfernen — umschalten muss der Launcher (Exit 10). Scheitert ein Schritt, läuft die
/// Kette wieder an.
/// </summary>
public sealed class UpdateOrchestrator : IDisposable
{
    private readonly HostPaths _paths;
    private readonly IChain _chain;
    private readonly AppApiClient _app;
    private readonly PreUpdateBackup _backup;
    private readonly SlotReverifier _reverifier;
    private readonly Reporting.IReporter _reporter;
    private readonly Action<string> _log;
    private readonly Action<string> _critical;
    /// <summary>
    /// Stays set until ResetSlotReadySignal, so several file events before the next wait collapse
    /// into one wake-up.
    /// </summary>
    private readonly ManualResetEvent _signal = new(false);
    private readonly FileSystemWatcher _watcher;
    private string? _lastInvalid;

    public UpdateOrchestrator(HostPaths paths, HostOptions options, SiteConfig site, IChain chain, AppApiClient app,
        PreUpdateBackup backup, SlotReverifier reverifier, Reporting.IReporter reporter, Action<string> log, Action<string> critical)
    {
        _paths = paths;
        _chain = chain;
        _app = app;
        _backup = backup;
        _reverifier = reverifier;
        _reporter = reporter;
        _log = log;
        _critical = critical;
        // The directory must exist before the watcher is constructed, because FileSystemWatcher
        // rejects a missing path.
        Directory.CreateDirectory(paths.StateDir);
        // The filter is the bare file name, so only events for slot-ready.json reach the signal.
        _watcher = new FileSystemWatcher(paths.StateDir, Path.GetFileName(paths.SlotReadyFile));
        _watcher.Created += (_, _) => _signal.Set();
        _watcher.Changed += (_, _) => _signal.Set();
        // Renamed covers the file appearing under this name by a rename. Deleted is not
        // subscribed, so removing the file, as RunAsync does, does not raise the signal.
        _watcher.Renamed += (_, _) => _signal.Set();
        _watcher.EnableRaisingEvents = true;
    }

    /// <summary>Gesetzt, sobald sich <c>slot-ready.json</c> ändert.</summary>
    public WaitHandle SlotReadySignal => _signal;

    public void ResetSlotReadySignal() => _signal.Reset();

    /// <summary>Die vorgemerkte Umschaltung, wenn sie eine andere Version nennt und deren Slot vorhanden ist.</summary>
    public SlotReady? ReadValidatedSlotReady()
    {
        // A missing or unreadable file returns null without logging.
        if (!AtomicFile.TryReadJson<SlotReady>(_paths.SlotReadyFile, out var ready)) return null;
        // The checks run in this order and the first match wins: unparsable version, then the
        // already active slot, then a missing versions directory.
        string? problem = !EvralinVersion.TryParse(ready.Slot, out _) ? "keine gültige Version"
            : ready.Slot == _paths.SlotName ? "ist bereits aktiv"
            : !Directory.Exists(TargetDir(ready.Slot)) ? "Slot fehlt"
            : null;
        if (problem is null) return ready;
        // Each slot-plus-problem pair is logged only once. A file that keeps being re-read with
        // the same problem therefore does not flood the log; a new slot or a new problem is logged
        // again.
        if (_lastInvalid != ready.Slot + problem)
        {
            _lastInvalid = ready.Slot + problem;
            _log($"slot-ready.json ({ready.Slot}) übergangen: {problem}.");
        }
        return null;
    }

    public Task<UpdateOutcome> ExecuteAsync(SlotReady ready, CancellationToken ct) => RunAsync(ready, chainRunning: true, ct);

    /// <summary>Beim Start, bevor die Kette läuft: die Stopp-Schritte entfallen.</summary>
    public Task<UpdateOutcome> ExecuteAtBootAsync(SlotReady ready, CancellationToken ct) => RunAsync(ready, chainRunning: false, ct);

    /// <summary>
    /// chainRunning decides two things: whether the stop steps run or are recorded as skipped, and
    /// whether a failure restarts the chain.
    /// </summary>
    private async Task<UpdateOutcome> RunAsync(SlotReady ready, bool chainRunning, CancellationToken ct)
    {
        var target = ready.Slot;
        _log($"Update {_paths.SlotName} → {target} beginnt{(chainRunning ? "" : " (beim Start)")}.");
        _reporter.Report(ReportEvents.UpdateStarted, new Dictionary<string, string> { ["von-slot"] = _paths.SlotName, ["nach-slot"] = target });
        // Die Update-Id der App, solange der Server noch läuft (für den Abschluss auf dem neuen Slot).
        var scheduled = await _app.GetScheduledAsync(ct).ConfigureAwait(false);
        // Disposed when the method returns, on the success path and on every failure path.
        using var progress = new SwitchProgressWriter(_paths.SwitchProgressFile, _paths.SlotName, target, _log);
        try
        {
            if (chainRunning)
            {
                progress.Start(SwitchStep.StopServer);
                // The callback splits one StopAsync call into two progress steps. When it is
                // invoked, StopServer is recorded as done and StopDb as started.
                await _chain.StopAsync(ct, () =>
                {
                    progress.Done(SwitchStep.StopServer);
                    progress.Start(SwitchStep.StopDb);
                }).ConfigureAwait(false);
                progress.Done(SwitchStep.StopDb);
            }
            else
            {
                progress.Skip(SwitchStep.StopServer, "Kette lief nicht");
                progress.Skip(SwitchStep.StopDb, "Kette lief nicht");
            }

            // The backup runs only after both stop steps have been completed or skipped.
            progress.Start(SwitchStep.Backup);
            if (!_backup.Run(target, out var backupFailure)) return await FailAsync(progress, $"Sicherung: {backupFailure}", chainRunning, ct);
            progress.Done(SwitchStep.Backup);

            progress.Start(SwitchStep.Reverify);
            if (!_reverifier.Verify(TargetDir(target), out var verifyFailure)) return await FailAsync(progress, $"Prüfung: {verifyFailure}", chainRunning, ct);
            progress.Done(SwitchStep.Reverify);

            progress.Start(SwitchStep.RequestFlip);
            var now = DateTimeOffset.UtcNow.ToString("O");
            // update-in-progress.json and flip-request.json share one timestamp. ready.Rollback
            // selects the flip kind "rollback" or "update".
            AtomicFile.WriteJson(_paths.UpdateInProgressFile, new UpdateInProgress(1, _paths.SlotName, target, scheduled?.Id!, now));
            AtomicFile.WriteJson(_paths.FlipRequestFile, new FlipRequest(target, now, ready.Rollback ? "rollback" : "update"));
            // slot-ready.json is removed only after both files are written. If a write throws, the
            // catch reports failure and the pending switch stays in place.
            File.Delete(_paths.SlotReadyFile);
            progress.Done(SwitchStep.RequestFlip);
            _log($"Flip auf {target} angefordert.");
            return UpdateOutcome.FlipRequested;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            return await FailAsync(progress, ex.Message, chainRunning, ct);
        }
    }

    /// <summary>
    /// restartChain is false on the boot path, so a failed boot-time update leaves the chain
    /// stopped for the caller to start.
    /// </summary>
    private async Task<UpdateOutcome> FailAsync(SwitchProgressWriter progress, string detail, bool restartChain, CancellationToken ct)
    {
        // Marks whichever step was last started as failed, with detail as its reason.
        progress.FailRunning(detail);
        _critical($"Update gescheitert: {detail}{(restartChain ? " — die Kette läuft wieder an" : "")}.");
        if (restartChain)
        {
            await _chain.StartAsync(ct).ConfigureAwait(false);
        }
        return UpdateOutcome.Failed;
    }

    /// <summary>
    /// A target version maps to its directory directly under VersionsDir, named exactly as the
    /// version string.
    /// </summary>
    private string TargetDir(string version) => Path.Combine(_paths.VersionsDir, version);

    public void Dispose()
    {
        _watcher.Dispose();
        _signal.Dispose();
    }
}
