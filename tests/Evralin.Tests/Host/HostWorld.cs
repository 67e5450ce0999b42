using System.Diagnostics;
using System.Text.Json;
using Evralin.Tests.Updater;
using Host;

namespace Evralin.Tests.Host;

/// <summary>
/// A data root (site.json, mongo.json, launcher.json) and an install root whose slots are made by
/// stubs/make-slot (the app, mongod and tool stand-ins); the host runs as `ZalneTro host` in test mode.
/// </summary>
internal sealed class HostWorld : IDisposable
{
    private readonly ChildProcesses _processes = new();

    /// <summary>
    /// The slot is made before "current" points at it and before launcher.json names it active, so
    /// host and launcher start from one consistent 1.0.0 install.
    /// </summary>
    public HostWorld()
    {
        AppPort = UpdateWorld.FreePort();
        MongoPort = UpdateWorld.FreePort();
        Slot("1.0.0");
        Directory.CreateSymbolicLink(Path.Combine(Install, "current"), Path.Combine(Install, "versions", "1.0.0"));
        Directory.CreateDirectory(Path.Combine(Data, "config"));
        Directory.CreateDirectory(Path.Combine(Data, "state"));
        File.WriteAllText(Paths.LauncherStateFile, """{"activeSlot":"1.0.0","previousSlot":null,"lastFlipAt":null,"lastFlipConfirmed":true}""");
        // Reporting gets a third free port of its own, apart from the app and mongo ports.
        File.WriteAllText(Paths.SiteConfigFile, JsonSerializer.Serialize(new
        {
            app = new { port = AppPort, adminToken = "t" }, mongo = new { port = MongoPort }, updates = new { }, backup = new { },
            reporting = new { url = $"http://127.0.0.1:{UpdateWorld.FreePort()}/api/report", psk = "psk" },
            paths = new { dataRoot = Data }, site = new { id = "praxis-1" },
        }));
        File.WriteAllText(Paths.MongoUriFile, $$"""{"schemaVersion":1,"uri":"mongodb://127.0.0.1:{{MongoPort}}/evralin"}""");
    }

    /// <summary>
    /// Property initialisers run before the constructor body, so Root, and with it Install and
    /// Data, already exist when the constructor builds the tree.
    /// </summary>
    public string Root { get; } = Directory.CreateTempSubdirectory("evralin-host-").FullName;
    public string Install => Path.Combine(Root, "I");
    public string Data => Path.Combine(Root, "D");
    public int AppPort { get; }
    public int MongoPort { get; }
    /// <summary>
    /// Always the 1.0.0 slot, whatever version StartHost was given.
    /// </summary>
    public HostPaths Paths => new(Data, Path.Combine(Install, "versions", "1.0.0"));
    public string AppLog => Path.Combine(Paths.DataAppDir, "requests.log");

    public static string Repo { get; } = FindRepo();

    /// <summary>
    /// Walks up from the test binaries to the first directory holding stubs/make-slot; past the
    /// filesystem root the null directory makes Path.Combine throw instead of looping.
    /// </summary>
    private static string FindRepo()
    {
        var dir = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(dir, "stubs", "make-slot"))) dir = Path.GetDirectoryName(dir)!;
        return dir;
    }

    public string Slot(string version, params string[] options)
    {
        var dir = Path.Combine(Install, "versions", version);
        Assert.Equal(0, Run("bash", [Path.Combine(Repo, "stubs", "make-slot"), dir, version, .. options]));
        return dir;
    }

    public Dictionary<string, string> Environment() => new()
    {
        ["EVRALIN_TEST_MODE"] = "1",
        ["EVRALIN_STOP_EVENT"] = "Evralin-Test-Stop",
        ["EVRALIN_TEST_INHERIT_IDENTITY"] = "1",
        ["EVRALIN_TEST_APP_BASE_URL"] = $"http://127.0.0.1:{AppPort}",
        ["EVRALIN_TEST_UPDATER_EXE"] = "dotnet",
        ["EVRALIN_TEST_UPDATER_EXE_ARG"] = Path.Combine(AppContext.BaseDirectory, "ZalneTro.dll"),
        ["EVRALIN_TEST_UPDATER_BEHAVIOR"] = "exit0",
    };

    public Process StartHost(string version = "1.0.0") => Start("dotnet",
        [Path.Combine(AppContext.BaseDirectory, "ZalneTro.dll"), "host", "--root", Data, "--slot", Path.Combine(Install, "versions", version)]);

    public Process StartLauncher(params string[] options) => Start("node",
        [Path.Combine(Repo, "stubs", "launcher", "launcher.js"), "--install-root", Install, "--data-root", Data, .. options, "--",
         "dotnet", Path.Combine(AppContext.BaseDirectory, "ZalneTro.dll")]);

    public Process Start(string exe, string[] args) => _processes.Start(exe, args, Environment());

    public int Run(string exe, string[] args) => _processes.Run(exe, args, Environment());

    /// <summary>
    /// SIGTERM through kill rather than Process.Kill, which sends SIGKILL on Unix, so the process
    /// can run its shutdown; it gets 60 s before the assert fails.
    /// </summary>
    public static void Terminate(Process process)
    {
        using var kill = Process.Start("kill", ["-TERM", process.Id.ToString()])!;
        kill.WaitForExit();
        Assert.True(process.WaitForExit(TimeSpan.FromSeconds(60)));
    }

    /// <summary>
    /// Matches the literal text "event": "…" with a space after the colon, so only indented reports
    /// are found; null when the outbox is missing or nothing matches.
    /// </summary>
    public string? Report(string @event) => Directory.Exists(Paths.OutboxDir)
        ? Directory.GetFiles(Paths.OutboxDir, "*.json").Select(File.ReadAllText).FirstOrDefault(r => r.Contains($"\"event\": \"{@event}\"")) : null;

    /// <summary>
    /// Empty string for a missing file, which int.TryParse then rejects.
    /// </summary>
    public string Pid(string file) => File.Exists(file) ? File.ReadAllText(file).Trim() : "";

    public bool Healthy(string slot = "1.0.0") =>
        File.Exists(Paths.HealthFile) && File.ReadAllText(Paths.HealthFile) is var health
        && health.Contains("\"healthy\"") && health.Contains($"\"slot\": \"{slot}\"");

    /// <summary>
    /// Processes known only by their pid files are killed after the tracked children;
    /// ArgumentException means the pid is gone, InvalidOperationException that it already exited.
    /// The root goes last, once the pid files have been read.
    /// </summary>
    public void Dispose()
    {
        _processes.Dispose();
        foreach (var pidFile in new[] { Paths.MongodPidFile, Path.Combine(Paths.DataAppDir, "app.pid") })
        {
            if (int.TryParse(Pid(pidFile), out var pid))
            {
                try { Process.GetProcessById(pid).Kill(); } catch (ArgumentException) { } catch (InvalidOperationException) { }
            }
        }
        Directory.Delete(Root, recursive: true);
    }
}
