/*
 * Runs the mongodb-tools command-line programs as child processes against the URI from
 * MongoAccess. mongorestore loads a gzip archive into a renamed namespace, and mongosh counts the
 * documents in each collection of a database. Both go through Spec, which resolves the executable
 * in the mongod bin directory and points the temporary directories at the work area. Each run is
 * bounded by a configured timeout; when it expires, the process tree is killed and a failure value
 * is returned.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using Evralin.Runtime.Common.Logging;
using Evralin.Runtime.Common.Processes;
using Evralin.Runtime.Common.Contracts;

namespace Host;

/// <summary>CLI-Wrapper für mongorestore / mongosh (mongodb-tools).</summary>
public sealed class MongoRestoreTools : IMongoRestoreTools
{
    private readonly HostPaths _paths;
    private readonly HostOptions _options;
    private readonly MongoAccess _mongo;
    private readonly Action<string> _log;

    /// <summary>
    /// Template for string.Format: {0} receives the escaped database name, and doubled braces
    /// produce literal braces. The script prints one JSON object mapping each collection name not
    /// starting with "system." to its document count.
    /// </summary>
    private const string CountJs = "JSON.stringify(Object.fromEntries(db.getSiblingDB(\"{0}\").getCollectionInfos({{type:\"collection\"}}).map(c=>c.name).filter(n=>!n.startsWith(\"system.\")).map(n=>[n,db.getSiblingDB(\"{0}\").getCollection(n).countDocuments({{}})])))";

    public MongoRestoreTools(HostPaths paths, HostOptions options, MongoAccess mongo, Action<string> log)
    {
        _paths = paths;
        _options = options;
        _mongo = mongo;
        _log = log;
    }

    /// <summary>
    /// Returns mongorestore's exit code, or -1 if the run outlasts DockerRestoreTimeout; the
    /// collector feeds the child's output into the rotating log files.
    /// </summary>
    public int Restore(string archive, string nsFrom, string nsTo, CancellationToken ct)
    {
        using var logger = new RotatingLogger(Path.Combine(_paths.LogsDir, "mongorestore"), 20 * 1024 * 1024, 10);
        using var child = ChildProcessFactory.Start(Spec("mongorestore.exe", RestoreArgs(archive, nsFrom, nsTo, _mongo.Uri), redirect: true));
        // Using declarations dispose in reverse order, so the collector is disposed before the
        // child and the logger.
        using var _ = new ChildLogCollector(child, logger);
        try
        {
            return child.WaitForExitCode(_options.DockerRestoreTimeout);
        }
        catch (TimeoutException)
        {
            _log($"DockerRestore: mongorestore überschritt {_options.DockerRestoreTimeout} — wird beendet.");
            ProcessKill.TreeBestEffort(child.Process, _log, "DockerRestore (mongorestore)");
            // After the kill, the process gets up to KillGrace to exit before -1 is returned.
            child.Process.WaitForExit((int)_options.KillGrace.TotalMilliseconds);
            return -1;
        }
    }

    /// <summary>Reine Argument-Ableitung; der URI wird ohne Datenbanknamen übergeben (Pfad nach <c>://&lt;authority&gt;/</c> entfernt, Query bleibt).</summary>
    internal static IReadOnlyList<string> RestoreArgs(string archive, string nsFrom, string nsTo, string uri)
        => ["--gzip", "--archive=" + archive, "--nsInclude=" + nsFrom, "--nsFrom=" + nsFrom, "--nsTo=" + nsTo, "--uri", WithoutDatabase(uri)];

    internal static string WithoutDatabase(string uri)
    {
        int authorityStart = uri.IndexOf("://", StringComparison.Ordinal) + 3;
        int pathStart = uri.IndexOf('/', authorityStart);
        if (pathStart < 0) return uri;
        int queryStart = uri.IndexOf('?', pathStart);
        return uri[..(pathStart + 1)] + (queryStart < 0 ? "" : uri[queryStart..]);
    }

    public IReadOnlyDictionary<string, long>? CountCollections(string db, CancellationToken ct)
    {
        // db als Inhalt eines JS-String-Literals escapen
        var dbLiteral = JsonSerializer.Serialize(db ?? "")[1..^1];
        // --quiet and --norc keep the startup banner and the user's mongosh rc file out of the
        // run; --eval executes the formatted script.
        var spec = Spec("mongosh.exe", [_mongo.Uri, "--quiet", "--norc", "--eval", string.Format(CountJs, dbLiteral)], redirect: true);
        using var child = ChildProcessFactory.Start(spec);
        // Both pipes are drained on background tasks while waiting, so a child that fills a pipe
        // buffer does not stall before exiting.
        var errTask = Task.Run(() => child.Stderr?.ReadToEnd());
        var outTask = Task.Run(() => child.Stdout?.ReadToEnd() ?? "");
        int exit;
        try { exit = child.WaitForExitCode(_options.DockerRestoreCountTimeout); }
        catch (TimeoutException)
        {
            _log($"DockerRestore: mongosh-Zählung überschritt {_options.DockerRestoreCountTimeout} — wird beendet.");
            ProcessKill.TreeBestEffort(child.Process, _log, "DockerRestore (mongosh)");
            child.Process.WaitForExit((int)_options.KillGrace.TotalMilliseconds);
            return null;
        }
        errTask.GetAwaiter().GetResult(); // Drain stderr
        var stdout = outTask.GetAwaiter().GetResult();
        // A non-zero exit yields null; stderr is read but its content is not evaluated.
        if (exit != 0) return null;
        // Only the last non-empty trimmed line is parsed, so earlier lines on stdout do not
        // disturb the JSON.
        var lastNonEmpty = stdout.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).LastOrDefault();
        try
        {
            return lastNonEmpty is null ? null : JsonSerializer.Deserialize<Dictionary<string, long>>(lastNonEmpty);
        }
        catch (JsonException)
        {
            // Output that is not a JSON object of integer counts also yields null, the same value
            // as a timeout or a failed exit.
            return null;
        }
    }

    private ChildSpec Spec(string exe, IReadOnlyList<string> args, bool redirect)
    {
        // TMP/TEMP auf WORK/tmp biegen — mongorestore/mongosh schreiben sonst in %LOCALAPPDATA%\Temp.
        Directory.CreateDirectory(_paths.WorkTmpDir);
        // The child runs in the work directory with the inherited identity; only TMP and TEMP are
        // set in its environment here.
        return new ChildSpec(
            Path.Combine(_paths.MongodBinDir, exe), args, _paths.WorkDir,
            new Dictionary<string, string> { ["TMP"] = _paths.WorkTmpDir, ["TEMP"] = _paths.WorkTmpDir },
            RunAsIdentity.Inherit, null, redirect);
    }
}
