/*
 * Undoes a partly finished Docker takeover and reports the outcome through a status file and an
 * exit code. HandleAsync runs after a failed setup step and starts RollBackAsync only when an
 * open, not completed journal exists. RollBackAsync removes the native installation, moves the
 * native database and restore marker aside, then replays the journal entries in reverse.
 * RecoverAsync handles a journal left open by an earlier run: a restore marker in state Done leads
 * to RollForward, any other marker state to RollBackAsync. Failures of single rollback steps are
 * collected so that later steps still run.
 */
using System.Text.Json;
using ObbeNia.Core.Steps;
using ObbeNia.Core.Uninstall;
using Evralin.Runtime.Common.Contracts;
using Evralin.Runtime.Common.Files;

namespace ObbeNia.Core.Docker;

/// <summary>
/// Rückweg der Übernahme: zuerst die native Installation entfernen, die native Datenbank und die
/// Merkdatei beiseitelegen, danach das Journal rückwärts einrollen. Scheitert ein einzelner Schritt,
/// wird der Fehler gesammelt und weitergerollt; „Abbruch-Erfolg" gibt es nur, wenn der Rückweg komplett
/// ist. Der Rückweg läuft gegen CancellationToken.None (zweiter STRG+C darf nicht mitten im Gang
/// enden). <see cref="RecoverAsync"/> behandelt das offene Journal eines früheren Laufs: ist die
/// Merkdatei aktiv, wird die Übernahme abgeschlossen, sonst zurückgerollt.
/// </summary>
public sealed class DockerMigrationRollback : ISetupFailureHandler
{

    /// <summary>
    /// Clock read once per rollback; its value forms the timestamp suffixes of the discarded
    /// database folder, the renamed marker and the archived journal. It defaults to local time.
    /// </summary>
    private readonly Func<DateTime> _now;

    public DockerMigrationRollback(Func<DateTime>? now = null)
    {
        _now = now ?? (() => DateTime.Now);
    }

    /// <summary>
    /// Used only by RecoverAsync when it stops the launcher service before deciding between
    /// roll-forward and rollback.
    /// </summary>
    private static readonly TimeSpan LauncherStopTimeout = TimeSpan.FromMinutes(3);

    /// <summary>
    /// The token is not used; every rollback step runs with CancellationToken.None.
    /// </summary>
    public async Task<SetupResult> HandleAsync(SetupContext ctx, SetupResult failed, CancellationToken ct)
    {
        // Without a Docker context there is nothing to undo, so the failure is passed on unchanged
        // and no status is written.
        if (ctx.Docker is null) return failed;

        var journal = new DockerMigrationJournal(ctx.Paths.StateDir);
        try
        {
            // Kein offenes Übernahme-Journal (früher Fehlschlag): das Kernverhalten reicht.
            // Erfolgreiche Übernahme: der Fehlschlag danach (Gesundheit/Abnahme) darf den Abschluss
            // nicht rückgängig machen — das heile System wird nicht abgeräumt.
            if (!journal.Exists || journal.Load().Completed)
            {
                // An Aborted status is written only when a Docker plan exists and no status was
                // written yet, so an earlier status is not overwritten.
                if (ctx.DockerPlan is not null && !ctx.DockerStatusWritten)
                    DockerMigrationStatusWriter.Write(ctx, DockerMigrationResult.Aborted,
                        failed.ExitCode, failed.FailedStep, failed.Message);
                return failed;
            }

            // Flag and journal data are captured before RollBackAsync, which may archive the
            // journal; DumpPath and Counts therefore stay available for the status.
            var migrationStarted = journal.MigrationStarted;
            var data = journal.Load();

            var undoErrors = await RollBackAsync(ctx, journal);
            // Any collected step error gives exit code 9. For example, errors ["a: x", "b: y"]
            // give "Rückweg unvollständig: a: x; b: y — ursprünglicher Fehler: " followed by the
            // original message.
            if (undoErrors.Count > 0)
            {
                var detail = "Rückweg unvollständig: " + string.Join("; ", undoErrors)
                             + " — ursprünglicher Fehler: " + failed.Message;
                DockerMigrationStatusWriter.Write(ctx, DockerMigrationResult.RollbackFailed, 9,
                    failed.FailedStep, detail, data.DumpPath, data.Counts);
                return failed with { ExitCode = 9, Message = detail };
            }

            // A complete rollback after the migration had started maps to exit code 8. The
            // original message is kept.
            if (migrationStarted)
            {
                DockerMigrationStatusWriter.Write(ctx, DockerMigrationResult.RolledBack, 8,
                    failed.FailedStep, failed.Message, data.DumpPath, data.Counts);
                return failed with { ExitCode = 8 };
            }

            // Rollback finished before the migration started: the original exit code is kept.
            if (!ctx.DockerStatusWritten)
                DockerMigrationStatusWriter.Write(ctx, DockerMigrationResult.Aborted,
                    failed.ExitCode, failed.FailedStep, failed.Message);
            return failed;
        }
        catch (DockerJournalUnreadableException ex)
        {
            return FailSafe(ctx, failed,
                ex.Message + " — ursprünglicher Fehler: " + failed.Message);
        }
        catch (Exception ex)
        {
            return FailSafe(ctx, failed,
                $"Rückweg mit unerwartetem Fehler abgebrochen ({ex.GetType().Name}): {ex.Message}" +
                " — ursprünglicher Fehler: " + failed.Message);
        }
    }

