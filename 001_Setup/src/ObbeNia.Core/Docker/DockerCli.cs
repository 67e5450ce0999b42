/*
 * Finds docker.exe and runs docker commands as child processes, returning exit code, stdout and
 * stderr as a DockerRun. The constructor that takes only a log callback locates the executable
 * through Locate and uses the static default limits, while the other constructor takes all of them
 * explicitly. RunAsync and ExecAsync both go through StartAsync, which picks the time limit, puts
 * secrets only into the child's environment, and logs a description without the script. StartAsync
 * then either buffers stdout or streams it into a caller's stream. A missing executable yields
 * exit code 127, a timeout yields 124, and cancellation by the caller is rethrown.
 */
using System.Diagnostics;

namespace ObbeNia.Core.Docker;

/// <summary>
/// Ruft die <c>docker</c>-CLI auf.
/// </summary>
public sealed class DockerCli : IDockerCli
{
    /// <summary>
    /// Null when no docker.exe was found; IsInstalled then reports false and StartAsync returns 127
    /// without starting a process.
    /// </summary>
    private readonly string? _exe;
    private readonly Action<string> _log;

    /// <summary>
    /// RunAsync uses the run limit; ExecAsync uses the exec limit when stdout is buffered and the
    /// dump limit when it is streamed.
    /// </summary>
    private readonly TimeSpan _runTimeout;
    private readonly TimeSpan _execTimeout;
    private readonly TimeSpan _dumpTimeout;

    /// <summary>
    /// Probes the real file system through File.Exists, with "C:\Program Files" when ProgramFiles
    /// is unset.
    /// </summary>
    public DockerCli(Action<string> log)
        : this(Locate(Environment.GetEnvironmentVariable("PATH"),
                Environment.GetEnvironmentVariable("ProgramFiles") ?? @"C:\Program Files", File.Exists),
            RunTimeout, ExecTimeout, DumpTimeout, log)
    {
    }

    public DockerCli(string? exePath, TimeSpan runTimeout, TimeSpan execTimeout, TimeSpan dumpTimeout, Action<string> log)
    {
        _exe = exePath;
        _runTimeout = runTimeout;
        _execTimeout = execTimeout;
        _dumpTimeout = dumpTimeout;
        _log = log;
    }

    public bool IsInstalled => _exe is not null;

