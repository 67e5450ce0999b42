using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Evralin.Tests.Updater;
using ObbeNia.Core;
using ObbeNia.Core.Docker;
using ObbeNia.Core.Steps;
using Stubs.SetupHost;

namespace Evralin.Tests.Setup;

/// <summary>
/// Release 1.0.0 (a slot of stubs/make-slot) on the licence and update server stand-in, an answer file for it, and the
/// state folder of the Windows machine stand-in (stubs/SetupHost), whose services run in test mode.
/// </summary>
internal sealed class SetupWorld : IDisposable
{
    private readonly ChildProcesses _processes = new();

    public SetupWorld()
    {
        int port = UpdateWorld.FreePort(), appPort = UpdateWorld.FreePort();
        var source = Path.Combine(Root, "src", "1.0.0");
        // make-slot must succeed before publish reads the slot folder it fills.
        Assert.Equal(0, _processes.Run("bash", [Path.Combine(HostWorldRepo, "stubs", "make-slot"), source, "1.0.0"]));
        Assert.Equal(0, _processes.Run("dotnet", [Dll("UpdateServer.dll"), "publish", "--slot", source, "--releases", Releases]));
        // Start does not wait for the server, so the TCP poll below holds the constructor until
        // the port accepts connections; requests made before that would race the start-up.
        _processes.Start("dotnet", [Dll("UpdateServer.dll"), "serve", "--port", port.ToString(), "--releases", Releases,
            "--reports", Path.Combine(Root, "reports")]);
        UpdateWorld.WaitFor(() =>
        {
            try { using var client = new TcpClient("127.0.0.1", port); return true; }
            catch (SocketException) { return false; }
        });
        // Licence checks and reports both go to the one local server. The Mongo port is a third
        // free port.
        File.WriteAllText(Config, JsonSerializer.Serialize(new
        {
            licenseKey = "abcde-fghij-klmno-pqrst-uvwxy", installRoot = Install, dataRoot = Data,
            licenseServerUrl = $"http://127.0.0.1:{port}", reportingUrl = $"http://127.0.0.1:{port}/api/report",
            appPort, mongoPort = UpdateWorld.FreePort(), backupRoot = "", updateServerUrl = "https://updates.example",
        }));
        Directory.CreateDirectory(State);
        File.WriteAllText(Path.Combine(State, "service-environment.json"), JsonSerializer.Serialize(new Dictionary<string, string>
        {
            ["EVRALIN_TEST_MODE"] = "1",
            ["EVRALIN_TEST_INHERIT_IDENTITY"] = "1",
            ["EVRALIN_TEST_APP_BASE_URL"] = $"http://127.0.0.1:{appPort}",
            ["EVRALIN_TEST_UPDATER_BEHAVIOR"] = "exit0",
        }));
        // An empty file, so the setup path given to Compose and SetupHost names a file that
        // exists.
        File.WriteAllText(Exe, "");
    }

    /// <summary>
    /// Each world has its own temporary root, which Dispose deletes with everything under it.
    /// </summary>
    public string Root { get; } = Directory.CreateTempSubdirectory("evralin-setup-").FullName;
    public string Install => Path.Combine(Root, "I");
    public string Data => Path.Combine(Root, "D");
    public string State => Path.Combine(Root, "machine");
    public string Releases => Path.Combine(Root, "rel");
    public string Config => Path.Combine(Root, "config.json");
    public string Exe => Path.Combine(Root, "EvralinServerSetup.exe");
    public List<string> Log { get; } = [];

    private static string HostWorldRepo => Host.HostWorld.Repo;

    private static string Dll(string name) => Path.Combine(AppContext.BaseDirectory, name);

    public SetupPlatform Platform() => LinuxMachine.Platform(State, Write);