    /// <summary>
    /// Rückweg nicht sicher absolvierbar: Exit 9 mit einem Minimal-Status; scheitert auch dessen
    /// Schreiben, bleibt es beim zurückgegebenen Ergebnis.
    /// </summary>
    private static SetupResult FailSafe(SetupContext ctx, SetupResult failed, string msg)
    {
        // Logging and status writing share one try block. If logging throws, the status is not
        // written.
        try
        {
            ctx.Log(msg);
            DockerMigrationStatusWriter.Write(ctx, DockerMigrationResult.RollbackFailed, 9,
                failed.FailedStep, msg);
        }
        catch
        {
            // Letztes Sicherheitsnetz: kein Werfen mehr — der Aufrufer behandelt das Ergebnis.
        }
        // Exit code 9 and the combined message are returned even when neither the log nor the
        // status could be written.
        return failed with { ExitCode = 9, Message = msg };
    }

    /// <summary>
    /// Merkdatei des Restores lesen; <c>null</c>, wenn sie fehlt oder nicht lesbar ist.
    /// </summary>
    private static DockerRestoreMarker? ReadMarker(SetupContext ctx)
    {
        var markerPath = Path.Combine(ctx.Paths.StateDir, DockerRestoreMarker.FileName);
        // Any read failure yields null, which both callers treat like a marker that is not Done.
        return AtomicFile.TryReadJson<DockerRestoreMarker>(markerPath, out var m) ? m : null;
    }

    /// <summary>
    /// Roll-forward: ein früherer Lauf hatte einen erfolgreichen Restore, wurde aber danach abgebrochen.
    /// Statt Docker zurückzuholen, wird die Übernahme abgeschlossen und als erfolgreich gemeldet;
    /// die Gesundheit der Anwendung wird dabei nicht abgewartet. Auf Wunsch wird der Launcher wieder gestartet.
    /// </summary>
    private static void RollForward(SetupContext ctx, DockerMigrationJournal journal,
        DockerRestoreMarker marker, bool restartLauncher)
    {
        ctx.Log("Docker-Übernahme: der frühere Lauf wurde abgebrochen, der Restore war aber erfolgreich "
                + "— Übernahme wird abgeschlossen.");
        // The journal is marked completed before the status is written. A later HandleAsync or
        // RecoverAsync then finds Completed and returns early.
        journal.MarkCompleted();
        DockerMigrationStatusWriter.Write(ctx, DockerMigrationResult.Migrated, ExitCodes.Success, null,
            "Übernahme nach abgebrochenem Setup-Lauf abgeschlossen; die Gesundheit der Anwendung "
            + "wurde dabei nicht abgewartet — bei Problemen EvralinServerSetup.exe repair ausführen.",
            marker.Archive, marker.Counts, marker.CountsAfter);
        // Only the call made after RecoverAsync stopped the launcher passes true, so the service
        // is restarted only in that case.
        if (restartLauncher)
        {
            try
            {
                ctx.Services.Start("EvralinLauncher", ctx.Options.ServiceStartTimeout);
            }
            catch (Exception ex)
            {
                // A failed start is only logged; the Migrated status already written stays as it
                // is.
                ctx.Log("Docker-Übernahme: Launcher starten scheiterte (" + ex.Message
                        + ") — bitte Dienst prüfen.");
            }
        }
    }

