/*
 * Decides whether the Docker migration can go ahead. It checks that the daemon is reachable, reads
 * the Mongo credentials, starts a stopped database container and journals that, waits until it is
 * PRIMARY, checks disk space against its data size and collects its host ports. Each failure is
 * logged and returned as a typed verdict with a message. Success returns a DockerMigrationPlan
 * that holds the secrets, the original running states, the size and the ports. ScheduledTaskState
 * maps the text of a scheduled task's state to null, false or true.
 */
using System.Text.Json;
using ObbeNia.Core;
using ObbeNia.Core.Windows;

namespace ObbeNia.Core.Docker;

public sealed class DockerPreconditions
{
    private readonly DockerMigrationEnvironment _env;
    private readonly IPreflightProbes _probes;
    private readonly Action<string> _log;
    private readonly TimeSpan _primaryTimeout;
    private static readonly TimeSpan DefaultPrimaryTimeout = TimeSpan.FromSeconds(120);
    /// <summary>
    /// The poll interval is min(1000 ms, timeout / 4): 120 s gives 1000 ms, and a 2 s timeout gives
    /// 500 ms.
    /// </summary>
    private static readonly TimeSpan MaxPollInterval = TimeSpan.FromMilliseconds(1000);

    public DockerPreconditions(DockerMigrationEnvironment env, IPreflightProbes probes,
        Action<string> log, TimeSpan? primaryTimeout = null)
    {
        _env = env;
        _probes = probes;
        _log = log;
        _primaryTimeout = primaryTimeout ?? DefaultPrimaryTimeout;
    }

    public async Task<DockerPreconditionResult> CheckAsync(SetupInputs inputs, string stateDir, CancellationToken ct)
    {
        var ops = new DockerOps(_env.Cli);
        if (!await ops.DaemonReachableAsync(ct))
            return Fail(DockerMigrationResult.DockerUnreachable,
                "Docker ist nicht erreichbar („docker info“ scheitert). Bitte Docker Desktop starten und das Setup erneut ausführen.");

        try
        {
            // Only DockerCommandException, FormatException and JsonException are turned into
            // DockerDbNotReady. Cancellation and any other exception propagate to the caller.
            return await CheckCoreAsync(ops, inputs, stateDir, ct);
        }
        // Defekte Docker-Ausgabe endet als typisiertes Verdikt, nicht als unbehandelte Ausnahme:
        catch (Exception ex) when (ex is DockerCommandException or FormatException or JsonException)
        {
            return Fail(DockerMigrationResult.DockerDbNotReady, "Docker-Befehl für die Übernahme scheiterte: " + ex.Message);
        }
    }

    private async Task<DockerPreconditionResult> CheckCoreAsync(DockerOps ops, SetupInputs inputs,
        string stateDir, CancellationToken ct)
    {
        // Credentials are needed before the PRIMARY probe, so they are read first.
        var secrets = await ReadSecretsAsync(ops, ct);
        if (secrets is null)
            return Fail(DockerMigrationResult.DockerCredentialsMissing,
                "Mongo-Zugangsdaten nicht gefunden (MONGO_INITDB_ROOT_USERNAME/PASSWORD weder in " +
                $"{DockerNames.EnvPath(_env.ConfigRoot)} noch im Container).");

        // The running states are taken before any start, so the plan keeps the state found on
        // arrival. The restart policies are discarded.
        var (dbRunning, _) = await ops.StateAsync(DockerNames.DbContainer, ct);
        var (serverRunning, _) = await ops.StateAsync(DockerNames.ServerContainer, ct);

        if (!dbRunning)
        {
            // The entry is written before the start, so it exists even if StartAsync throws.
            new DockerMigrationJournal(stateDir).Record(
                new JournalEntry(JournalEntryKind.ContainerStarted, DockerNames.DbContainer, null));
            _log("Docker-Übernahme: hevos-db war gestoppt — wird für Größe und Zählung gestartet.");
            await ops.StartAsync(DockerNames.DbContainer, ct);
        }

        var deadline = DateTime.UtcNow + _primaryTimeout;
        while (!await ops.IsPrimaryAsync(secrets, ct))
        {
            // The deadline is checked only after a failed probe, so at least one probe always
            // runs.
            if (DateTime.UtcNow >= deadline)
                return Fail(DockerMigrationResult.DockerDbNotReady,
                    $"{DockerNames.DbContainer} wurde binnen {_primaryTimeout.TotalSeconds:0} s nicht PRIMARY.");
            await Task.Delay(TimeSpan.FromMilliseconds(
                Math.Min(MaxPollInterval.TotalMilliseconds, _primaryTimeout.TotalMilliseconds / 4)), ct);
        }

        var dataSize = await ops.DataSizeAsync(secrets, ct);
        var spaceProblem = SpaceProblem(_probes, inputs, dataSize);
        if (spaceProblem is not null)
            return Fail(DockerMigrationResult.InsufficientDiskSpace, spaceProblem);

        var ports = new HashSet<int>();
        foreach (var container in new[] { DockerNames.ServerContainer, DockerNames.DbContainer })
            ports.UnionWith(await ops.HostPortsAsync(container, ct));

        // Integer division: 3,000,000 bytes is logged as 2 MB.
        _log($"Docker-Übernahme: Vorbedingungen erfüllt (DB {dataSize / 1048576} MB, Docker-Ports {string.Join(",", ports.Order())}).");
        return new DockerPreconditionResult(null, null,
            new DockerMigrationPlan(secrets, dbRunning, serverRunning, dataSize, ports));
    }

