// Stand-ins for the setup's Windows seams (ObbeNia.Core.Windows), for runs and tests only: each keeps its state in a JSON
// file of the state folder. Services run their command line as a process (with the variables of service-environment.json,
// as a service's Environment value in the registry) and are stopped with SIGTERM; the firewall rule,
// Defender exclusions, event log source, ARP entry, shortcuts and delayed removals are records; hardening is chmod.
// Docker is installed when the folder holds `docker`, a link to stubs/docker/docker.js (its containers in docker.json);
// its config root is docker-config/, the status file docker-migration.json, the scheduled tasks scheduled-tasks.json.
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using Evralin.Runtime.Common.Files;
using Evralin.Runtime.Common.Hardening;
using Evralin.Runtime.Common.Processes;
using ObbeNia.Core;
using ObbeNia.Core.Docker;
using ObbeNia.Core.License;
using ObbeNia.Core.Windows;

namespace Stubs.SetupHost;

public static class LinuxMachine
{
    public static SetupPlatform Platform(string stateDir, Action<string> log)
    {
        var state = new StateFolder(stateDir);
        return new SetupPlatform(new LicenseStore(state), new MachineIdentity(), new PreflightProbes(state), new Hardening(state),
            new ServiceManager(state), new DelayedRemoval(state), new Shortcuts(state),
            Docker: mode => new DockerMigrationEnvironment(
                new DockerCli(File.Exists(state.File("docker")) ? state.File("docker") : null, DockerCli.RunTimeout, DockerCli.ExecTimeout,
                    DockerCli.DumpTimeout, log),
                new ScheduledTasks(state), state.File("docker-config"), state.File("docker-migration.json"), mode,
                typeof(LinuxMachine).Assembly.GetName().Version?.ToString(3) ?? "0.0.0", Environment.MachineName));
    }
}

internal sealed class StateFolder(string dir)
{
    public string Dir => Directory.CreateDirectory(dir).FullName;

    public string File(string name) => Path.Combine(Dir, name);

    public T Read<T>(string name, T empty) where T : class => AtomicFile.TryReadJson<T>(File(name), out var value) ? value : empty;

    public void Write<T>(string name, T value) => AtomicFile.WriteJson(File(name), value);
}

internal sealed class LicenseStore(StateFolder state) : ILicenseStore
{
    public StoredLicense? Read() => AtomicFile.TryReadJson<StoredLicense>(state.File("license.json"), out var license) ? license : null;

    public void Write(StoredLicense license) => state.Write("license.json", license);

    public void Purge() => File.Delete(state.File("license.json"));
}

internal sealed class MachineIdentity : IMachineIdentity
{
    public string? GetMachineGuid()
    {
        try { return Guid.ParseExact(File.ReadAllText("/etc/machine-id").Trim(), "N").ToString(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or FormatException) { return null; }
    }

    public string GetHostname() => Environment.MachineName;
}

internal sealed class PreflightProbes(StateFolder state) : IPreflightProbes
{
    public bool IsWindowsVersionSupported(out string detail)
    {
        detail = RuntimeInformation.OSDescription;
        return true;
    }

    public bool IsAdministrator() => Environment.IsPrivilegedProcess;

    public bool IsPortFree(int port, out string conflictHint)
    {
        conflictHint = "";
        try
        {
            var listener = new TcpListener(IPAddress.Any, port);
            listener.Start();
            listener.Stop();
            return true;
        }
        catch (SocketException ex)
        {
            conflictHint = ex.Message;
            return false;
        }
    }

    public long GetFreeBytes(string root)
    {
        var dir = Path.GetFullPath(root);
        while (!Directory.Exists(dir)) dir = Path.GetDirectoryName(dir)!;
        return new DriveInfo(dir).AvailableFreeSpace;
    }

    public bool ServiceExists(string name) => new ServiceManager(state).Exists(name);
}

internal sealed class Hardening(StateFolder state) : IHardeningApplier, IDefenderExclusions
{
    private const UnixFileMode OwnerOnly = UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute;

    public void ApplyAcls(SetupContext ctx)
    {
        foreach (var dir in new[] { ctx.Paths.ConfigDir, ctx.Paths.StateDir, ctx.Paths.DataMongoDir })
        {
            File.SetUnixFileMode(dir, OwnerOnly);
        }
    }

    public void AddFirewallRule(int port, Action<string> log)
    {
        state.Write("firewall.json", state.Read("firewall.json", new SortedSet<int>()).Append(port).ToHashSet());
        log($"Firewall-Regel (Stand-in): TCP {port} eingehend.");
    }

    public void TryAddDefenderExclusions(SetupContext ctx, Action<string> log)
    {
        foreach (var dir in new[] { ctx.Paths.DataMongoDir, ctx.Paths.VersionsDir }) TryAddExclusionPath(dir, out _);
        log("Defender-Ausschlüsse (Stand-in) gesetzt.");
    }

    public IDefenderExclusions DefenderExclusions => this;

    public void RestrictSecretFile(string path, string? ntServiceReader, Action<string> log) =>
        File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);