    /// <summary>
    /// The token is not used. Failures are reported by writing a RollbackFailed status and throwing
    /// a SetupStepException with exit code 9.
    /// </summary>
    public async Task RecoverAsync(SetupContext ctx, CancellationToken ct)
    {
        var journal = new DockerMigrationJournal(ctx.Paths.StateDir);
        List<string> errors;
        try
        {
            // Missing or completed journal: nothing from an earlier run needs handling.
            if (!journal.Exists || journal.Load().Completed) return;

            var marker = ReadMarker(ctx);
            // The first read decides roll-forward without touching the launcher service.
            if (marker is not null && marker.State == DockerRestoreState.Done)
            {
                RollForward(ctx, journal, marker, false);
                return;
            }

            // Only the existence of the service is checked. When it exists it is stopped and the
            // marker is read again, so a Done state found after the stop leads to roll-forward
            // with a launcher restart instead of a rollback.
            var wasRunning = ctx.Services.Exists("EvralinLauncher");
            if (wasRunning)
            {
                try
                {
                    // A failed stop is logged and the method carries on to the second marker read.
                    ctx.Services.Stop("EvralinLauncher", LauncherStopTimeout);
                }
                catch (Exception ex)
                {
                    ctx.Log("Docker-Übernahme: Launcher stoppen scheiterte (" + ex.Message
                            + ") — Rückweg versucht es erneut.");
                }

                var markerAfterStop = ReadMarker(ctx);
                if (markerAfterStop is not null && markerAfterStop.State == DockerRestoreState.Done)
                {
                    RollForward(ctx, journal, markerAfterStop, true);
                    return;
                }
            }

            // Merkdatei nicht aktiv → Rückweg verlustfrei.
            ctx.Log("Docker-Übernahme: Merkdatei pending/failed/unlesbar/fehlt — der Restore lief nie "
                    + "produktiv, Rückweg verlustfrei.");
            ctx.Log("Docker-Übernahme: offenes Journal eines früheren Laufs gefunden — zuerst zurückrollen.");
            // This is the only assignment of errors. Every other path in the try block returns or
            // throws, so errors is set when the code below runs.
            errors = await RollBackAsync(ctx, journal);
        }
        catch (DockerJournalUnreadableException ex)
        {
            // The failed step is a fixed text here, because no failed setup step exists for an
            // earlier run.
            var reason = "Rückweg eines früheren Laufs nicht möglich: " + ex.Message;
            DockerMigrationStatusWriter.Write(ctx, DockerMigrationResult.RollbackFailed, 9,
                "Docker-Installation prüfen", reason);
            throw new SetupStepException(reason, 9, null);
        }

        // An empty error list means the earlier run was fully undone, and setup continues
        // normally.
        if (errors.Count == 0) return;
        var detail = "Rückweg eines früheren Laufs unvollständig: " + string.Join("; ", errors);
        DockerMigrationStatusWriter.Write(ctx, DockerMigrationResult.RollbackFailed, 9,
            "Docker-Installation prüfen", detail);
        throw new SetupStepException(detail, 9, null);
    }

    // ---------------------------------------------------------------- Rückweg