    /// <summary>
    /// Sucht <c>docker.exe</c> zuerst im <c>PATH</c>, dann im Standardordner von Docker Desktop.
    /// </summary>
    public static string? Locate(string? pathVar, string programFiles, Func<string, bool> exists)
    {
        // PATH is split on ';' with entries trimmed and empty ones dropped, and the first hit
        // wins: "C:\a; C:\b\" probes C:\a\docker.exe, then C:\b\docker.exe. A null PATH gives no
        // entries.
        foreach (var raw in (pathVar ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var candidate = Join(raw, "docker.exe");
            if (exists(candidate))
                return candidate;
        }

        // The last resort is programFiles\Docker\Docker\resources\bin\docker.exe; if that is
        // absent too, the result is null.
        var fallback = Join(Join(Join(Join(Join(
            programFiles, "Docker"), "Docker"), "resources"), "bin"), "docker.exe");
        return exists(fallback) ? fallback : null;
    }

    /// <summary>
    /// Haengt an ein Windows-Verzeichnis mit Backslash an, sonst wie <see cref="System.IO.Path.Combine(string,string)"/>.
    /// </summary>
    private static string Join(string dir, string name)
        => dir.Contains('\\') ? dir.TrimEnd('\\') + @"\" + name : Path.Combine(dir, name);

    /// <summary>
    /// The -e flags carry names without values, so docker takes the values from its own
    /// environment, which StartAsync fills from DockerSecrets; the credentials never appear in the
    /// argument list.
    /// </summary>
    public static IReadOnlyList<string> ExecArgs(string container, string script)
        => ["exec", "-e", "EVRALIN_MIG_USER", "-e", "EVRALIN_MIG_PASS", container, "sh", "-c", script];

    /// <summary>
    /// Beschreibt den Aufruf fuer das Protokoll: nur Befehl und Container, nie das Skript.
    /// </summary>
    public static string DescribeForLog(IReadOnlyList<string> args)
    {
        if (args.Count == 0)
            return "docker";

        if (args[0] != "exec")
            return "docker " + args[0];

        // IReadOnlyList has no LastIndexOf, so the arguments are copied into a list unless they
        // already are one.
        var list = args as List<string> ?? [.. args];
        var sh = list.LastIndexOf("sh");
        // The element just before "sh" "-c" is the container, so ExecArgs("db", script) logs
        // "docker exec db".
        return sh > 0 && sh + 1 < args.Count && args[sh + 1] == "-c"
            ? "docker exec " + args[sh - 1]
            : "docker exec";
    }

    public Task<DockerRun> RunAsync(IReadOnlyList<string> args, CancellationToken ct)
        => StartAsync(args, null, null, _runTimeout, ct);

    /// <summary>
    /// Der Stream geht nach <paramref name="stdoutTarget"/>, wenn einer mitgegeben ist:
    /// alles puffern, was Evralin aus der Datenbank liest, waeren Gigabytes im Arbeitsspeicher.
    /// </summary>
    public Task<DockerRun> ExecAsync(string container, string shellScript, DockerSecrets? secrets, Stream? stdoutTarget, CancellationToken ct)
        => StartAsync(ExecArgs(container, shellScript), secrets, stdoutTarget,
            stdoutTarget is null ? _execTimeout : _dumpTimeout, ct);

    private async Task<DockerRun> StartAsync(IReadOnlyList<string> args, DockerSecrets? secrets, Stream? stdoutTarget,
        TimeSpan limit, CancellationToken ct)
    {
        if (_exe is null)
            return new DockerRun(127, "", "docker.exe nicht gefunden");

        var psi = new ProcessStartInfo(_exe)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        // ArgumentList passes each argument separately, so a script containing spaces or quotes
        // reaches docker as one argument without manual quoting.
        foreach (var a in args)
            psi.ArgumentList.Add(a);
        if (secrets is not null)
        {
            psi.Environment["EVRALIN_MIG_USER"] = secrets.User;
            psi.Environment["EVRALIN_MIG_PASS"] = secrets.Password;
        }

        _log(DescribeForLog(args));

        using var p = Process.Start(psi)!;

        // The linked source fires on either the caller's token or the time limit; only the exit
        // wait observes it.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(limit);
        // Both pipes are read while the process runs; reading only after exit could stall once a
        // pipe buffer fills.
        var errTask = p.StandardError.ReadToEndAsync();
        // When streaming, outTask yields "", so the returned StdOut is empty.
        var outTask = stdoutTarget is null
            ? p.StandardOutput.ReadToEndAsync()
            : p.StandardOutput.BaseStream.CopyToAsync(stdoutTarget).ContinueWith(copy =>
            {
                // Scheitert das Schreiben, liest niemand mehr die Leitung: docker beenden, den Fehler weitergeben.
                if (copy.IsFaulted) Kill(p);
                // Rethrows the copy's fault, so awaiting outTask raises it.
                copy.GetAwaiter().GetResult();
                return "";
            });
        try
        {
            await p.WaitForExitAsync(cts.Token);
            var stdout = await outTask;
            var stderr = await errTask;
            return new DockerRun(p.ExitCode, stdout, stderr);
        }
        catch (OperationCanceledException)
        {
            Kill(p);
            // Die Ausgaben abwarten, aber begrenzt: haengt die Leitung, wuerde sonst
            // unendlich gewartet.
            await Task.WhenAny(Task.WhenAll(outTask, errTask), Task.Delay(TimeSpan.FromSeconds(5)));

            // A cancelled caller token means the caller cancelled; otherwise the time limit fired
            // and a result is returned instead.
            if (ct.IsCancellationRequested)
                throw;

            var command = args.Count > 0 ? args[0] : "";
            // Partial stdout is kept only if its read finished within the grace period.
            var stdout = outTask.IsCompletedSuccessfully ? outTask.Result : "";
            return new DockerRun(124, stdout, $"Zeitüberschreitung nach {limit}: docker {command}");
        }
    }

    /// <summary>Beendet den Prozess samt Kindern; Fehler dabei werden uebergangen.</summary>
    private static void Kill(Process p)
    {
        try
        {
            // The whole tree is killed because docker may have started child processes; failures,
            // e.g. a process that has already exited, are ignored.
            p.Kill(entireProcessTree: true);
        }
        catch (Exception)
        {
        }
    }

    public static readonly TimeSpan RunTimeout = TimeSpan.FromMinutes(2);

    public static readonly TimeSpan ExecTimeout = TimeSpan.FromMinutes(10);

    public static readonly TimeSpan DumpTimeout = TimeSpan.FromHours(4);
}
