/*
 * Runs the host process from start to stop, and its return value is the process exit code. It
 * first checks the command line and the stop event, takes the singleton mutex, and reads the site,
 * Mongo and start configuration, refusing to start with exit 11 if any of these is missing. A
 * restore guard then decides between a degraded loop, which starts no database or app, and normal
 * operation. In normal operation it builds the daemon chain, the update orchestrator and the
 * updater supervisor, may run a pending update at boot, then starts the chain and three background
 * tasks: health, daily backup and heartbeat. A main loop waits on the stop event, finishes
 * post-apply, watches server.env and slot-ready, and runs updates. The static
 * `_updateInProgressFlag` and the local `postApplyOpen` are shared with the backup task and the
 * server.env watcher through lambdas.
 */
using System.Security.AccessControl;
using Evralin.Runtime.Common.Contracts;
using Evralin.Runtime.Common.Files;
using Evralin.Runtime.Common.Logging;
using Evralin.Runtime.Common.Processes;
using Evralin.Runtime.Common.Time;

namespace Host;

/// <summary>
/// Spec §5, §8.1: Host-Kontext (SYSTEM-Dienst, Session 0). Öffnet — streng
/// in dieser Reihenfolge — das Stop-Event, ruft den Singleton-Mutex, liest
/// site.json/mongo.json. Bei fehlender/unlesbarer site.json → Exit 11 VOR
/// mongod. Lädt start.json (Spec §8.10/§8.11) und reicht das aufgelöste
/// Manifest an den ChainSupervisor weiter. Der leere-dbpath-Wächter (§8.5) läuft vor
/// mongod; bei DegradedEmptyDbPath startet die Kette nie — Health-Endpoint und
/// Outbox laufen weiter. Die Hauptschleife wartet auf das Stop-Event, schließt
/// post-apply ab, pollt slot-ready und startet bei Bedarf das Update.
/// </summary>
public static class HostRole
{
    /// <summary>
    /// Source name handed to EventLog.WriteEntry; every event-log entry this class writes goes
    /// under it.
    /// </summary>
    private const string EventSource = "Evralin";

    /// <summary>Wird in der Hauptschleife für die Dauer eines Update-Laufs
    /// gesetzt (§6.3.2); die tägliche Sicherung und der server.env-Wächter
    /// prüfen es.</summary>
    private static volatile bool _updateInProgressFlag;

