using System.Diagnostics;
using System.Globalization;
using Evralin.Runtime.Common.Contracts;
using Evralin.Runtime.Common.Logging;
using Evralin.Runtime.Common.Processes;

namespace Host;

/// <summary>
/// mongod aus dem Slot (<c>mongodb\bin</c>): <see cref="RunEnsure"/> startet ihn (dbpath <c>data\mongo</c>, nur
/// 127.0.0.1, Port aus site.json) und hält seine pid in <c>state\mongod.pid</c>; <see cref="StopMongod"/> fährt
/// ihn über <c>shutdown</c> herunter, sonst per Kill über die pid.
/// </summary>
public sealed class DbDaemon(HostPaths paths, HostOptions options, SiteConfig site, MongoAccess mongo,
    RotatingLogger mongoLog, Action<string> log)
{
    public const string DbServiceName = "evralin-db";

    private static readonly TimeSpan StopTimeout = TimeSpan.FromSeconds(30);

    private string MongodExe => Path.Combine(paths.MongodBinDir, "mongod.exe");

    /// <summary>0 = mongod läuft und antwortet; 3 = fremder mongod am Port; sonst gescheitert.</summary>
    public int RunEnsure(JobObject? job, CancellationToken ct)
    {
        int port = site.Mongo.Port;
        using (var own = OpenMongodFromPidFile())
        {
            if (own is not null && WaitReachable(own, options.MongodStartTimeout, ct))
            {
                mongoLog.Log("INFO", $"ensure: mongod pid {own.Id} läuft bereits.");
                return 0;
            }
        }
        // A mongod answering without our pid file is left running. Exit 3 stops the chain instead
        // of a kill.
        if (MongoHello.Ping(port, options.MongoHelloTimeout).Reachable)
        {
            mongoLog.Log("ERR", $"ensure: an Port {port} antwortet ein mongod ohne passende mongod.pid — wird nicht angefasst.");
            return ChainSupervisor.LegacyMongodEnsureExit;
        }

        Directory.CreateDirectory(paths.DataMongoDir);
        Directory.CreateDirectory(paths.MongoLogDir);
        Directory.CreateDirectory(paths.WorkDir);
        var args = new List<string>
        {
            "--dbpath", paths.DataMongoDir, "--port", port.ToString(CultureInfo.InvariantCulture), "--bind_ip", "127.0.0.1",
            "--logpath", Path.Combine(paths.MongoLogDir, "mongod.log"), "--logappend",
        };
        // --keyFile is passed only for a non-empty path.
        if (mongo.KeyFile is { Length: > 0 } keyFile)
        {
            args.AddRange(["--keyFile", keyFile]);
        }
        StartedChild child;
        try
        {
            child = ChildProcessFactory.Start(new ChildSpec(MongodExe, args, paths.WorkDir, null,
                options.UseServiceTokens ? RunAsIdentity.ServiceToken : RunAsIdentity.Inherit, DbServiceName, false), job);
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException or IOException)
        {
            mongoLog.Log("ERR", $"ensure: {MongodExe} nicht startbar: {ex.Message}");
            return 1;
        }
        using (child)
        {
            // The pid is written before waiting for readiness, so a later stop or ensure finds
            // this process even if the wait below is cut short.
            File.WriteAllText(paths.MongodPidFile, child.Process.Id.ToString(CultureInfo.InvariantCulture));
            mongoLog.Log("INFO", $"ensure: mongod gestartet (pid {child.Process.Id}, Port {port}).");
            if (WaitReachable(child.Process, options.MongodStartTimeout, ct))
            {
                return 0;
            }
            mongoLog.Log("ERR", $"ensure: mongod antwortet nicht binnen {options.MongodStartTimeout} — beendet.");
            // The pid file is left in place. Once the process has exited, OpenMongodFromPidFile
            // returns null for it.
            ProcessKill.TreeBestEffort(child.Process, log, "mongod");
            return 1;
        }
    }

    /// <summary>Der laufende Prozess hinter <c>mongod.pid</c>, sonst <c>null</c>.</summary>
    public Process? OpenMongodFromPidFile()
    {
        try
        {
            if (!File.Exists(paths.MongodPidFile)
                || !int.TryParse(File.ReadAllText(paths.MongodPidFile).Trim(), CultureInfo.InvariantCulture, out var pid))
            {
                return null;
            }
            var process = Process.GetProcessById(pid);
            // Ein nach dem Schreiben der pid gestarteter Prozess hat die pid nur wiederverwendet. Startzeit und
            // Dateizeit kennt das System nur auf einige Millisekunden genau, daher die Sekunde Spielraum.
            if (!process.HasExited && process.StartTime <= File.GetLastWriteTime(paths.MongodPidFile).AddSeconds(1)) return process;
            process.Dispose();
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or IOException or UnauthorizedAccessException
                                       or System.ComponentModel.Win32Exception)
        {
        }
        return null;
    }

    /// <summary>true, wenn danach kein mongod dieses Hosts mehr läuft.</summary>
    public bool StopMongod(JobObject? job, CancellationToken ct)
    {
        // Nothing behind the pid file counts as stopped, and the stale file is removed.
        using var process = OpenMongodFromPidFile();
        if (process is null)
        {
            TryDeletePidFile();
            return true;
        }
        MongoHello.Shutdown(site.Mongo.Port, options.MongoHelloTimeout);
        if (!process.WaitForExit(StopTimeout))
        {
            mongoLog.Log("WARN", $"stop: mongod pid {process.Id} nicht binnen {StopTimeout} beendet — Kill.");
            ProcessKill.TreeBestEffort(process, log, "mongod");
            // Returning false leaves the pid file, so a later call can still find the process.
            if (!process.WaitForExit(options.KillGrace)) return false;
        }
        mongoLog.Log("INFO", $"stop: mongod pid {process.Id} beendet.");
        TryDeletePidFile();
        return true;
    }

    private bool WaitReachable(Process process, TimeSpan timeout, CancellationToken ct)
    {
        var end = DateTime.UtcNow + timeout;
        while (DateTime.UtcNow < end && !ct.IsCancellationRequested && !process.HasExited)
        {
            if (MongoHello.Ping(site.Mongo.Port, options.MongoHelloTimeout).Reachable) return true;
            // Polls every 200 ms and ends early if mongod exits, so a crash on startup does not
            // wait out the whole timeout.
            Thread.Sleep(200);
        }
        return false;
    }

    private void TryDeletePidFile()
    {
        try { File.Delete(paths.MongodPidFile); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}