    /// <summary>2 × Datenbankgröße frei auf Backup-Laufwerk und Daten-Laufwerk.</summary>
    public static string? SpaceProblem(IPreflightProbes probes, SetupInputs inputs, long dataSize)
    {
        var needed = 2 * dataSize;
        // Each drive is checked on its own for the full 2× amount. A shared drive is deduplicated
        // case-insensitively and checked once, so with 500 MB of data it needs 1000 MB free, not
        // 2000 MB.
        var drives = new[] { DockerPaths.BackupDir(inputs), inputs.DataRoot }
            .Select(p => Path.GetPathRoot(Path.GetFullPath(p)) ?? p)
            .Distinct(StringComparer.OrdinalIgnoreCase);
        foreach (var d in drives)
        {
            var free = probes.GetFreeBytes(d);
            if (free < needed)
                return $"Zu wenig Platz auf {d}: {free / 1048576} MB frei, {needed / 1048576} MB nötig (2 × Datenbankgröße).";
        }
        return null;
    }

    /// <summary>dotenv der Compose-Datei zuerst; Fallback Container-Env.</summary>
    private async Task<DockerSecrets?> ReadSecretsAsync(DockerOps ops, CancellationToken ct)
    {
        var envPath = DockerNames.EnvPath(_env.ConfigRoot);
        if (File.Exists(envPath))
        {
            var d = DockerEnvFile.Parse(File.ReadAllText(envPath));
            // Both keys must be present and non-empty; otherwise the container environment is
            // tried.
            if (d.TryGetValue("MONGO_INITDB_ROOT_USERNAME", out var fileUser)
                && d.TryGetValue("MONGO_INITDB_ROOT_PASSWORD", out var filePassword) && fileUser.Length > 0 && filePassword.Length > 0)
                return new DockerSecrets(fileUser, filePassword);
        }

        var env = await ops.EnvAsync(DockerNames.DbContainer, ct);
        return env.TryGetValue("MONGO_INITDB_ROOT_USERNAME", out var envUser)
            && env.TryGetValue("MONGO_INITDB_ROOT_PASSWORD", out var envPassword) && envUser.Length > 0 && envPassword.Length > 0
            ? new DockerSecrets(envUser, envPassword) : null;
    }

    private DockerPreconditionResult Fail(DockerMigrationResult r, string message)
    {
        _log("Docker-Übernahme nicht möglich: " + message);
        return new DockerPreconditionResult(r, message, null);
    }
}

/// <summary>Eindeutige Zustände: MISSING / Disabled / Ready / Running / Queued.</summary>
public static class ScheduledTaskState
{
    /// <summary>
    /// The trimmed text is matched case-sensitively, and any other value throws
    /// InvalidOperationException.
    /// </summary>
    public static bool? Parse(string stdout) => stdout.Trim() switch
    {
        "MISSING" => null,
        "Disabled" => false,
        "Ready" or "Running" or "Queued" => true,
        var unknown => throw new InvalidOperationException(
            "Unbekannter Aufgabenzustand: '" + unknown + "'"),
    };
}
