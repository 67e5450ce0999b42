/*
 * Starts the launcher service and waits until health.json reports a fresh Healthy state. If a
 * restart is required, the service is stopped first, and health written before that moment is
 * ignored. While waiting, it watches the Docker restore marker when a Docker plan exists. A failed
 * restore aborts, a finished one records the migration as completed, and a pending one pushes the
 * deadline out. On timeout, the exception includes health.json and the tails of the newest
 * launcher and agent-host logs.
 */
using Evralin.Runtime.Common.Contracts;
using Evralin.Runtime.Common.Files;
using ObbeNia.Core.Docker;

namespace ObbeNia.Core.Steps;

public sealed class StartAndWaitHealthyStep : ISetupStep
{
    /// <summary>
    /// Number of trailing log lines added to the timeout diagnosis.
    /// </summary>
    private const int DiagnosisTailLines = 60;
    /// <summary>
    /// A health report older than this counts as stale. A timestamp 59 s old is fresh; one 61 s old
    /// is not.
    /// </summary>
    private static readonly TimeSpan HealthFreshness = TimeSpan.FromSeconds(60);

    public string Name => "Dienst starten und auf healthy warten (§13.3/7)";

    /// <summary>
    /// Pending whenever a restart is required, even if an older healthy report is still fresh.
    /// </summary>
    public Task<StepStatus> CheckAsync(SetupContext ctx, CancellationToken ct)
        => Task.FromResult(ctx.LauncherRestartRequired || !IsFreshHealthy(ctx)
            ? StepStatus.Pending
            : StepStatus.Satisfied);

    public async Task ApplyAsync(SetupContext ctx, CancellationToken ct)
    {
        DateTimeOffset? notBefore = null;
        if (ctx.LauncherRestartRequired)
        {
            ctx.Log("mongo.json wurde in diesem Lauf angelegt oder ergänzt — EvralinLauncher wird (neu) gestartet, damit der Host sie neu einliest.");
            ctx.Services.Stop(ServiceDefinitions.LauncherName, ctx.Options.LauncherStopTimeout);
            // Health written by the host before the restart is ignored from here on.
            notBefore = DateTimeOffset.UtcNow;
        }

        ctx.Services.Start(ServiceDefinitions.LauncherName, ctx.Options.ServiceStartTimeout);
        ctx.Log("EvralinLauncher gestartet — warte auf healthy (mongod-Ersteinrichtung braucht Zeit)…");

        var started = DateTimeOffset.UtcNow;
        var deadline = started + ctx.Options.HealthyTimeout;
        var restorePending = false;
        // The deadline is checked at the top of each round, so a poll that starts just before it
        // still gets one last check.
        while (DateTimeOffset.UtcNow < deadline)
        {
            // Cancellation is checked once per round here, and also inside Task.Delay between
            // rounds.
            ct.ThrowIfCancellationRequested();

            if (ctx.DockerPlan is not null
                && AtomicFile.TryReadJson<DockerRestoreMarker>(Path.Combine(ctx.Paths.StateDir, DockerRestoreMarker.FileName), out var marker)
                && marker is not null)
            {
                if (marker.State == DockerRestoreState.Failed)
                {
                    throw new SetupStepException("Restore der Docker-Datenbank gescheitert: " + marker.Message);
                }

                // Restore gelungen: die Übernahme ist abgeschlossen, wie beim Roll-forward.
                if (marker.State == DockerRestoreState.Done && !ctx.DockerStatusWritten)
                {
                    new DockerMigrationJournal(ctx.Paths.StateDir).MarkCompleted();
                    DockerMigrationStatusWriter.Write(ctx, DockerMigrationResult.Migrated, ExitCodes.Success, null, null, marker.Archive, marker.Counts,
                        marker.CountsAfter);
                }

                // A marker that cannot be read leaves restorePending at its previous value.
                restorePending = marker.State == DockerRestoreState.Pending;
                if (restorePending)
                {
                    var restoreLimit = started + ctx.Options.DockerRestoreWaitLimit;
                    var extended = DateTimeOffset.UtcNow + ctx.Options.HealthyTimeout;
                    // While the restore is pending, each poll moves the deadline to now plus
                    // HealthyTimeout, capped at the start plus DockerRestoreWaitLimit. Example
                    // with 10 and 60 minutes: at minute 8 the deadline becomes 18, and at minute
                    // 55 the cap holds it at 60.
                    deadline = extended < restoreLimit ? extended : restoreLimit;
                }
            }

            if (IsFreshHealthy(ctx, notBefore))
            {
                var elapsed = DateTimeOffset.UtcNow - started;
                ctx.Log($"System healthy nach {elapsed.TotalSeconds:0} s — Installation abgeschlossen.");
                return;
            }

            await Task.Delay(ctx.Options.HealthyPollInterval, ct);
        }

        throw new SetupStepException(
            $"Das System wurde nach {(DateTimeOffset.UtcNow - started).TotalMinutes:0.#} min nicht healthy.\n"
            + (restorePending ? "Der Restore der Docker-Datenbank wurde nicht fertig.\n" : "")
            + Diagnosis(ctx));
    }

