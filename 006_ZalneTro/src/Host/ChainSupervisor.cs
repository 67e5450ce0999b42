using System.Diagnostics;
using Evralin.Runtime.Common.Contracts;
using Evralin.Runtime.Common.Logging;
using Evralin.Runtime.Common.Processes;
using Evralin.Runtime.Common.Time;

namespace Host;

/// <summary>
/// Implementiert <see cref="IChain"/> (IMPL §5). <see cref="StartAsync"/> startet
/// mongod ZUERST (ensure) und node DANACH (IMPL §5-Kette); node wird aus dem
/// Start-Manifest gestartet, mit dessen Umgebung plus TMP/TEMP (auf das WorkTmp der App),
/// im Job Object; stdout/stderr sammelt der <see cref="ChildLogCollector"/>.
///
/// <para>Die Überwachungsschleife prüft jeden <see cref="MonitorTick"/> beide Kinder. Stirbt
/// <b>node</b>, startet sie ihn nach dem Backoff-Plan neu. Stirbt <b>mongod</b>, wird die
/// <b>ganze Kette</b> (node zuerst gestoppt) geordnet neu aufgebaut; jede Entscheidung wird
/// geloggt, nie still.</para>
/// </summary>
public sealed class ChainSupervisor : IDisposable, IChain
{
    /// <summary>Abstand der Lebendprüfung — Reaktion auf „Kind stirbt" unter einer Sekunde.</summary>
    private static readonly TimeSpan MonitorTick = TimeSpan.FromMilliseconds(500);

    /// <summary>
    /// Exit code of RunEnsure when a mongod answers on the port but the pid file names no matching
    /// process. DbDaemon returns it, and ReportEnsureFailure then refuses to start anything.
    /// </summary>
    internal const int LegacyMongodEnsureExit = 3;

    private readonly HostPaths _paths;
    private readonly HostOptions _options;
    private readonly DbDaemon _db;
    private readonly AppApiClient _app;

    private volatile ResolvedStartManifest _manifest;
    private readonly IMonotonicClock _clock;
    private readonly Action<string> _log;
    private readonly Action<string> _critical;

    private JobObject? _job;
    private RotatingLogger? _nodeLog;
    private StartedChild? _nodeChild;
    private ChildLogCollector? _nodeCollector;
    private Process? _mongodHandle;
    private CancellationTokenSource? _monitorCts;
    private Task? _monitorTask;

    // Schutz gegen gleichzeitige Neustarts sind das Lock auf _gate und der SemaphoreSlim
    // _nodeOps (StopAsync/RestartNodeAsync/Überwachung), nicht volatile allein.
    private volatile bool _stopping;
    private volatile ChainStatus _status = ChainStatus.NotStarted;
    private volatile bool _mongodUp;
    private volatile bool _nodeUp;

    // --- node-Neustart-Backoff (IMPL §5) ---
    private int _nodeBackoffIndex;
    /// <summary>
    /// Clock ticks at the last start attempt, successful or not. NextNodeBackoff compares the
    /// difference with BackoffReset.TotalMilliseconds.
    /// </summary>
    private long _nodeStableSinceTicks;
    private int _nodeGeneration;

    private readonly DockerRestore? _dockerRestore;
    private readonly object _gate = new();
    private readonly SemaphoreSlim _nodeOps = new(1, 1);

    public ChainSupervisor(
        HostPaths paths, HostOptions options, SiteConfig site, DbDaemon db, AppApiClient app,
        ResolvedStartManifest startManifest, IMonotonicClock clock, Action<string> log,
        Action<string> critical, DockerRestore? dockerRestore = null)
    {
        _paths = paths;
        _options = options;
        _db = db;
        _app = app;
        _manifest = startManifest;
        _clock = clock;
        _log = log;
        _critical = critical;
        _dockerRestore = dockerRestore;
    }

    public ChainStatus Status => _status;

    public bool MongodUp => _mongodUp;
    public bool NodeUp => _nodeUp;
    internal Process? CurrentNodeProcess
    {
        // Locked because StartNode and DisposeNodeChild replace _nodeChild under _gate.
        get { lock (_gate) return _nodeChild?.Process; }
    }
    internal Process? CurrentMongodProcess
    {
        get { lock (_gate) return _mongodHandle; }
    }
    internal JobObject? Job => _job;