    /// <summary>
    /// Exit codes: 11 when startup is refused (bad arguments, missing or unopenable stop event,
    /// unreadable site.json, mongo.json or start.json). 10 when an update flip was requested. 0 on
    /// an ordinary stop, a degraded stop, or when another instance already holds the mutex.
    /// </summary>
    public static int Run(string[] args)
    {
        // ParseRootAndSlot returns either both validated paths or an error text, never both.
        var (root, slot, cliError) = ParseRootAndSlot(args);
        if (cliError != null)
        {
            Console.Error.WriteLine(cliError);
            // Goes only to stderr, because the log directories and the logger do not exist yet at
            // this point.
            return 11;
        }

        // The null-forgiving operators hold because a null error is only returned together with
        // two non-empty, rooted, existing directories.
        var paths = new HostPaths(root!, slot!);
        var options = new HostOptions();

        // Test-Env-Overrides NUR bei EVRALIN_TEST_MODE=1.
        bool testMode = Environment.GetEnvironmentVariable("EVRALIN_TEST_MODE") == "1";
        // These stay null outside test mode, so the updater executable is then derived by
        // CurrentAgentExePath.
        string? updaterExeOverride = null;
        string? updaterExeArgOverride = null;
        if (testMode)
        {
            string? baseUrlOverride = Environment.GetEnvironmentVariable("EVRALIN_TEST_APP_BASE_URL");
            if (!string.IsNullOrEmpty(baseUrlOverride))
            {
                // options is replaced through a with-expression. All overrides must therefore be
                // applied before anything below captures options.
                options = options with { AppBaseUrlOverride = baseUrlOverride };
            }

            if (Environment.GetEnvironmentVariable("EVRALIN_TEST_INHERIT_IDENTITY") == "1")
            {
                options = options with { UseServiceTokens = false };
            }

            updaterExeOverride = Environment.GetEnvironmentVariable("EVRALIN_TEST_UPDATER_EXE");
            updaterExeArgOverride = Environment.GetEnvironmentVariable("EVRALIN_TEST_UPDATER_EXE_ARG");
        }

        // Spec §8.1: Stop-Event VOR Mutexaufruf öffnen. EVRALIN_STOP_EVENT
        // ist Vertrag — fehlt der Name oder ist er nicht öffenbar → Exit 11.
        string? stopEventName = Environment.GetEnvironmentVariable("EVRALIN_STOP_EVENT");
        // Checked before any directory or log file is created, so a missing name leaves traces
        // only on stderr and in the event log.
        if (string.IsNullOrEmpty(stopEventName))
        {
            const string missing = "Host: Umgebungsvariable EVRALIN_STOP_EVENT fehlt — Startkontext unvollständig (Spec §8.1).";
            Console.Error.WriteLine(missing);
            WriteEventLog(missing, critical: true);
            return 11;
        }

        EventWaitHandle stopEvent;
        if (OperatingSystem.IsWindows())
        {
            try
            {
                // Only Synchronize rights are requested, which is all WaitOne needs. OpenExisting
                // throws if no event with this name exists, and that throw is turned into exit 11.
                stopEvent = EventWaitHandleAcl.OpenExisting(stopEventName, EventWaitHandleRights.Synchronize);
            }
            catch (Exception ex)
            {
                string msg = $"Host: Stop-Event \"{stopEventName}\" nicht öffenbar: {ex.Message} (Spec §8.1).";
                Console.Error.WriteLine(msg);
                WriteEventLog(msg, critical: true);
                return 11;
            }
        }
        else
        {
            // Nicht-Windows-Host: Event lokal anlegen.
            stopEvent = new EventWaitHandle(false, EventResetMode.ManualReset);
        }
        // On Windows OnStopSignal returns null; a using declaration on null disposes nothing. The
        // registrations live until Run returns.
        using var sigterm = OnStopSignal(System.Runtime.InteropServices.PosixSignal.SIGTERM, stopEvent);
        using var sigint = OnStopSignal(System.Runtime.InteropServices.PosixSignal.SIGINT, stopEvent);

        using (stopEvent)
        {
            // Created before the logger because RotatingLogger writes into LogsDir.
            // CreateDirectory does nothing when the directory already exists.
            Directory.CreateDirectory(paths.StateDir);
            Directory.CreateDirectory(paths.LogsDir);
            Directory.CreateDirectory(paths.MongoLogDir);
            Directory.CreateDirectory(paths.ConfigDir);

            // Limits are 20 × 1024 × 1024 = 20,971,520 bytes per file and 10 files for the base
            // name agent-host.
            using var logger = new RotatingLogger(Path.Combine(paths.LogsDir, "agent-host"),
                maxFileBytes: 20L * 1024 * 1024,
                maxFiles: 10);
            // Writes only to the log file. eventInfo and critical below also write to the event
            // log, critical with the Error entry type.
            Action<string> log = m => logger.Log("INFO", m);

            // Lifecycle-Ereignisse gehen ins Log UND ins EventLog unter Quelle "Evralin".
            Action<string> eventInfo = m =>
            {
                logger.Log("INFO", m);
                WriteEventLog(m, critical: false);
            };
            Action<string> critical = m =>
            {
                logger.Log("CRITICAL", m);
                WriteEventLog(m, critical: true);
            };

            if (testMode)
            {
                eventInfo("TESTMODUS aktiv (EVRALIN_TEST_MODE=1) — Test-Env-Overrides erlaubt (Task 18).");
            }

            // Taken only after logging is set up, so AcquireOrExplain can report through log and
            // critical. A null result means another instance holds the mutex.
            using var mutex = SingletonMutex.AcquireOrExplain(options.MutexName, log, critical);
            // Returns 0 rather than 11, since a second start is not treated as an error. Nothing
            // else has been read or started yet.
            if (mutex == null)
            {
                // Bereits eine Instanz aktiv → sofort beenden (kein zweiter mongod, §8.1).
                return 0;
            }

            eventInfo("Host gestartet (Spec §5/§8.1).");

            // site.json vor mongod: fehlt/unlesbar/ungültig → 11, kein mongod.
            if (!AtomicFile.TryReadJson<SiteConfig>(paths.SiteConfigFile, out var site) || site == null)
            {
                // Read only after the mutex, so a refused second instance never touches the
                // configuration. Failure exits before any database process exists.
                critical($"Host: site.json fehlt oder ist nicht lesbar/parsebar ({paths.SiteConfigFile}) — Start verweigert.");
                return 11;
            }

            if (!AtomicFile.TryReadJson<MongoAccess>(paths.MongoUriFile, out var mongoAccess) || mongoAccess == null)
            {
                // Same rule as site.json. Both files must be readable before restore and mongod.
                critical($"Host: mongo.json fehlt oder ist nicht lesbar/parsebar ({paths.MongoUriFile}) — Start verweigert.");
                return 11;
            }

            // Spec §7.4: postApplyOpen — nach einem post-apply-Neustart offen,
            // bis der post-apply-Abschluss verarbeitet ist.
            bool postApplyOpen = false;

            // start.json (Spec §8.10/§8.11); server.env-Änderungen werden
            // zurückgestellt, solange ein Update läuft oder post-apply offen ist.
            var serverEnvWatch = new ServerEnvWatch(paths.ServerEnvFile, () => _updateInProgressFlag || postApplyOpen);
            // Values substituted into start.json placeholders. The same context is reused by
            // RestartNodeForServerEnv, so a reload sees the same slot, paths, port and Mongo URI.
            var placeholderContext = new PlaceholderContext(
                Slot: paths.SlotDir,
                DataRoot: paths.DataRoot,
                WorkDir: paths.WorkDir,
                ConfigDir: paths.ConfigDir,
                Port: site.App.Port,
                MongoUri: mongoAccess.Uri,
                LocalEnvFile: paths.LocalEnvFile,
                ServerEnvFile: paths.ServerEnvFile);
            // Passes log and no modified-list here. The server.env restart path does the reverse:
            // no log, but a list.
            var startManifest = StartManifestLoader.Load(paths.StartManifestFile, placeholderContext, out var startLoadError, log, null);
            if (startManifest == null)
            {
                critical($"Host: start.json ungültig ({startLoadError}) — ohne Manifest kein node-Start, Start verweigert.");
                return 11;
            }

            // The outbox and reporting client are created before the restore engine, so restore
            // can report through them.
            var outbox = new Reporting.Outbox(paths.OutboxDir, options.OutboxMaxFiles, log);
            using var reportingClient = new Reporting.ReportingClient(
                site.Reporting, site.Site.Id, paths.SlotName, outbox, options, log);

            // Spec §10.2: genau einmal nach Mutex und mongo.json, bevor mongod
            // gestartet wird. Bei DegradedEmptyDbPath startet die Kette nie.
            var restore = new RestoreEngine(paths, site.Backup, reportingClient, log, critical);
            // Runs once, after the mutex and both config files and before any DbDaemon exists.
            var restoreResult = restore.RunAtStart();
            if (restoreResult == RestoreResult.DegradedEmptyDbPath)
            {
                // The degraded loop's result (always 0) is returned directly. The chain, updater
                // and backup tasks are never constructed on this path, while the mutex and logger
                // are still disposed by their using declarations.
                return RunDegradedLoop(paths, options, site, stopEvent, log, eventInfo, critical);
            }

            // mongod output gets its own rotating log with the same size and count limits.
            using var mongoLogger = new RotatingLogger(Path.Combine(paths.LogsDir, "mongod-daemon"),
                maxFileBytes: 20L * 1024 * 1024,
                maxFiles: 10);
            var dbDaemon = new DbDaemon(paths, options, site, mongoAccess, mongoLogger, log);

            string appBase = options.AppBaseUrlOverride ?? $"https://127.0.0.1:{site.App.Port}";
            using var app = new AppApiClient(
                appBase, site.App.AdminToken, options, paths.UpdateConfigCacheFile, log, paths.UpdateScheduleCacheFile,
                startManifest.HealthPath);
            var dockerRestore = new DockerRestore(paths, new MongoRestoreTools(paths, options, mongoAccess, log), log, critical);
            // Constructed here but not started until after the boot catch-up path, so a boot flip
            // can exit without ever starting mongod or node.
            using var chain = new ChainSupervisor(paths, options, site, dbDaemon, app, startManifest, new TickClock(), log, critical, dockerRestore);

            var preUpdateBackup = new PreUpdateBackup(paths, options, site.Backup, log);
            var slotReverifier = new SlotReverifier(paths, log);
            using var orchestrator = new UpdateOrchestrator(
                paths, options, site, chain, app,
                preUpdateBackup, slotReverifier, reportingClient, log, critical);
            // Holds failed attempts per slot, so that a failing slot is not retried on every poll.
            var cooldown = new UpdateRetryCooldown(log, new TickClock());

            // §6.2: Boot-Nachholpfad vor dem Start der Kette.
            UpdateInProgress? uipAtBoot = UpdateInProgressStart.ReadPendingOrPurgeStale(
                paths.UpdateInProgressFile, paths.SlotName, log);
            // A pending record keeps postApplyOpen true. The ServerEnvWatch predicate reads it,
            // deferring server.env changes until HandlePostApply has run.
            postApplyOpen = uipAtBoot != null;

            // A slot that is already ready at boot may be applied before the chain starts.
            var initialReady = orchestrator.ReadValidatedSlotReady();
            if (initialReady != null)
            {
                // Both settings calls block synchronously, and they happen before the chain has
                // started.
                var bootConfig = app.GetUpdateConfigAsync(CancellationToken.None).GetAwaiter().GetResult();
                var bootScheduled = ParseScheduled(app.GetScheduledAsync(CancellationToken.None).GetAwaiter().GetResult());
                if (UpdateDecision.ShouldRunAtBoot(initialReady, bootConfig, bootScheduled, DateTimeOffset.Now))
                {
                    // On FlipRequested, only reporting is flushed before exit 10; no background
                    // task or updater has been started yet.
                    var bootOutcome = orchestrator.ExecuteAtBootAsync(initialReady, CancellationToken.None).GetAwaiter().GetResult();
                    if (bootOutcome == UpdateOutcome.FlipRequested)
                    {
                        eventInfo("Host: Boot-Nachholpfad hat eine Flip-Anfrage gestellt — die Kette lief nie (§6.2). Exit 10.");
                        FlushReporting(reportingClient, log, options.ShutdownFlushBudget);
                        return 10;
                    }
                    if (bootOutcome == UpdateOutcome.Failed)
                    {
                        // A failed boot attempt is recorded against the slot, and startup
                        // continues with the normal chain start.
                        UpdateRetryCooldown.RecordFailedAttempt(cooldown, initialReady.Slot, paths.SwitchProgressFile, log);
                    }
                }
            }

            // Blocks until the chain start completes; the main loop begins only afterwards.
            chain.StartAsync(CancellationToken.None).GetAwaiter().GetResult();

            string updaterExe = !string.IsNullOrEmpty(updaterExeOverride)
                ? updaterExeOverride
                : CurrentAgentExePath(paths.SlotDir);
            // Null means the supervisor gets no extra arguments; in test mode a single argument
            // can be injected.
            IReadOnlyList<string>? updaterArgs = string.IsNullOrEmpty(updaterExeArgOverride)
                ? null
                : new[] { updaterExeArgOverride };

            if (!string.IsNullOrEmpty(updaterExeOverride))
            {
                eventInfo("TESTMODUS: Updater-Exe überschrieben auf \"" + updaterExe + "\".");
            }

            using var updaterSupervisor = new UpdaterSupervisor(
                paths, options, log, updaterExe, updaterArgs);
            // Started after the chain, and stopped first in StopUpdaterAndBackgroundTasks.
            updaterSupervisor.Start();

            // Health-Endpoint
            var health = new HealthPublisher(paths, options, site,
                probeApp: () => app.IsHealthyAsync(CancellationToken.None),
                probeDb: () => MongoHello.Ping(site.Mongo.Port, options.MongoHelloTimeout).Reachable,
                readStatus: () => chain.Status,
                log: log);
            using var healthCts = new CancellationTokenSource();
            // Runs on the thread pool until healthCts is cancelled. health.EverHealthy is read by
            // the main loop.
            var healthTask = Task.Run(() => health.RunAsync(healthCts.Token));

            // Reset before the daily backup task starts reading it. The field is static and
            // volatile, so its writes are seen across threads.
            _updateInProgressFlag = false;

            // Tägliche Sicherung als eigener Task; übersprungen, solange ein Update läuft (§6.3.2).
            var dailyBackup = new DailyBackup(paths, options, site.Backup, mongoAccess,
                isUpdateInProgress: () => _updateInProgressFlag,
                reporter: reportingClient,
                log: log);
            using var dailyCts = new CancellationTokenSource();
            // DailyBackup checks the flag through the lambda, so it skips while the main loop has
            // an update running.
            var dailyTask = Task.Run(() => dailyBackup.RunAsync(dailyCts.Token));

            // Reporting-Heartbeat: Details werden pro Lauf gesammelt.
            string backupDir = paths.BackupDir(site.Backup);
            using var heartbeatCts = new CancellationTokenSource();
            // HeartbeatDetails.Collect sits inside a lambda, so the details are gathered afresh on
            // each heartbeat.
            var heartbeatTask = Task.Run(() => reportingClient.RunHeartbeatAsync(
                () => HeartbeatDetails.Collect(paths.SlotName, backupDir, log),
                heartbeatCts.Token));

            // Backup-Retention p−1 (§17.9): PreviousSlot aus LauncherState;
            // fehlt die Datei/das Feld → ohne p−1.
            AtomicFile.TryReadJson<LauncherState>(paths.LauncherStateFile, out var launcherState);
            // If the launcher state cannot be read, launcherState is null and retention runs
            // without a previous slot.
            preUpdateBackup.ApplyRetention(launcherState?.PreviousSlot, paths.SlotName);

            // Makes HandlePostApply run at most once per process.
            bool postApplyHandled = false;
            // Starting at now makes the first timed poll wait a full SlotReadyPollInterval, unless
            // the slot-ready signal fires sooner.
            var lastSlotReadyPoll = DateTimeOffset.UtcNow;
            // MinValue lets the first settings refresh happen as soon as health has been seen
            // healthy.
            var lastSettingsRefresh = DateTimeOffset.MinValue;

            // Hauptschleife: auf Stop-Event warten; slot-ready bei Signal oder
            // alle SlotReadyPollInterval prüfen.
            while (!stopEvent.WaitOne((int)options.MainLoopTick.TotalMilliseconds))
            {
                // Spec §6.2: post-apply abschließen, sobald der Host healthy war.
                if (!postApplyHandled && uipAtBoot != null && health.EverHealthy)
                {
                    // Runs only after health has reported healthy at least once. Clearing
                    // postApplyOpen then lets deferred server.env changes through.
                    HandlePostApply(uipAtBoot, app, reportingClient, paths, log);
                    postApplyHandled = true;
                    postApplyOpen = false;
                }

                // A zero-timeout check that never blocks the loop. The signal is cleared
                // explicitly below, so it behaves as a latch.
                bool slotReadyChanged = orchestrator.SlotReadySignal.WaitOne(0);
                bool pollDue = DateTimeOffset.UtcNow - lastSlotReadyPoll >= options.SlotReadyPollInterval;
                // Server.env and slot-ready are only checked on a signal or a due poll. For
                // example, with a 1 s tick and a 30 s poll interval, about one pass in thirty
                // reaches them.
                if (!slotReadyChanged && !pollDue)
                {
                    continue;
                }

                if (slotReadyChanged)
                {
                    orchestrator.ResetSlotReadySignal();
                }
                lastSlotReadyPoll = DateTimeOffset.UtcNow;

                // Spec §8.11: Änderungen an config/server.env lösen einen
                // geordneten Neustart nur des node-Prozesses aus.
                if (serverEnvWatch.Changed())
                {
                    // Blocks until node has restarted. The chain's RestartNodeAsync is handed in
                    // as a delegate.
                    RestartNodeForServerEnv(paths, placeholderContext, chain.RestartNodeAsync, eventInfo, critical);
                }

                var slotReady = orchestrator.ReadValidatedSlotReady();
                if (slotReady == null)
                {
                    // Eigene Drosselung für Update-Einstellungen.
                    if (health.EverHealthy && DateTimeOffset.UtcNow - lastSettingsRefresh >= options.UpdateSettingsRefreshInterval)
                    {
                        // The return values are ignored here. This refresh is throttled by
                        // UpdateSettingsRefreshInterval and waits until health has been healthy
                        // once.
                        app.GetUpdateConfigAsync(CancellationToken.None).GetAwaiter().GetResult();
                        app.GetScheduledAsync(CancellationToken.None).GetAwaiter().GetResult();
                        lastSettingsRefresh = DateTimeOffset.UtcNow;
                    }
                }
                else
                {
                    // Marked as refreshed because this branch fetches both settings anyway.
                    lastSettingsRefresh = DateTimeOffset.UtcNow;
                    var config = app.GetUpdateConfigAsync(CancellationToken.None).GetAwaiter().GetResult();
                    var scheduled = ParseScheduled(app.GetScheduledAsync(CancellationToken.None).GetAwaiter().GetResult());
                    // The decision and the per-slot cooldown must both allow the attempt.
                    if (UpdateDecision.ShouldFlipNow(slotReady, config, scheduled, DateTimeOffset.Now)
                        && cooldown.ShouldAttempt(slotReady.Slot))
                    {
                        // The flag is set only around ExecuteAsync, so daily backup and server.env
                        // handling stand back while an update runs.
                        _updateInProgressFlag = true;
                        var outcome = orchestrator.ExecuteAsync(slotReady, CancellationToken.None).GetAwaiter().GetResult();
                        _updateInProgressFlag = false;
                        if (outcome == UpdateOutcome.Failed)
                        {
                            UpdateRetryCooldown.RecordFailedAttempt(cooldown, slotReady.Slot, paths.SwitchProgressFile, log);
                        }
                        else if (outcome == UpdateOutcome.FlipRequested)
                        {
                            // This branch calls StopUpdaterAndBackgroundTasks and FlushReporting
                            // before exit 10 but does not call chain.StopAsync, unlike the
                            // stop-event path.
                            eventInfo("Host: Flip-Anfrage gestellt (§6.3) — geordnetes Herunterfahren, Exit 10.");
                            StopUpdaterAndBackgroundTasks(updaterSupervisor, healthCts, healthTask, dailyCts, dailyTask, heartbeatCts, heartbeatTask);
                            FlushReporting(reportingClient, log, options.ShutdownFlushBudget);
                            return 10;
                        }
                    }
                }
            }

            eventInfo("Host: Stop-Event signalisiert — geordnetes Herunterfahren (§8.1).");

            // The chain is stopped before the updater and background tasks, and reporting is
            // flushed last.
            chain.StopAsync(CancellationToken.None).GetAwaiter().GetResult();
            StopUpdaterAndBackgroundTasks(updaterSupervisor, healthCts, healthTask, dailyCts, dailyTask, heartbeatCts, heartbeatTask);

            // Begrenzter Abstiegs-Flush vor dem Beenden.
            FlushReporting(reportingClient, log, options.ShutdownFlushBudget);

            return 0;
        }
    }