    /// <summary>
    /// Fresh means the status is Healthy, the timestamp parses, it is under 60 s old, and it is not
    /// earlier than notBefore when that is given.
    /// </summary>
    private static bool IsFreshHealthy(SetupContext ctx, DateTimeOffset? notBefore = null)
    {
        if (!AtomicFile.TryReadJson<HealthStatus>(Path.Combine(ctx.Paths.StateDir, "health.json"), out var health)
            || health.Status != HealthState.Healthy)
        {
            return false;
        }

        return DateTimeOffset.TryParse(health.Timestamp, out var timestamp)
            && DateTimeOffset.UtcNow - timestamp < HealthFreshness
            && (notBefore is null || timestamp >= notBefore.Value);
    }

    private static string Diagnosis(SetupContext ctx)
    {
        var lines = new List<string>();
        var healthFile = Path.Combine(ctx.Paths.StateDir, "health.json");
        lines.Add(File.Exists(healthFile)
            ? "health.json: " + TryReadAll(healthFile)
            : "health.json: fehlt (der Host lief nie an — Launcher-Log prüfen).");

        foreach (var pattern in new[] { "launcher-*.log", "agent-host-*.log" })
        {
            var newest = SafeNewest(ctx.Paths.LogsDir, pattern);
            lines.Add(newest is null
                ? pattern + ": keine Datei"
                : $"--- {Path.GetFileName(newest)} (letzte {DiagnosisTailLines} Zeilen) ---\n{Tail(newest)}");
        }

        return string.Join("\n", lines);
    }

    /// <summary>
    /// A missing directory or an I/O error gives null. Other exception types are not caught here.
    /// </summary>
    private static string? SafeNewest(string dir, string pattern)
    {
        try
        {
            return Directory.Exists(dir)
                ? Directory.GetFiles(dir, pattern).OrderByDescending(File.GetLastWriteTimeUtc).FirstOrDefault()
                : null;
        }
        catch (IOException)
        {
            return null;
        }
    }

    private static string TryReadAll(string path)
    {
        try
        {
            // The share flags let the file be read while the host still writes, replaces or
            // deletes it.
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
                FileShare.Read | FileShare.Write | FileShare.Delete);
            return new StreamReader(stream).ReadToEnd();
        }
        catch (Exception ex)
        {
            return "(nicht lesbar: " + ex.GetType().Name + ")";
        }
    }

    /// <summary>
    /// Reads the whole file and keeps only the last DiagnosisTailLines lines. A shorter file is
    /// returned whole.
    /// </summary>
    private static string Tail(string path)
    {
        try
        {
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
                FileShare.Read | FileShare.Write | FileShare.Delete);
            using var reader = new StreamReader(stream);
            var lines = new List<string>();
            string? line;
            while ((line = reader.ReadLine()) is not null)
            {
                lines.Add(line);
            }

            return string.Join("\n", lines.TakeLast(DiagnosisTailLines));
        }
        catch (Exception ex)
        {
            return "(nicht lesbar: " + ex.GetType().Name + ")";
        }
    }
}