    /// <summary>Wievielter node-Start in diesem Dienstlauf (Diagnose).</summary>
    internal int NodeGeneration
    {
        get { lock (_gate) return _nodeGeneration; }
    }

    /// <summary>Test-Naht: hängt ein bereits gestartetes node-Kind samt Log-Sammler an.</summary>
    internal void AttachNodeChildForTest(StartedChild child, RotatingLogger log)
    {
        lock (_gate)
        {
            // The old child goes first, which blocks until its log drains finish.
            DisposeNodeChild();
            _nodeChild = child;
            _nodeCollector = new ChildLogCollector(child, log);
            _nodeUp = true;
        }
    }

    /// <summary>
    /// IMPL §5-Kette, Ordnung ist wichtig: zuerst mongod (ensure, dann per pid-Datei geöffnet),
    /// node nur danach. Fehlschläge werfen nicht: sie werden als kritisch gemeldet und die
    /// Kette bleibt Degraded.
    /// </summary>
    public Task StartAsync(CancellationToken ct)
    {
        try
        {
            lock (_gate)
            {
                _status = ChainStatus.Starting;
                _stopping = false;

                JobObject? maybeJob = null;
                if (OperatingSystem.IsWindows())
                {
                    _job = JobObject.CreateKillOnClose();
                    maybeJob = _job;
                }

                // RunEnsure blocks while _gate is held, polling until mongod answers or
                // MongodStartTimeout passes. Readers of CurrentNodeProcess and NodeGeneration wait
                // that long.
                var ensureExit = _db.RunEnsure(maybeJob, ct);
                if (ensureExit != 0)
                {
                    ReportEnsureFailure(ensureExit, afterMongodDeath: false);
                    _status = ChainStatus.Degraded;
                    return Task.CompletedTask;
                }

                // Only this handle is polled for mongod death. Without it the chain is not
                // started, even though ensure succeeded.
                _mongodHandle = _db.OpenMongodFromPidFile();
                if (_mongodHandle == null)
                {
                    _critical("ChainSupervisor: mongod.pid nach erfolgreichem 'ensure' " +
                              "nicht lesbar oder kein laufender Prozess dahinter — Kette wird nicht gestartet.");
                    _status = ChainStatus.Degraded;
                    return Task.CompletedTask;
                }
                _mongodUp = true;

                // A pending restore runs after mongod answers and before node starts. A false
                // result leaves mongod running without node.
                if (_dockerRestore != null && !_dockerRestore.RunIfPending(ct))
                {
                    _status = ChainStatus.Degraded;
                    return Task.CompletedTask;
                }

                if (!StartNode())
                {
                    _status = ChainStatus.Degraded;
                    return Task.CompletedTask;
                }

                _status = ChainStatus.Running;
                _log($"ChainSupervisor: Kette läuft — mongod pid {_mongodHandle.Id}, " +
                    $"node-Generation {_nodeGeneration} (§5-Reihenfolge).");
            }

            // The monitor is started only on the Running path. None of the Degraded returns above
            // start it, so nothing in this class retries them.
            _monitorCts = new CancellationTokenSource();
            _monitorTask = Task.Run(() => MonitorLoopAsync(_monitorCts.Token));
        }
        catch (Exception ex)
        {
            _critical("ChainSupervisor: StartAsync unerwartet fehlgeschlagen: " + ex.Message);
            _status = ChainStatus.Degraded;
        }
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken ct) => StopAsync(ct, null);

