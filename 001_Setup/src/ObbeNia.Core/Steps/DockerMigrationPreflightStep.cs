using ObbeNia.Core.Docker;

namespace ObbeNia.Core.Steps;

/// <summary>§21.3: Docker-Umbau VOR dem Slot-Umbau (§13.4).
/// Erkennt eine Docker-Installation, prüft die Vorbedingungen und legt den Plan ab,
/// den die folgenden Schritte ausführen.</summary>
public sealed class DockerMigrationPreflightStep : ISetupStep
{
    public string Name => "Docker-Installation prüfen";

    /// <summary>
    /// The step always reports Pending; ApplyAsync itself decides whether there is anything to do.
    /// </summary>
    public Task<StepStatus> CheckAsync(SetupContext ctx, CancellationToken ct) => Task.FromResult(StepStatus.Pending);

    public async Task ApplyAsync(SetupContext ctx, CancellationToken ct)
    {
        var env = ctx.Docker;
        // Without a Docker environment no plan is set, so DockerMigrationStep reports Satisfied.
        if (env is null)
            return;

        // Without administrator rights the step returns without a plan and logs nothing.
        if (!ctx.Probes.IsAdministrator())
            return;

        // Ein Umbau, der in einem früheren Versuch mitten in der Arbeit abgebrochen wurde, wird JETZT
        // zurückgebaut — vor dem frisch erstandenen Plan, sonst fände die Erkennung nur den Rest.
        await new DockerMigrationRollback().RecoverAsync(ctx, ct);

        // Ein bereits VOLLSTÄNDIGER Umbau (Journal "completed") wird nicht erneut angefasst.
        var preJournal = new DockerMigrationJournal(ctx.Paths.StateDir);
        // The completed check runs before detection, so a finished migration never touches the
        // containers again.
        if (preJournal.Exists && preJournal.Load().Completed)
        {
            ctx.Log("Docker-Übernahme: bereits abgeschlossen (Journal completed) — Docker wird nicht mehr angefasst.");
            return;
        }

        var detection = await new DockerDetector(env.Cli, env.ConfigRoot).DetectAsync(ct);
        switch (detection.Kind)
        {
            case DockerDetectionKind.None:
                // Ohne Docker ist "migrate" ein Rechenfehler im Kundenauftrag — der Operator soll es sehen,
                // nicht stillschweigend eine Neuinstallation bekommen.
                if (ctx.Inputs.DockerMigration == DockerMigrationMode.Migrate)
                    Abort(ctx, DockerMigrationResult.DockerNotFound, 10,
                        "\"dockerMigration\": \"migrate\" ist gesetzt, aber auf diesem Rechner wurde keine Docker-Installation von Evralin gefunden.");
                // This is reached only when the mode is not Migrate, since Abort throws.
                DockerMigrationStatusWriter.Write(ctx, DockerMigrationResult.NoDockerInstallation, ExitCodes.Success);
                ctx.Log("Docker-Übernahme: keine Docker-Installation gefunden — normale Neuinstallation.");
                return; // DockerPlan bleibt null: die Folgeschritte sind no-op
            case DockerDetectionKind.Incomplete:
                Abort(ctx, DockerMigrationResult.DockerIncomplete, 7,
                    "Unvollständige Docker-Installation: " + detection.Reason);
                return; // nicht erreichbar — Abort wirft; für den Flusskontroll-Nachweis
        }

        // Docker was found but the file sets no mode: exit code 6. Exit code 10 is used when
        // migrate is set and there is no Docker; 7 is used for an incomplete installation or
        // failed preconditions.
        if (ctx.Inputs.DockerMigration is null)
            Abort(ctx, DockerMigrationResult.DockerMigrationRequired, 6,
                "Auf diesem Rechner läuft Evralin in Docker. Die Antwortdatei muss \"dockerMigration\" setzen "
                + "(\"migrate\" oder \"migrateIfPresent\").");

        var outcome = await new DockerPreconditions(env, ctx.Probes, ctx.Log).CheckAsync(ctx.Inputs, ctx.Paths.StateDir, ct);
        if (outcome.Failure is { } failure)
            Abort(ctx, failure, 7, outcome.Message);

        ctx.DockerPlan = outcome.Plan;
    }

    /// <summary>Ehrliches Versagen: schreibt Endzustand + Meldung, dann wirft der Schritt mit dem Exit-Code.</summary>
    private static void Abort(SetupContext ctx, DockerMigrationResult result, int exitCode, string message)
    {
        // The final status is written before the throw, so it exists even though the step fails.
        DockerMigrationStatusWriter.Write(ctx, result, exitCode, failedStep: "Docker-Installation prüfen", message: message);
        throw new SetupStepException(message, exitCode);
    }
}
