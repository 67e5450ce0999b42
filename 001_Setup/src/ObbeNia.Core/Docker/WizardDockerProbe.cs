/*
 * Builds the Docker part of the wizard by running detection first and then, only when Docker is
 * Found, DockerPreconditions. The result is a WizardDockerInfo whose first value is false only
 * when nothing was detected. The second value carries the blocking message when the installation
 * is incomplete or a precondition fails. The third value carries the explanatory text only when
 * the checks pass.
 */
namespace ObbeNia.Core.Docker;

/// <summary>Fasst Erkennung und Voraussetzungen so zusammen, dass der Assistent &#8222;das gibt's hier&#8220;,
/// &#8222;geht nicht&#8220; oder &#8222;frag den Admin&#8220; schreiben kann.</summary>
public static class WizardDockerProbe
{
    public static async Task<WizardDockerInfo> ProbeAsync(
        DockerMigrationEnvironment env,
        ObbeNia.Core.Windows.IPreflightProbes probes,
        SetupInputs inputs,
        string stateDir,
        Action<string> log,
        CancellationToken ct)
    {
        // The detector reads env.Cli and env.ConfigRoot, and its Kind decides which of the three
        // outcomes follows.
        var det = await new DockerDetector(env.Cli, env.ConfigRoot).DetectAsync(ct);
        if (det.Kind == DockerDetectionKind.None)
        {
            return new WizardDockerInfo(false, null, "");
        }

        if (det.Kind == DockerDetectionKind.Incomplete)
        {
            return new WizardDockerInfo(true, "Unvollständige Docker-Installation: " + det.Reason, "");
        }

        var probe = new DockerPreconditions(env, probes, log);
        // For a stopped database container, the text below says it was started for this check.
        var pre = await probe.CheckAsync(inputs, stateDir, ct);
        if (pre.Failure is not null)
        {
            return new WizardDockerInfo(true, pre.Message, "");
        }

        // The null-forgiving operator relies on Plan being set whenever Failure is null.
        var plan = pre.Plan!;
        // Sizes use integer division by 1048576, and the required space doubles the bytes before
        // dividing, so 1,572,864 bytes show as 1 MB with 3 MB required, not 2.
        var what =
            $"Auf diesem Rechner läuft Evralin in Docker:\n" +
            $"  {DockerNames.ServerContainer}: {(plan.ServerWasRunning ? "läuft" : "gestoppt")}\n" +
            $"  {DockerNames.DbContainer}: {(plan.DbWasRunning ? "läuft" : "gestoppt (für die Prüfung gestartet)")}\n" +
            $"  Datenbankgröße: {plan.DataSizeBytes / (1024 * 1024)} MB, benötigter Platz: {2 * plan.DataSizeBytes / (1024 * 1024)} MB\n\n";
        var how =
            $"Bei „Übernehmen“ sichert das Setup die Datenbank, stoppt beide Container, schaltet deren Neustart" +
            $" und die Docker-Aufgaben der Aufgabenplanung ab und spielt die Daten in die neue Installation ein." +
            $" {DockerNames.ProtectedTask} bleibt aktiv. Scheitert etwas, stellt das Setup den alten Zustand" +
            $" automatisch wieder her.\n\n" +
            $"Die Sicherung bleibt dauerhaft liegen unter:\n  {DockerPaths.DumpDir(inputs)}";
        // The text is returned only on the success path, together with a null message.
        return new WizardDockerInfo(true, null, what + how);
    }
}