    /// <summary>
    /// Geordnetes Herunterfahren: zuerst node (Shutdown-POST aufs App-API, sonst Kill des
    /// Prozessbaums), dann einmal <paramref name="onServerStopped"/>, erst dann mongod.
    /// Ausnahmen aus <paramref name="onServerStopped"/> werden verschluckt.
    /// </summary>
    public async Task StopAsync(CancellationToken ct, Action? onServerStopped)
    {
        try
        {
            // Set before cancelling, so that every await in the loop and in HandleNodeDeathAsync
            // sees it and returns without restarting anything.
            _stopping = true;
            _monitorCts?.Cancel();
            if (_monitorTask != null)
            {
                // Waiting for the loop before taking _nodeOps ensures no backoff restart can start
                // a node after the orderly stop.
                try { await _monitorTask.ConfigureAwait(false); }
                catch (Exception ex) { _log($"ChainSupervisor: Überwachungsschleife endete beim Stop mit Fehler: {ex.Message}"); }
            }

            // Kein ct am WaitAsync: der geordnete Stop läuft auch bei abgebrochenem Token vollständig.
            await _nodeOps.WaitAsync(CancellationToken.None).ConfigureAwait(false);
            try
            {
                await StopNodeOrderlyAsync(ct).ConfigureAwait(false);
                // Fehler im Callback dürfen den geordneten Stop nicht abbrechen.
                try { onServerStopped?.Invoke(); } catch (Exception) { }

                var maybeJob = OperatingSystem.IsWindows() ? _job : null;
                if (!_db.StopMongod(maybeJob, ct))
                {
                    _critical("ChainSupervisor: mongod reagiert weder auf 'stop' noch auf Kill über das pid-Handle.");
                }
                lock (_gate)
                {
                    // The monitor reads the handle under _gate, so it is cleared there too.
                    _mongodHandle?.Dispose();
                    _mongodHandle = null;
                }
                _mongodUp = false;
            }
            finally { _nodeOps.Release(); }

            // Stopped is set even when StopMongod returned false; that case is only reported
            // through _critical.
            _status = ChainStatus.Stopped;
        }
        catch (Exception ex)
        {
            _critical("ChainSupervisor: StopAsync unerwartet fehlgeschlagen: " + ex.Message);
            _status = ChainStatus.Degraded;
        }
    }