    /// <summary>
    /// Geordneter Updater-Stop und Stop der drei Hintergrund-Tasks (Health,
    /// tägliche Sicherung, Heartbeat) — je bis zu 5 s Wartezeit.
    /// </summary>
    internal static void StopUpdaterAndBackgroundTasks(
        UpdaterSupervisor updaterSupervisor,
        CancellationTokenSource healthCts, Task healthTask,
        CancellationTokenSource dailyCts, Task dailyTask,
        CancellationTokenSource heartbeatCts, Task heartbeatTask)
    {
        // Stops run in a fixed order: updater, health, daily backup, heartbeat. Each task wait is
        // capped at 5 s and swallows any exception, including the AggregateException of a
        // cancelled task. The tasks alone can take about 15 s in the worst case.
        updaterSupervisor.Stop();

        healthCts.Cancel();
        try { healthTask.Wait(TimeSpan.FromSeconds(5)); } catch { }

        dailyCts.Cancel();
        try { dailyTask.Wait(TimeSpan.FromSeconds(5)); } catch { }

        heartbeatCts.Cancel();
        try { heartbeatTask.Wait(TimeSpan.FromSeconds(5)); } catch { }
    }

    /// <summary>
    /// Spec §11.5: begrenzter Abstiegs-Flush (ShutdownFlushBudget) — beim
    /// Timeout bleibt der Rest in der Outbox.
    /// </summary>
    private static void FlushReporting(Reporting.ReportingClient client, Action<string> logSink, TimeSpan budget)
    {
        // This token source cancels itself once the budget has elapsed, which bounds FlushAsync.
        using var flushCts = new CancellationTokenSource(budget);
        try
        {
            client.FlushAsync(flushCts.Token).GetAwaiter().GetResult();
        }
        catch (OperationCanceledException)
        {
            // The format rounds to whole seconds; for example a 10 s budget prints "nach 10 s".
            logSink($"Abstiegs-Flush nach {budget.TotalSeconds:0} s abgebrochen — Rest bleibt in der Outbox (§11).");
        }
    }