    /// <summary>The run the silent install composes from the answer file, with the update keys of the stand-in's release.</summary>
    public (SetupEngine Engine, SetupContext Context) Compose(DockerMigrationMode? docker = null)
    {
        // The answer file's DockerMigration is always replaced by the argument, so it is null
        // unless one is passed.
        var inputs = SilentConfig.Load(Config).Config!.ToInputs() with { DockerMigration = docker };
        Environment.SetEnvironmentVariable("EVRALIN_TEST_MODE", "1");
        Environment.SetEnvironmentVariable("EVRALIN_TEST_UPDATE_KEYS", Path.Combine(Releases, "keys.json"));
        var composed = SetupCommandLine.Compose(Platform(), inputs, Exe, "silent", Write);
        Environment.SetEnvironmentVariable("EVRALIN_TEST_MODE", null);
        Environment.SetEnvironmentVariable("EVRALIN_TEST_UPDATE_KEYS", null);
        return composed;
    }

    /// <summary>
    /// The steps after the first LicenseActivationStep. This is empty if the engine has no such
    /// step.
    /// </summary>
    public static IEnumerable<ISetupStep> BehindLicence(SetupEngine engine) =>
        engine.Steps.SkipWhile(step => step is not LicenseActivationStep).Skip(1);

    /// <summary>
    /// An older Evralin in Docker on the machine stand-in <paramref name="machine"/>: the docker stand-in, its two containers
    /// (the database's data, three patients and a visit, in <c>docker-db</c>) and its scheduled tasks, all enabled.
    /// </summary>
    public static void MakeDocker(string machine, bool dbRunning = true)
    {
        var db = Path.Combine(machine, "docker-db");
        Directory.CreateDirectory(Path.Combine(db, DockerNames.SourceDb));
        File.WriteAllText(Path.Combine(db, DockerNames.SourceDb, "patients.json"), "[{\"_id\":1},{\"_id\":2},{\"_id\":3}]");
        File.WriteAllText(Path.Combine(db, DockerNames.SourceDb, "visits.json"), "[{\"_id\":1}]");
        File.CreateSymbolicLink(Path.Combine(machine, "docker"), Path.Combine(HostWorldRepo, "stubs", "docker", "docker.js"));
        // The $$ raw string keeps single braces as literal JSON and interpolates only {{ }}. The
        // database container restarts always and keeps its data in docker-db. The server container
        // publishes 443 on host port 8443.
        File.WriteAllText(Path.Combine(machine, "docker.json"), $$"""
            {"containers": {
              "{{DockerNames.DbContainer}}": {"running": {{(dbRunning ? "true" : "false")}}, "restart": "always", "data": "{{db}}",
                "env": ["MONGO_INITDB_ROOT_USERNAME=root", "MONGO_INITDB_ROOT_PASSWORD=geheim"]},
              "{{DockerNames.ServerContainer}}": {"running": true, "restart": "unless-stopped",
                "ports": {"443/tcp": [{"HostIp": "", "HostPort": "8443"}]} } } }
            """);
        // Every task to disable, plus the protected task, each marked enabled (true).
        File.WriteAllText(Path.Combine(machine, "scheduled-tasks.json"),
            JsonSerializer.Serialize(DockerNames.TasksToDisable.Append(DockerNames.ProtectedTask).ToDictionary(task => task, _ => true)));
    }

    public void Write(string line)
    {
        // Output callbacks from child processes may call this from other threads.
        lock (Log) Log.Add(line);
    }

    /// <summary>The stand-in host as a user starts it; its exit code and output.</summary>
    public (int Exit, string Output) SetupHost(params string[] args)
    {
        var output = new StringBuilder();
        // onOutput may run on another thread, hence the lock on the builder.
        var process = _processes.Start("dotnet", [Dll("SetupHost.dll"), "--state", State, "--exe", Exe, .. args],
            onOutput: line => { lock (output) output.AppendLine(line); });
        // The timed wait fails the test after 60 s. The untimed wait after it also waits until the
        // redirected output has been fully read.
        Assert.True(process.WaitForExit(TimeSpan.FromSeconds(60)));
        process.WaitForExit();
        return (process.ExitCode, output.ToString());
    }

    public void Dispose()
    {
        // The launcher service may still be running from the test. It is stopped before the child
        // processes end and the root is deleted.
        var services = LinuxMachine.Platform(State, _ => { }).Services;
        if (services.Exists("EvralinLauncher")) services.Stop("EvralinLauncher", TimeSpan.FromSeconds(30));
        _processes.Dispose();
        Directory.Delete(Root, recursive: true);
    }
}