    public IReadOnlyList<string>? TryGetExclusionPaths(out string? detail)
    {
        detail = null;
        return state.Read("defender-exclusions.json", new List<string>());
    }

    public bool TryAddExclusionPath(string path, out string? detail)
    {
        detail = null;
        state.Write("defender-exclusions.json", state.Read("defender-exclusions.json", new List<string>()).Append(path).Distinct());
        return true;
    }
}

internal sealed record ServiceRecord(ServiceDefinition Definition, int? Pid = null);

internal sealed class ServiceManager(StateFolder state) : IServiceManager
{
    private const string FileName = "services.json";

    private Dictionary<string, ServiceRecord> Services() => state.Read(FileName, new Dictionary<string, ServiceRecord>());

    private void Save(Dictionary<string, ServiceRecord> services) => state.Write(FileName, services);

    public bool Exists(string name) => Services().ContainsKey(name);

    public void Install(ServiceDefinition def)
    {
        var services = Services();
        services[def.Name] = new ServiceRecord(def, services.GetValueOrDefault(def.Name)?.Pid);
        Save(services);
    }

    public void Start(string name, TimeSpan timeout)
    {
        var services = Services();
        var service = services[name];
        if (service.Pid is { } running && Alive(running)) return;
        var log = state.File(name + ".log");
        var start = new ProcessStartInfo("/bin/sh", ["-c", $"exec {service.Definition.BinPath} >> '{log}' 2>&1 < /dev/null"]);
        // Die Umgebung der Dienste (unter Windows der Registry-Wert Environment des Dienstes).
        foreach (var (key, value) in state.Read("service-environment.json", new Dictionary<string, string>()))
        {
            start.Environment[key] = value;
        }
        using var process = Process.Start(start)!;
        services[name] = service with { Pid = process.Id };
        Save(services);
    }

    public void Stop(string name, TimeSpan timeout)
    {
        var services = Services();
        if (services[name].Pid is { } pid && Alive(pid))
        {
            kill(pid, 15);
            var deadline = DateTime.UtcNow + timeout;
            while (Alive(pid) && DateTime.UtcNow < deadline) Thread.Sleep(100);
            if (Alive(pid)) kill(pid, 9);
        }
        services[name] = services[name] with { Pid = null };
        Save(services);
    }

    public void Delete(string name)
    {
        var services = Services();
        services.Remove(name);
        Save(services);
    }

    public void EnsureEventLogSource(string source) =>
        state.Write("eventlog.json", state.Read("eventlog.json", new List<string>()).Append(source).Distinct());

    public void WriteUninstallEntry(string displayName, string displayVersion, string uninstallString, string publisher) =>
        state.Write("arp.json", new { displayName, displayVersion, uninstallString, publisher });

    public void RemoveUninstallEntry() => File.Delete(state.File("arp.json"));

    private static bool Alive(int pid)
    {
        try { return !Process.GetProcessById(pid).HasExited; }
        catch (ArgumentException) { return false; }
    }

    [DllImport("libc", SetLastError = true)]
    private static extern int kill(int pid, int signal);
}

internal sealed class DelayedRemoval(StateFolder state) : IDelayedRemoval
{
    public bool TryScheduleOnReboot(string path)
    {
        state.Write("delayed-removals.json", state.Read("delayed-removals.json", new List<string>()).Append(path));
        return true;
    }

    public int CancelScheduledUnder(string root)
    {
        var scheduled = state.Read("delayed-removals.json", new List<string>());
        var kept = scheduled.Where(path => !path.StartsWith(Path.TrimEndingDirectorySeparator(root) + "/", StringComparison.Ordinal)).ToList();
        state.Write("delayed-removals.json", kept);
        return scheduled.Count - kept.Count;
    }
}

internal sealed class Shortcuts(StateFolder state) : IShortcutManager
{
    private Dictionary<string, string> All() => state.Read("shortcuts.json", new Dictionary<string, string>());

    public bool Exists(string name) => All().ContainsKey(name);

    public void Create(string name, string targetPath, string description) =>
        state.Write("shortcuts.json", new Dictionary<string, string>(All()) { [name] = targetPath });

    public void Remove(string name)
    {
        var all = All();
        all.Remove(name);
        state.Write("shortcuts.json", all);
    }
}

/// <summary>Scheduled tasks by name: enabled or not; a task missing from the file does not exist.</summary>
internal sealed class ScheduledTasks(StateFolder state) : IScheduledTasks
{
    private const string FileName = "scheduled-tasks.json";

    public bool? IsEnabled(string name) => state.Read(FileName, new Dictionary<string, bool>()).TryGetValue(name, out var on) ? on : null;

    public void Disable(string name) => Set(name, false);

    public void Enable(string name) => Set(name, true);

    private void Set(string name, bool enabled)
    {
        var tasks = state.Read(FileName, new Dictionary<string, bool>());
        if (!tasks.ContainsKey(name)) throw new InvalidOperationException($"Aufgabe {name} gibt es nicht.");
        tasks[name] = enabled;
        state.Write(FileName, tasks);
    }
}
