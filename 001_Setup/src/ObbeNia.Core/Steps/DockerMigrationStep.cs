/*
 * Takes the database out of a running Docker installation after the preflight step has stored a
 * plan. It checks free space, stops the server container and writes a compressed mongodump
 * archive. It then hashes the archive, stops the database container, switches off restart policies
 * and scheduled tasks, and leaves a restore marker behind. Each change to Docker is recorded in
 * the migration journal before it is made, so the earlier container states, policies and tasks are
 * kept for the rollback. CheckAsync reports the step as satisfied whenever ctx.DockerPlan is null.
 */
using System.Text.Json;
using ObbeNia.Core.Docker;
using Evralin.Runtime.Common.Contracts;
using Evralin.Runtime.Common.Files;

namespace ObbeNia.Core.Steps;

/// <summary>§21.4/§21.5: die Datenbank aus dem LAUFENDEN Docker-Server holen —
/// Server-Container stoppen (journalisiert), mongodump ziehen, Dump-SHA256 hashen und ins Journal,
/// DB-Container stoppen, Autostart und Aufgaben abschalten, Merkdatei für den Restore schreiben.</summary>
public sealed class DockerMigrationStep : ISetupStep
{
    private const string ContainerServer = DockerNames.ServerContainer;
    private const string ContainerDatabase = DockerNames.DbContainer;
    private const string DatabaseName = DockerNames.SourceDb;
    private const string TargetDatabase = DockerNames.TargetDb;

    public string Name => "Datenbank aus Docker übernehmen";

    /// <summary>
    /// A null plan means the preflight found no Docker installation, or left before planning, so
    /// nothing here needs to run.
    /// </summary>
    public Task<StepStatus> CheckAsync(SetupContext ctx, CancellationToken ct) =>
        Task.FromResult(ctx.DockerPlan is null ? StepStatus.Satisfied : StepStatus.Pending);