    // -------- Überwachung ----------------------------------------------------
    private async Task MonitorLoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            // The delay comes first, so the first check happens one tick after the start.
            try { await Task.Delay(MonitorTick, ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { return; }
            if (_stopping) return;

            try
            {
                try { await _nodeOps.WaitAsync(ct).ConfigureAwait(false); }
                catch (OperationCanceledException) { return; }
                bool nodeDied;
                try
                {
                    // Checked again after the wait on _nodeOps, since StopAsync may have begun
                    // meanwhile.
                    if (_stopping) return;

                    bool mongodDied;
                    lock (_gate)
                    {
                        mongodDied = _mongodHandle is { } m && SafeHasExited(m);
                        // Having no node child counts as a death whenever mongod is up. That is
                        // how a failed StartNode gets retried through the backoff instead of being
                        // forgotten.
                        nodeDied = _nodeChild is { } n ? SafeHasExited(n.Process) : _mongodUp;
                    }

                    if (mongodDied)
                    {
                        // This runs while the loop still holds _nodeOps, so no RestartNodeAsync or
                        // StopAsync interleaves with the rebuild. The continue still passes
                        // through the finally and releases it.
                        await HandleMongodDeathAsync(ct).ConfigureAwait(false);
                        continue;
                    }
                }
                finally { _nodeOps.Release(); }

                // Node death is handled after _nodeOps is released, because HandleNodeDeathAsync
                // takes the semaphore itself after its delay. SemaphoreSlim is not reentrant, so
                // holding it here would deadlock.
                if (nodeDied)
                {
                    await HandleNodeDeathAsync(ct).ConfigureAwait(false);
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _critical("ChainSupervisor: Überwachungsschleife hatte einen unerwarteten Fehler " +
                          $"in diesem Takt ({ex.GetType().Name}: {ex.Message}) — macht mit dem " +
                          "nächsten Takt weiter, statt für immer stehen zu bleiben.");
            }
        }
    }

    private async Task HandleNodeDeathAsync(CancellationToken ct)
    {
        _nodeUp = false;
        bool existed;
        lock (_gate) existed = _nodeChild != null;
        _log(existed
            ? "ChainSupervisor: node ist unerwartet beendet — Neustart mit Backoff."
            : "ChainSupervisor: node läuft nicht (letzter Start gescheitert) — neuer Versuch mit Backoff.");

        var delay = NextNodeBackoff();
        try { await Task.Delay(delay, ct).ConfigureAwait(false); }
        catch (OperationCanceledException) { return; }
        if (_stopping) return;

        try { await _nodeOps.WaitAsync(ct).ConfigureAwait(false); }
        catch (OperationCanceledException) { return; }
        try
        {
            // Re-check after the backoff delay. A restart or mongod rebuild may already have
            // started a node, and node is never started without a live mongod handle.
            lock (_gate)
            {
                if (_stopping) return;
                var child = _nodeChild;
                if (child != null && !SafeHasExited(child.Process)) return;
                if (!_mongodUp || _mongodHandle is not { } m || SafeHasExited(m)) return;

                if (!StartNode()) { _status = ChainStatus.Degraded; return; }
                if (_mongodUp) _status = ChainStatus.Running;
            }
        }
        finally { _nodeOps.Release(); }
    }

    /// <summary>
    /// Startet node mit neuer Umgebung neu, mongod bleibt unberührt (IMPL §5). Ordnungsgemäßer
    /// node-Stop (Shutdown-POST + Grace, sonst Kill), dann node mit dem neuen Manifest gestartet.
    /// Läuft die Kette nicht, gilt die neue Umgebung beim nächsten Start.
    /// </summary>
    public async Task RestartNodeAsync(
        IReadOnlyDictionary<string, string> env, CancellationToken ct)
    {
        try { await _nodeOps.WaitAsync(ct).ConfigureAwait(false); }
        catch (OperationCanceledException) { return; }
        try
        {
            try
            {
                lock (_gate)
                {
                    // The dictionary is copied, so later changes to the caller's map do not reach
                    // the manifest. The new env is kept even when the chain is not running.
                    _manifest = _manifest with { Env = new Dictionary<string, string>(env) };
                    if (_stopping || !_mongodUp)
                    {
                        _log("ChainSupervisor: Kette läuft nicht — neue node-Umgebung gilt beim nächsten Start.");
                        return;
                    }
                }

                // Runs outside _gate because it awaits; _nodeOps alone keeps the monitor from
                // restarting node in between.
                await StopNodeOrderlyAsync(ct).ConfigureAwait(false);

                lock (_gate)
                {
                    if (_stopping) return;
                    if (!StartNode()) { _status = ChainStatus.Degraded; return; }
                    if (_mongodUp) _status = ChainStatus.Running;
                    _log($"ChainSupervisor: node mit neuer Umgebung neu gestartet — " +
                         $"node-Generation {_nodeGeneration}, mongod unverändert.");
                }
            }
            catch (Exception ex)
            {
                _critical("ChainSupervisor: RestartNodeAsync unerwartet fehlgeschlagen: " + ex.Message);
            }
        }
        finally { _nodeOps.Release(); }
    }

    private async Task HandleMongodDeathAsync(CancellationToken ct)
    {
        _mongodUp = false;
        _log("ChainSupervisor: mongod ist unerwartet beendet — Kette wird geordnet neu aufgebaut (§5).");

        // Node is stopped first, so it never runs against the replacement mongod that ensure
        // brings up.
        await StopNodeOrderlyAsync(ct).ConfigureAwait(false);
        if (_stopping) return;

        lock (_gate)
        {
            if (_stopping) return;
            var maybeJob = OperatingSystem.IsWindows() ? _job : null;
            var ensureExit = _db.RunEnsure(maybeJob, ct);
            if (ensureExit != 0)
            {
                ReportEnsureFailure(ensureExit, afterMongodDeath: true);
                _status = ChainStatus.Degraded;
                return;
            }

            // The handle from before the death is released before being replaced.
            _mongodHandle?.Dispose();
            _mongodHandle = _db.OpenMongodFromPidFile();
            if (_mongodHandle == null)
            {
                _critical("ChainSupervisor: mongod.pid nach erneutem 'ensure' nicht lesbar — Kette bleibt degraded.");
                _status = ChainStatus.Degraded;
                return;
            }
            _mongodUp = true;

            if (!StartNode()) { _status = ChainStatus.Degraded; return; }
            _status = ChainStatus.Running;
            _log($"ChainSupervisor: Kette nach mongod-Tod wieder aufgebaut — mongod pid {_mongodHandle.Id}, node-Generation {_nodeGeneration} (§5-Reihenfolge).");
        }
    }

    private void ReportEnsureFailure(int exit, bool afterMongodDeath)
    {
        var note = afterMongodDeath ? " (nach mongod-Tod)" : "";
        if (exit == LegacyMongodEnsureExit)
        {
            _critical($"ChainSupervisor: 'ensure'{note} meldet Exitcode {LegacyMongodEnsureExit} — es läuft noch ein alter mongod (Vertrag §5). " +
                      "Kette wird NICHT gestartet, kein blindes Kill.");
        }
        else
        {
            _critical($"ChainSupervisor: 'ensure'{note} endete mit Exitcode {exit} statt 0.");
        }
    }

    private async Task StopNodeOrderlyAsync(CancellationToken ct)
    {
        StartedChild? child;
        lock (_gate) child = _nodeChild;
        if (child == null)
        {
            _nodeUp = false;
            return;
        }

        // Richtet der Shutdown-POST nichts aus, greift unten der Kill des Prozessbaums.
        await _app.PostShutdownAsync(_manifest.ShutdownPath, ct).ConfigureAwait(false);

        bool exited;
        // InvalidOperationException means no process is associated any more, which is treated as
        // already exited.
        try { exited = child.Process.WaitForExit((int)_options.NodeStopGrace.TotalMilliseconds); }
        catch (InvalidOperationException) { exited = true; }

        if (!exited)
        {
            _log($"ChainSupervisor: node reagiert nicht binnen {_options.NodeStopGrace} auf den " +
                 "Shutdown-POST — Kill des Prozessbaums.");
            ProcessKill.TreeBestEffort(child.Process, _log, "ChainSupervisor (node)");
            try { child.Process.WaitForExit((int)_options.KillGrace.TotalMilliseconds); }
            catch (InvalidOperationException) { }
        }

        lock (_gate)
        {
            // Dispose only if no other path swapped in a new child during the awaits above.
            // Otherwise a freshly started node would lose its handle.
            if (ReferenceEquals(_nodeChild, child))
            {
                // DisposeNodeChild blocks until node's stdout and stderr reach end of stream.
                DisposeNodeChild();
            }
        }
        _nodeUp = false;
    }

    // Liefert false statt zu werfen: der Aufrufer markiert Degraded, die Überwachungsschleife
    // sieht den fehlenden node und plant den nächsten (Backoff-) Versuch.
    private bool StartNode()
    {
        try
        {
            // Must run under _gate, and every caller holds it. The previous child and its log
            // drains are disposed before the new start.
            DisposeNodeChild();

            Directory.CreateDirectory(_paths.DataAppDir);
            Directory.CreateDirectory(_paths.WorkTmpDir);

            // TMP and TEMP always override any values from the manifest.
            var env = new Dictionary<string, string>(_manifest.Env)
            {
                ["TMP"]  = _paths.WorkTmpDir,
                ["TEMP"] = _paths.WorkTmpDir,
            };
            // Entry is appended last, so NodeArgs ["--max-old-space-size=512"] with Entry
            // "server.js" gives "--max-old-space-size=512 server.js".
            var args = new List<string>(_manifest.NodeArgs) { _manifest.Entry };
            var workingDirectory = _manifest.WorkingDirectory ?? _paths.DataAppDir;

            var spec = new ChildSpec(
                ExePath: _paths.NodeExe,
                Args: args,
                WorkingDirectory: workingDirectory,
                Environment: env,
                Identity: _options.UseServiceTokens ? RunAsIdentity.ServiceToken : RunAsIdentity.Inherit,
                AppServiceName: _options.AppServiceName,
                RedirectOutput: true);

            _nodeChild = ChildProcessFactory.Start(spec, _job);
            _nodeUp = true;
            // Ein Start setzt den Backoff nicht zurück, erst ungestörte Laufzeit ab hier.
            _nodeStableSinceTicks = _clock.Ticks;
            _nodeGeneration++;

            try
            {
                // Created once and reused by every later node generation of this instance.
                _nodeLog ??= new RotatingLogger(Path.Combine(_paths.LogsDir, "node"), 20L * 1024 * 1024, 10);
                _nodeCollector = new ChildLogCollector(_nodeChild, _nodeLog);
            }
            catch (Exception ex)
            {
                _log($"ChainSupervisor: ChildLogCollector für node konnte nicht angelegt werden (node läuft trotzdem weiter): {ex.Message}");
            }
            return true;
        }
        catch (Exception ex)
        {
            _nodeUp = false;
            // Auch ein gescheiterter Versuch zählt für die Backoff-Planung.
            _nodeStableSinceTicks = _clock.Ticks;
            _critical("ChainSupervisor: node-Start fehlgeschlagen: " + ex.Message);
            return false;
        }
    }

    private void DisposeNodeChild()
    {
        _nodeCollector?.Dispose();
        _nodeCollector = null;
        _nodeChild?.Dispose();
        _nodeChild = null;
    }

    /// <summary>
    /// Example with RestartBackoff [1s, 5s, 30s]: successive deaths wait 1s, 5s, 30s, 30s and so
    /// on. Once the node has run for at least BackoffReset, counted in clock ticks against its
    /// milliseconds, the next death waits 1s again. RestartBackoff needs at least one entry, since
    /// an empty array makes the index -1.
    /// </summary>
    private TimeSpan NextNodeBackoff()
    {
        var stableFor = _clock.Ticks - _nodeStableSinceTicks;
        if (stableFor >= _options.BackoffReset.TotalMilliseconds)
        {
            _nodeBackoffIndex = 0;
        }
        var index = Math.Min(_nodeBackoffIndex, _options.RestartBackoff.Length - 1);
        if (_nodeBackoffIndex < _options.RestartBackoff.Length - 1)
        {
            _nodeBackoffIndex++;
        }
        return _options.RestartBackoff[index];
    }

    // `Process.HasExited` wirft, wenn das Kind nie gestartet wurde oder das Handle gerade
    // wegfiel; das darf die Überwachungsschleife nicht beenden.
    private static bool SafeHasExited(Process p)
    {
        // HasExited throws InvalidOperationException when no process is associated. That case
        // counts as exited, so the caller may start a replacement.
        try { return p.HasExited; }
        catch (InvalidOperationException) { return true; }
    }

    public void Dispose()
    {
        _monitorCts?.Cancel();
        try { _monitorTask?.Wait(TimeSpan.FromSeconds(5)); } catch (Exception) { }
        _monitorCts?.Dispose();

        if (OperatingSystem.IsWindows())
        {
            _job?.Dispose();
        }

        var childSnapshot = _nodeChild;
        if (childSnapshot != null)
        {
            ProcessKill.TreeBestEffort(childSnapshot.Process, _log, "ChainSupervisor (node)");
        }
        _nodeCollector?.Dispose();
        _nodeChild?.Dispose();

        _mongodHandle?.Dispose();
        _nodeLog?.Dispose();
    }
}

/// <summary>
/// Ein Drain-Task je Ausgabe-Strom (stdout/stderr) des Kindes; nicht leere Zeilen gehen
/// in den <see cref="RotatingLogger"/>.
/// </summary>
public sealed class ChildLogCollector : IDisposable
{
    private readonly Task _stdoutTask;
    private readonly Task _stderrTask;

    public ChildLogCollector(StartedChild child, RotatingLogger target)
    {
        _stdoutTask = DrainAsync(child.Stdout, "INFO", target);
        _stderrTask = DrainAsync(child.Stderr, "ERR", target);
    }

    private static Task DrainAsync(System.IO.StreamReader? reader, string level, RotatingLogger target)
    {
        // A stream that was not redirected yields a finished task, so Dispose does not wait on it.
        if (reader == null) return Task.CompletedTask;
        return Task.Run(async () =>
        {
            try
            {
                string? line;
                while ((line = await reader.ReadLineAsync().ConfigureAwait(false)) != null)
                {
                    if (line.Length == 0) continue;
                    target.Log(level, line);
                }
            }
            catch (Exception ex)
            {
                target.Log("WARN", $"ChildLogCollector: Lesefehler auf {level}-Stream: {ex.Message}");
            }
        });
    }

    /// <summary>Wartet, bis beide Drain-Tasks fertig sind (Ende beider Ströme).</summary>
    public void Dispose()
    {
        // Blocks the calling thread, and in ChainSupervisor that happens while _gate is held.
        Task.WhenAll(_stdoutTask, _stderrTask).GetAwaiter().GetResult();
    }
}
