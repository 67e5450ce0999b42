/*
 * Builds a schema-1 status record from the context's Docker environment and the caller's result,
 * writes it to the Docker status file, then sets a flag on the context and logs the outcome.
 */
using Evralin.Runtime.Common.Files;

namespace ObbeNia.Core.Docker;

/// <summary>Schreibt die Docker-Statusdatei der Übernahme.</summary>
public static class DockerMigrationStatusWriter
{
    /// <summary>Schreibt die Statusdatei und vermerkt im Kontext, dass sie geschrieben wurde.</summary>
    /// <param name="ctx">Docker-Umgebung (Pfad, Rechnername, Setup-Version); ohne <c>ctx.Docker</c> geschieht nichts.</param>
    public static void Write(SetupContext ctx, DockerMigrationResult result, int exitCode, string? failedStep = null, string? message = null,
        string? dumpPath = null, IReadOnlyDictionary<string, long>? before = null, IReadOnlyDictionary<string, long>? after = null)
    {
        // Without a Docker environment there is no status file path, so nothing is written,
        // flagged or logged.
        if (ctx.Docker is not { } docker) return;

        // The timestamp is local time with its UTC offset; DockerMigration stays null when the
        // inputs carry no mode.
        var status = new DockerMigrationStatus(SchemaVersion: 1, Result: result, ExitCode: exitCode,
            Timestamp: DateTimeOffset.Now.ToString("yyyy-MM-dd'T'HH:mm:sszzz"), SetupVersion: docker.SetupVersion,
            ComputerName: docker.ComputerName, Mode: docker.Mode,
            DockerMigration: ctx.Inputs.DockerMigration is { } mode ? DockerMigrationModes.ToWire(mode) : null,
            FailedStep: failedStep, Message: message, DumpPath: dumpPath, CountsBefore: before, CountsAfter: after);
        DockerMigrationStatusFile.Write(docker.StatusFilePath, status);
        // This is set only after the write returns, so a throwing write leaves the flag unset.
        ctx.DockerStatusWritten = true;
        ctx.Log($"Docker-Übernahme: Statusdatei geschrieben ({result}, Exit {exitCode}).");
    }
}