    public async Task ApplyAsync(SetupContext ctx, CancellationToken ct)
    {
        // Both values are assumed to be set; CheckAsync returns Pending only when DockerPlan is
        // non-null.
        var env = ctx.Docker!;
        var plan = ctx.DockerPlan!;
        var ops = new DockerOps(env.Cli);
        var journal = new DockerMigrationJournal(ctx.Paths.StateDir);

        // Vor dem Dump: reicht der freie Platz für den Datenbestand?
        if (DockerPreconditions.SpaceProblem(ctx.Probes, ctx.Inputs, plan.DataSizeBytes) is { } spaceProblem)
        {
            // The space check runs before any container is touched, so this failure leaves Docker
            // exactly as it was; the status file gets exit code 7 before the throw.
            var message = "Docker-Übernahme: " + spaceProblem;
            DockerMigrationStatusWriter.Write(ctx, DockerMigrationResult.InsufficientDiskSpace, 7, failedStep: Name, message: message);
            throw new SetupStepException(message, 7);
        }

        try
        {
            // 1) Server-Container stoppen; sein vorheriger Zustand geht für den Rollback ins Journal.
            var (serverWasRunning, serverOldPolicy) = await ops.StateAsync(ContainerServer, ct);
            // The journal entry is written before the stop, so an interruption between the two
            // still leaves the earlier state for the rollback.
            journal.Record(new JournalEntry(JournalEntryKind.ContainerStopped, ContainerServer, serverWasRunning ? "running" : "stopped"));
            if (serverWasRunning)
                await ops.StopAsync(ContainerServer, ct);

            // 2) Dump ziehen.
            var counts = await ops.CountsAsync(plan.Secrets, ct);
            ctx.Log($"Docker-Übernahme: {counts.Count} Collections, {counts.Values.Sum()} Dokumente in {DatabaseName}.");

            var dumpDir = DockerPaths.DumpDir(ctx.Inputs);
            Directory.CreateDirectory(dumpDir);
            // The name carries local time to the second, so runs started in different seconds
            // write separate archives.
            var dumpPath = Path.Combine(dumpDir, $"{DatabaseName}-{DateTime.Now:yyyyMMdd-HHmmss}.archive.gz");
            // mongodump writes to a .part file first, so a half-written archive never carries the
            // final name.
            var partPath = dumpPath + ".part";
            try
            {
                DockerRun dump;
                // The using block closes the stream before the length check and the rename, so the
                // size seen below includes every written byte.
                await using (var archive = new FileStream(partPath, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    dump = await ops.DumpAsync(plan.Secrets, archive, ct);
                }
                // A nonzero exit code and a zero-byte file both count as failure, with step exit
                // code 1.
                if (dump.ExitCode != 0 || new FileInfo(partPath).Length == 0)
                    throw new SetupStepException(
                        dump.ExitCode != 0
                            ? $"mongodump im Container {ContainerDatabase} scheiterte (Exit {dump.ExitCode}): {dump.StdErr.Trim()}"
                            : "mongodump lieferte ein leeres Archiv.", 1);
                File.Move(partPath, dumpPath); // erst NACH dem sauberen Schließen — ein .archive.gz ist immer fertig
            }
            catch
            {
                // Errors while deleting are swallowed so that the original exception is rethrown
                // unchanged.
                try { File.Delete(partPath); } catch { /* kein Müll nach einem Fehlversuch */ }
                throw;
            }

            string sha256;
            await using (var dumpRead = File.OpenRead(dumpPath))
            {
                // The hash is taken over the renamed, finished file and is stored in both the
                // journal and the restore marker.
                sha256 = Convert.ToHexStringLower(await System.Security.Cryptography.SHA256.HashDataAsync(dumpRead, ct));
            }
            journal.SetDump(dumpPath, sha256, counts);
            ctx.Log($"Docker-Übernahme: Dump {Path.GetFileName(dumpPath)} ({new FileInfo(dumpPath).Length / 1024} KB) geschrieben.");

            // 3) DB-Container stoppen.
            var (dbWasRunning, dbOldPolicy) = await ops.StateAsync(ContainerDatabase, ct);
            journal.Record(new JournalEntry(JournalEntryKind.ContainerStopped, ContainerDatabase, plan.DbWasRunning ? "running" : "stopped"));
            // Only a running container is stopped; one that was already stopped is left alone.
            if (dbWasRunning)
                await ops.StopAsync(ContainerDatabase, ct);

            // 4) Autostart abschalten; die alte Restart-Policy geht für den Rollback ins Journal.
            foreach (var (container, policyToSave) in new[] { (ContainerServer, serverOldPolicy), (ContainerDatabase, dbOldPolicy) })
            {
                // Each old policy is journaled before it is set to "no", so Docker no longer
                // restarts either container on its own.
                journal.Record(new JournalEntry(JournalEntryKind.RestartPolicyChanged, container, policyToSave));
                await ops.SetRestartPolicyAsync(container, "no", ct);
            }

            // 5) Aufgaben abschalten; nur die vom Setup deaktivierten kommen ins Journal.
            foreach (var task in DockerNames.TasksToDisable)
            {
                // The "is true" test treats a null answer like a disabled task, so such a task is
                // neither disabled nor journaled.
                if (env.Tasks.IsEnabled(task) is true)
                {
                    journal.Record(new JournalEntry(JournalEntryKind.TaskDisabled, task, null));
                    env.Tasks.Disable(task);
                }
            }

            // 6) Merkdatei für den Restore schreiben.
            var restoreMarkerPath = Path.Combine(ctx.Paths.StateDir, DockerRestoreMarker.FileName);
            // The marker is written last, after Docker is quiet, so a Pending marker only exists
            // alongside a finished and hashed archive.
            AtomicFile.WriteJson(restoreMarkerPath, new DockerRestoreMarker(
                DockerRestoreState.Pending,
                Archive: dumpPath,
                Sha256: sha256,
                SourceDb: DatabaseName,
                TargetDb: TargetDatabase,
                Counts: counts,
                CreatedAt: DateTimeOffset.Now.ToString("yyyy-MM-dd'T'HH:mm:sszzz")));
            ctx.Log("Docker-Übernahme: Docker stillgelegt, Merkdatei für den Restore geschrieben.");
        }
        catch (Exception ex) when (ex is DockerCommandException or FormatException or JsonException)
        {
            // Docker command, format and JSON errors become step errors with exit code 1 and keep
            // the original as inner exception; a SetupStepException from the dump passes through
            // as it is.
            throw new SetupStepException("Docker-Übernahme: " + ex.Message, 1, ex);
        }
    }
}
