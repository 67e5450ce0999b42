/*
 * Runs a fixed set of docker CLI calls through IDockerCli: a daemon check, container listing,
 * inspect queries for state, environment and port bindings, start/stop/restart-policy changes, and
 * mongosh/mongodump scripts inside the database container. Plain commands go through Run and
 * scripts through Exec, and both turn a nonzero exit code into a DockerCommandException that
 * carries the trimmed stderr. DaemonReachableAsync, IsPrimaryAsync and DumpAsync read the exit
 * code themselves and do not throw on it. The script text only names
 * $EVRALIN_MIG_USER/$EVRALIN_MIG_PASS, while the DockerSecrets value is handed to ExecAsync.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace ObbeNia.Core.Docker;

/// <summary>
/// Die einzigen Docker-Kommandos, die die Übernahme ausführen darf.
/// Compose/Port-Setzen/Löschen existieren gar nicht erst.
/// </summary>
public sealed class DockerOps
{
    /// <summary>
    /// Produces output such as "true|unless-stopped". An empty policy name gives "false|", which
    /// StateAsync reports as Restart "no".
    /// </summary>
    public const string StateFormat = "{{.State.Running}}|{{.HostConfig.RestartPolicy.Name}}";
    /// <summary>
    /// Docker prints Env as a JSON array of "KEY=VALUE" strings, and PortBindings as an object
    /// keyed by container port whose values are arrays of HostIp/HostPort objects.
    /// </summary>
    public const string EnvFormat = "{{json .Config.Env}}";
    public const string PortsFormat = "{{json .HostConfig.PortBindings}}";

    // mongosh-/mongodump-Skripte.
    public static readonly string PrimaryScript = Mongosh("admin", "db.hello().isWritablePrimary");
    /// <summary>dataSize, NICHT storageSize.</summary>
    public static readonly string DataSizeScript = Mongosh("pvs-prod", "db.stats().dataSize");
    /// <summary>
    /// Lists the real collections of pvs-prod, skips names starting with "system.", and prints a
    /// single JSON object mapping each name to its document count. CountsAsync reads that object
    /// from the last output line.
    /// </summary>
    public static readonly string CountsScript = Mongosh("pvs-prod",
        "JSON.stringify(Object.fromEntries(db.getCollectionInfos({type:\"collection\"})" +
        ".map(c=>c.name).filter(n=>!n.startsWith(\"system.\"))" +
        ".map(n=>[n,db.getCollection(n).countDocuments({})])))");
    /// <summary>
    /// With --archive and no file name, mongodump writes the gzip archive to stdout. Auth is a
    /// const, so it can be used here although it is declared further down; as a static readonly
    /// field it would still be null when this initializer runs.
    /// </summary>
    public static readonly string DumpScript =
        $"mongodump --quiet {Auth} --db {DockerNames.SourceDb} --gzip --archive";
    /// <summary>
    /// Each marker is a substring of the matching script. DockerOps itself never reads them.
    /// </summary>
    public const string PrimaryMarker = "isWritablePrimary";
    public const string DataSizeMarker = "dataSize";
    public const string CountsMarker = "countDocuments";
    public const string DumpMarker = "mongodump";

    // Auth via Container-Umgebungsvariablen ($EVRALIN_MIG_USER/_PASS), NICHT argv.
    private const string Auth = "-u \"$EVRALIN_MIG_USER\" -p \"$EVRALIN_MIG_PASS\" --authenticationDatabase admin";
    /// <summary>
    /// The JavaScript is wrapped in single quotes, so scripts must use only double quotes inside.
    /// directConnection=true talks to the local mongod without replica-set discovery, and --norc
    /// skips any mongoshrc file.
    /// </summary>
    private static string Mongosh(string db, string js) =>
        $"mongosh --quiet --norc {Auth} \"mongodb://127.0.0.1:27017/{db}?directConnection=true\" --eval '{js}'";

    private IDockerCli _cli;
    public DockerOps(IDockerCli cli) => _cli = cli;

    /// <summary>
    /// Calls _cli directly instead of Run, so a failing "docker info" returns false rather than
    /// throwing.
    /// </summary>
    public async Task<bool> DaemonReachableAsync(CancellationToken ct) =>
        (await _cli.RunAsync(new[] { "info" }, ct)).ExitCode == 0;

    /// <summary>
    /// TrimEntries also strips a trailing \r from CRLF output. Empty output gives an empty list.
    /// </summary>
    public async Task<IReadOnlyList<string>> ContainerNamesAsync(CancellationToken ct) =>
        (await Run(new[] { "ps", "-a", "--format", "{{.Names}}" }, ct)).StdOut
            .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    public async Task<(bool Running, string Restart)> StateAsync(string container, CancellationToken ct)
    {
        var parts = (await Run(new[] { "inspect", "-f", StateFormat, container }, ct))
            .StdOut.Trim().Split('|');
        // Split always yields at least one element, so parts[0] exists even when the output is
        // empty.
        return (string.Equals(parts[0], "true", StringComparison.OrdinalIgnoreCase),
                parts.Length > 1 && parts[1].Length > 0 ? parts[1] : "no");
    }

    public async Task<IReadOnlyDictionary<string, string>> EnvAsync(string container, CancellationToken ct)
    {
        var json = (await Run(new[] { "inspect", "-f", EnvFormat, container }, ct)).StdOut.Trim();
        // Ein Container ohne Env liefert null.
        var entries = JsonSerializer.Deserialize<string[]>(json) ?? Array.Empty<string>();
        // Splits only at the first '=', so "A=x=y" becomes A → "x=y". Entries without '=' are
        // dropped, and for a duplicate key the last value wins.
        return entries
            .Select(e => e.Split('=', 2))
            .Where(p => p.Length == 2)
            .GroupBy(p => p[0])
            .ToDictionary(g => g.Key, g => g.Last()[1]);
    }

    /// <summary>Gebundene Docker-Host-Ports aus PortBindings (HostPort).
    /// null/kein Treffer → kein Port.</summary>
    public async Task<IReadOnlySet<int>> HostPortsAsync(string container, CancellationToken ct)
    {
        // For example, {"27017/tcp":[{"HostIp":"","HostPort":"27018"}]} yields {27018}. A binding
        // whose value is null is skipped by the Array check. NumberStyles.None skips an empty
        // HostPort or one with a sign or spaces.
        var json = (await Run(new[] { "inspect", "-f", PortsFormat, container }, ct)).StdOut.Trim();
        var ports = new HashSet<int>();
        // null / "" / "{}" → kein Port gebunden.
        if (json is "" or "null" or "{}" or null)
            return ports;

        using var doc = JsonDocument.Parse(json);
        foreach (var db in doc.RootElement.EnumerateObject())
            if (db.Value.ValueKind == JsonValueKind.Array)
                foreach (var bind in db.Value.EnumerateArray())
                    if (bind.TryGetProperty("HostPort", out var p) && int.TryParse(p.GetString(),
                        NumberStyles.None, CultureInfo.InvariantCulture, out var n))
                        ports.Add(n);
        return ports;
    }

    /// <summary>
    /// Each of these throws DockerCommandException through Run if docker exits nonzero.
    /// </summary>
    public Task StartAsync(string container, CancellationToken ct) => Run(new[] { "start", container }, ct);
    public Task StopAsync(string container, CancellationToken ct) => Run(new[] { "stop", container }, ct);
    public Task SetRestartPolicyAsync(string container, string policy, CancellationToken ct) =>
        Run(new[] { "update", $"--restart={policy}", container }, ct);

    public async Task<bool> IsPrimaryAsync(DockerSecrets s, CancellationToken ct)
    {
        // Bypasses Exec so that a database that is not yet reachable returns false, which the
        // polling loop can retry. Only the exact output "true" (any case) counts.
        var r = await _cli.ExecAsync(DockerNames.DbContainer, PrimaryScript, s, null, ct);
        return r.ExitCode == 0 && r.StdOut.Trim().Equals("true", StringComparison.OrdinalIgnoreCase);
    }

    public async Task<long> DataSizeAsync(DockerSecrets s, CancellationToken ct)
    {
        var r = await Exec(DataSizeScript, s, ct);
        // mongosh kann große Zahlen in Exponentialschreibweise ausgeben.
        return (long)double.Parse(r.StdOut.Trim(), CultureInfo.InvariantCulture);
    }

    public async Task<IReadOnlyDictionary<string, long>> CountsAsync(DockerSecrets s, CancellationToken ct)
    {
        var r = await Exec(CountsScript, s, ct);
        // Die letzte nicht-leere Zeile trägt das JSON.
        var lines = r.StdOut.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var jsonLine = lines[^1];
        // The JSON literal null yields a null dictionary, which is turned into a
        // DockerCommandException here.
        return JsonSerializer.Deserialize<Dictionary<string, long>>(jsonLine)
            ?? throw new DockerCommandException("Zählung lieferte kein JSON.");
    }

    /// <summary>stdout = gzip-Archiv in target; stderr kommt separat zurück.</summary>
    public Task<DockerRun> DumpAsync(DockerSecrets s, Stream target, CancellationToken ct) =>
        _cli.ExecAsync(DockerNames.DbContainer, DumpScript, s, target, ct);

    private async Task<DockerRun> Exec(string script, DockerSecrets s, CancellationToken ct)
    {
        var r = await _cli.ExecAsync(DockerNames.DbContainer, script, s, null, ct);
        return r.ExitCode == 0
            ? r
            : throw new DockerCommandException($"docker exec {DockerNames.DbContainer} scheiterte (Exit {r.ExitCode}): {r.StdErr.Trim()}");
    }

    private async Task<DockerRun> Run(IReadOnlyList<string> args, CancellationToken ct)
    {
        var r = await _cli.RunAsync(args, ct);
        // The message names the subcommand only, e.g. "docker inspect scheiterte (Exit 1): …".
        return r.ExitCode == 0
            ? r
            : throw new DockerCommandException($"docker {args[0]} scheiterte (Exit {r.ExitCode}): {r.StdErr.Trim()}");
    }
}

public sealed record DockerSecrets(string User, string Password)
{
    /// <summary>
    /// Without this override the record's generated ToString would print User and Password.
    /// </summary>
    public override string ToString() => "DockerSecrets(***)";  // niemals das Passwort
}
public sealed record DockerRun(int ExitCode, string StdOut, string StdErr);
public sealed class DockerCommandException(string message) : Exception(message);
