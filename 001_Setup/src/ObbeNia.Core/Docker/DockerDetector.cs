/*
 * Classifies the machine's Docker state as None, Found or Incomplete. It combines whether the
 * compose file exists under the config root with which container names `docker ps -a` lists.
 * Without a CLI, or when that listing fails, the compose file alone decides.
 */
namespace ObbeNia.Core.Docker;

/// <summary>Das Ergebnis der Suche nach einer Docker-Installation.</summary>
public sealed record DockerDetection(DockerDetectionKind Kind, string? Reason);

/// <summary>
/// Sucht nach einer Docker-Installation: die Compose-Datei und die Container
/// <see cref="DockerNames.DbContainer"/> und <see cref="DockerNames.ServerContainer"/> aus <c>docker ps -a</c>.
/// </summary>
public sealed class DockerDetector
{
    private IDockerCli _cli;
    private string _configRoot;

    public DockerDetector(IDockerCli cli, string configRoot)
    {
        _cli = cli;
        _configRoot = configRoot;
    }

    public async Task<DockerDetection> DetectAsync(CancellationToken ct)
    {
        // Checked first because it decides the result even when docker is missing or fails.
        var compose = File.Exists(DockerNames.ComposePath(_configRoot));

        if (!_cli.IsInstalled)
        {
            return compose
                ? new DockerDetection(DockerDetectionKind.Incomplete,
                    $"{DockerNames.ComposePath(_configRoot)} existiert, aber Docker ist nicht installiert.")
                : new DockerDetection(DockerDetectionKind.None, null);
        }

        var r = await _cli.RunAsync(["ps", "-a", "--format", "{{.Names}}"], ct);
        // If ps fails, for example with no reachable daemon, the outcome is Found with a compose
        // file and None without it.
        if (r.ExitCode != 0)
        {
            return compose
                ? new DockerDetection(DockerDetectionKind.Found, null)
                : new DockerDetection(DockerDetectionKind.None, null);
        }

        // "-a" includes stopped containers; each trimmed line must equal a container name exactly.
        var names = r.StdOut.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var db = names.Contains(DockerNames.DbContainer);
        var app = names.Contains(DockerNames.ServerContainer);

        if (db && app)
            return new DockerDetection(DockerDetectionKind.Found, null);

        // No trace at all means None; any partial trace, such as only the compose file or one
        // container, is Incomplete.
        if (!compose && !db && !app)
            return new DockerDetection(DockerDetectionKind.None, null);

        // Names only the absent containers: with just the database present, only ServerContainer
        // is listed, and with only the compose file, both are.
        var missing = string.Join(", ",
            new[] { (db, DockerNames.DbContainer), (app, DockerNames.ServerContainer) }.Where(x => !x.Item1).Select(x => x.Item2));
        return new DockerDetection(DockerDetectionKind.Incomplete, $"Docker-Reste gefunden, es fehlt: {missing}.");
    }
}