    private async Task<List<string>> RollBackAsync(SetupContext ctx, DockerMigrationJournal journal)
    {
        var errors = new List<string>();
        // Step and StepAsync record "what: message", log the failure and swallow the exception, so
        // one failed step never stops the rest of the rollback.
        void Step(string what, Action action)
        {
            try { action(); }
            catch (Exception ex)
            {
                errors.Add(what + ": " + ex.Message);
                ctx.Log("Rückweg: " + what + " scheiterte: " + ex.Message);
            }
        }
        async Task StepAsync(string what, Func<Task> action)
        {
            try { await action(); }
            catch (Exception ex)
            {
                errors.Add(what + ": " + ex.Message);
                ctx.Log("Rückweg: " + what + " scheiterte: " + ex.Message);
            }
        }

        var ct = CancellationToken.None;
        var data = journal.Load();
        var ops = new DockerOps(ctx.Docker!.Cli);
        var now = _now();

        // The native parts are removed only when the journal says the migration had started.
        if (journal.MigrationStarted)
        {
            await StepAsync("native Installation entfernen", async () =>
            {
                var engine = new UninstallEngine(ctx);
                // A non-zero result of the uninstall run counts as a failure of this step.
                if (await engine.RunAsync(false, ct) != 0)
                    throw new InvalidOperationException(
                        "blockierte Reste (Details im Setup-Log)");
            });
            // The database folder is moved to a sibling folder named "mongo.discarded-" plus the
            // timestamp in yyyyMMdd-HHmmss form.
            if (Directory.Exists(ctx.Paths.DataMongoDir))
                Step("native Datenbank verschieben", () =>
                    Directory.Move(ctx.Paths.DataMongoDir,
                        Path.Combine(Path.GetDirectoryName(ctx.Paths.DataMongoDir)!,
                            $"mongo.discarded-{now:yyyyMMdd-HHmmss}")));
            // overwrite: true lets a second rollback within the same second replace an earlier
            // renamed marker instead of failing.
            var marker = Path.Combine(ctx.Paths.StateDir, DockerRestoreMarker.FileName);
            if (File.Exists(marker))
                Step("Merkdatei umbenennen", () =>
                    File.Move(marker, Path.Combine(ctx.Paths.StateDir,
                        $"docker-restore.rolled-back-{now:yyyyMMdd-HHmmss}.json"),
                        overwrite: true));
        }

        var mustRun = new List<string>();
        // Entries are undone newest first, so each change is reverted in the state that followed
        // it.
        foreach (var e in Enumerable.Reverse(data.Entries))
        {
            switch (e.Kind)
            {
                case JournalEntryKind.TaskDisabled:
                    Step("Aufgabe " + e.Target + " aktivieren",
                        () => ctx.Docker!.Tasks.Enable(e.Target));
                    break;
                case JournalEntryKind.RestartPolicyChanged:
                    // When no old value was recorded, the restart policy falls back to "always".
                    await StepAsync("Neustart-Regel " + e.Target,
                        () => ops.SetRestartPolicyAsync(e.Target, e.OldValue ?? "always", ct));
                    break;
                case JournalEntryKind.ContainerStopped:
                    // Containers that were running before the stop are started and remembered for
                    // the check after the loop. Any other container is stopped again if it is
                    // running now.
                    if (e.OldValue == "running")
                    {
                        mustRun.Add(e.Target);
                        await StepAsync("Container " + e.Target + " starten", () => ops.StartAsync(e.Target, ct));
                    }
                    else
                    {
                        await StepAsync("Container " + e.Target + " gestoppt halten", async () =>
                        {
                            var (running, _) = await ops.StateAsync(e.Target, ct);
                            if (running) await ops.StopAsync(e.Target, ct);
                        });
                    }
                    break;
                case JournalEntryKind.ContainerStarted:
                    // A container the migration started is stopped only if the journal has no
                    // ContainerStopped entry for it; otherwise that entry decides its final state.
                    if (!data.Entries.Any(x => x.Kind == JournalEntryKind.ContainerStopped && x.Target == e.Target))
                        await StepAsync("Container " + e.Target + " stoppen", () => ops.StopAsync(e.Target, ct));
                    break;
            }
        }
        // The check runs after all entries are replayed, because later undo steps may still affect
        // a restarted container.
        foreach (var c in mustRun)
            await StepAsync("Container " + c + " prüfen", async () =>
            {
                var (running, _) = await ops.StateAsync(c, ct);
                if (!running) throw new DockerCommandException(c + " läuft nicht.");
            });

        // The journal is archived only after a clean rollback, so a failed rollback leaves it open
        // for the next RecoverAsync.
        if (errors.Count == 0)
        {
            Step("Journal archivieren", () => journal.ArchiveRolledBack(now));
            // Checked again because archiving itself can add an error.
            if (errors.Count == 0)
                ctx.Log("Docker-Übernahme zurückgerollt — Docker läuft wie vorher.");
        }

        return errors;
    }
}