    /// <summary>Spec §6.2: post-apply abschließen — POST /api/update/apply,
    /// Erfolgsmeldung, danach update-in-progress.json löschen.</summary>
    private static void HandlePostApply(
        UpdateInProgress uip,
        AppApiClient app,
        Reporting.IReporter reporter,
        HostPaths paths,
        Action<string> log)
    {
        // (1) POST /api/update/apply — best effort, Fehlschlag wird nur geloggt.
        if (uip.UpdateInfoId != null)
        {
            // Skipped when UpdateInfoId is null. A false result is only logged and does not stop
            // the next steps.
            var ok = app.PostApplyAsync(uip.UpdateInfoId, CancellationToken.None).GetAwaiter().GetResult();
            if (!ok)
            {
                log($"Host: POST /api/update/apply (UpdateInfoId {uip.UpdateInfoId}) fehlgeschlagen — best effort (§6.3.6).");
            }
        }

        // (2) Erfolgsmeldung.
        try
        {
            // The exception is caught so that the record file below is still deleted even when
            // reporting fails.
            reporter.Report(ReportEvents.Success, new Dictionary<string, string>
            {
                ["von-slot"] = uip.FromSlot,
                ["nach-slot"] = uip.ToSlot,
            });
        }
        catch (Exception ex)
        {
            log($"Host: Report 'success' fehlgeschlagen: {ex.Message}");
        }

        // (3) update-in-progress.json löschen.
        try
        {
            // Any IO or access error is logged. Then the method returns and the caller still marks
            // post-apply as handled.
            if (File.Exists(paths.UpdateInProgressFile))
            {
                File.Delete(paths.UpdateInProgressFile);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            log.Invoke($"Host: update-in-progress.json konnte nicht gelöscht werden: {ex.Message}");
        }
    }

    /// <summary>Spec §8.11: start.json neu laden und den node-Prozess mit der
    /// neuen Umgebung neu starten; ist die Umgebung nicht ladbar, läuft node
    /// mit der bisherigen weiter.</summary>
    internal static void RestartNodeForServerEnv(
        HostPaths paths,
        PlaceholderContext ctx,
        Func<IReadOnlyDictionary<string, string>, CancellationToken, Task> restartNode,
        Action<string> eventInfo,
        Action<string> critical)
    {
        // The loader fills this list with the entries it could not take over; it is inspected
        // below.
        var modified = new List<string>();
        var env = StartManifestLoader.Load(paths.StartManifestFile, ctx, out var loadError, null, modified);
        if (env == null)
        {
            // The running node keeps its old environment; nothing is restarted.
            critical("Umgebung aus dem Lizenzdokument geändert, aber start.json nicht neu ladbar (" + loadError + ") — node läuft mit der bisherigen Umgebung weiter.");
            return;
        }
        // Compared with a backslash relative path. An unreadable server.env itself blocks the
        // restart, while other skipped entries only get a warning.
        if (modified.Contains(@"config\server.env"))
        {
            critical("Umgebung aus dem Lizenzdokument geändert, aber config\\server.env nicht lesbar — node läuft mit der bisherigen Umgebung weiter.");
            return;
        }
        if (modified.Count > 0)
        {
            eventInfo("Umgebung aus dem Lizenzdokument geändert; nicht übernommen: " + string.Join(", ", modified) + " — Node wird mit dem Rest neu gestartet");
        }
        else
        {
            eventInfo("Umgebung aus dem Lizenzdokument geändert — Node wird neu gestartet");
        }
        // Only the new Env dictionary is handed to the restart delegate, and the call blocks until
        // it completes.
        restartNode(env.Env, CancellationToken.None).GetAwaiter().GetResult();
    }

    /// <summary>Liest AppUpdateInfo.Scheduled als DateTimeOffset; fehlt der
    /// Wert oder ist er nicht parsebar → null.</summary>
    private static DateTimeOffset? ParseScheduled(AppUpdateInfo info)
    {
        // The null-conditional operator makes a null info give null as well.
        string? scheduled = info?.Scheduled;
        // DateTimeOffset.TryParse uses the current culture. An unparsable string gives null, the
        // same as a missing one.
        return scheduled != null && DateTimeOffset.TryParse(scheduled, out var d) ? d : null;
    }

    private static string CurrentAgentExePath(string slotDir)
    {
        // Goes two levels up from the slot directory. For example, C:\r\slots\b\ is trimmed to
        // C:\r\slots\b, then becomes C:\r\slots, then C:\r, and the result is C:\r\current\agent\
        // plus the executable name.
        return Path.Combine(Path.GetDirectoryName(Path.GetDirectoryName(slotDir.TrimEnd(
            Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)))!, "current", "agent", "ZalneTro.exe");
    }

    private static (string? Root, string? Slot, string? Error) ParseRootAndSlot(string[] args)
    {
        string? root = null;
        string? slot = null;
        for (int i = 0; i < args.Length; i++)
        {
            // A flag in last position without a value is ignored. A repeated flag keeps its last
            // value.
            if (args[i] == "--root" && i + 1 < args.Length) root = args[++i];
            else if (args[i] == "--slot" && i + 1 < args.Length) slot = args[++i];
        }
        // Root is checked before slot, so when both are bad only the root error is reported.
        if (string.IsNullOrEmpty(root) || !Path.IsPathRooted(root) || !Directory.Exists(root))
        {
            return (null, null, "Host: --root fehlt, ist nicht absolut oder existiert nicht (Spec §8.1).");
        }
        if (string.IsNullOrEmpty(slot) || !Path.IsPathRooted(slot) || !Directory.Exists(slot))
        {
            return (null, null, "Host: --slot fehlt, ist nicht absolut oder existiert nicht (Spec §8.1).");
        }
        return (root, slot, null);
    }

    /// <summary>Außerhalb von Windows setzen SIGTERM/SIGINT das lokale Stop-Event.</summary>
    private static IDisposable? OnStopSignal(System.Runtime.InteropServices.PosixSignal signal, EventWaitHandle stopEvent) =>
        OperatingSystem.IsWindows() ? null : System.Runtime.InteropServices.PosixSignalRegistration.Create(signal, context =>
        {
            // Setting Cancel suppresses the runtime's default termination, so the main loop can
            // shut down in order after the event is set.
            context.Cancel = true;
            stopEvent.Set();
        });

    /// <summary>
    /// Best-effort Windows-Event-Log (source "Evralin") — nur unter
    /// Windows. Fehlschlag wird geschluckt.
    /// </summary>
    internal static void WriteEventLog(string message, bool critical)
    {
        // Outside Windows the message appears only in whatever log the caller also wrote to.
        if (!OperatingSystem.IsWindows()) return;
        try
        {
            // Any exception here is swallowed, such as an unregistered source or missing rights.
            System.Diagnostics.EventLog.WriteEntry(
                EventSource,
                message,
                critical
                    ? System.Diagnostics.EventLogEntryType.Error
                    : System.Diagnostics.EventLogEntryType.Information);
        }
        catch
        {
            // Best effort — Event-Log ist optional.
        }
    }

    /// <summary>
    /// Degradierter Host-Loop: läuft, wenn der Wächter
    /// DegradedEmptyDbPath feststellt (Spec §8.5) — kein mongod, kein node.
    /// Health meldet unhealthy; die Warnung wird alle DegradedRetryInterval wiederholt.
    /// </summary>
    private static int RunDegradedLoop(
        HostPaths paths,
        HostOptions options,
        SiteConfig site,
        EventWaitHandle stopEvent,
        Action<string> log,
        Action<string> eventInfo,
        Action<string> critical)
    {
        // Written once on entry. The loop below repeats a similar warning at each
        // DegradedRetryInterval.
        critical("Host: leerer dbpath-Wächter hat DegradedEmptyDbPath festgestellt (§8.5) — mongod wird NICHT gestartet, die Kette bleibt aus. Health meldet unhealthy, bis manuell eingegriffen wurde.");

        // The probes are constants, so health always reports the app and database as unreachable
        // and the chain status as Degraded.
        var health = new HealthPublisher(paths, options, site,
             probeApp: () => Task.FromResult(false),
             probeDb: () => false,
             readStatus: () => ChainStatus.Degraded,
            log: log);
        using var healthCts = new CancellationTokenSource();
        var healthTask = Task.Run(() => health.RunAsync(healthCts.Token));

        // Starting at now means the first repeat warning comes one full DegradedRetryInterval
        // after the initial message.
        var lastWarnAt = DateTimeOffset.UtcNow;

        while (!stopEvent.WaitOne((int)options.MainLoopTick.TotalMilliseconds))
        {
            // Example: with a 1 s tick and a 10 min interval, one warning is logged about every
            // 600 iterations.
            if (DateTimeOffset.UtcNow - lastWarnAt >= options.DegradedRetryInterval)
            {
                critical("Host: weiterhin im degraded-Zustand (leerer dbpath-Wächter, §8.5) — manuelles Eingreifen erforderlich.");
                lastWarnAt = DateTimeOffset.UtcNow;
            }
        }

        eventInfo("Host: Stop-Event im degraded-Zustand signalisiert — geordnetes Beenden, Exit 0.");

        // Only the health task exists on this path, so only it has to be cancelled and awaited for
        // up to 5 s.
        healthCts.Cancel();
        try { healthTask.Wait(TimeSpan.FromSeconds(5)); } catch { }
        return 0;
    }
}
