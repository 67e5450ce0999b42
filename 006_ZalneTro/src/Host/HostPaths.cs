using Evralin.Runtime.Common.Contracts;

namespace Host;

/// <summary>
/// Pfade des Hosts: Datenordner (gleiche Zustandsdateien wie <c>Updater.UpdaterPaths</c>) und der Slot, für
/// den er läuft (<c>&lt;install&gt;\versions\&lt;version&gt;</c>).
/// </summary>
public sealed class HostPaths
{
    public HostPaths(string dataRoot, string slotDir)
    {
        DataRoot = dataRoot;
        SlotDir = Path.TrimEndingDirectorySeparator(slotDir);
    }

    public string DataRoot { get; }
    public string SlotDir { get; }
    public string SlotName => Path.GetFileName(SlotDir);
    public string InstallRoot => Path.GetDirectoryName(Path.GetDirectoryName(SlotDir)!)!;

    public string StateDir => Path.Combine(DataRoot, "state");
    public string LogsDir => Path.Combine(DataRoot, "logs");
    public string MongoLogDir => Path.Combine(LogsDir, "mongo");
    public string ConfigDir => Path.Combine(DataRoot, "config");
    public string WorkDir => Path.Combine(DataRoot, "work");
    public string WorkTmpDir => Path.Combine(WorkDir, "tmp");
    public string DataAppDir => Path.Combine(DataRoot, "data", "app");
    public string DataMongoDir => Path.Combine(DataRoot, "data", "mongo");

    public string SiteConfigFile => Path.Combine(ConfigDir, "site.json");
    public string MongoUriFile => Path.Combine(ConfigDir, "mongo.json");
    public string ServerEnvFile => Path.Combine(ConfigDir, "server.env");
    public string LocalEnvFile => Path.Combine(ConfigDir, "local.env");

    public string OutboxDir => Path.Combine(StateDir, "outbox");
    public string LauncherStateFile => Path.Combine(StateDir, "launcher.json");
    public string SlotReadyFile => Path.Combine(StateDir, "slot-ready.json");
    public string FlipRequestFile => Path.Combine(StateDir, "flip-request.json");
    public string SwitchProgressFile => Path.Combine(StateDir, "switch-progress.json");
    public string UpdateConfigCacheFile => Path.Combine(StateDir, "update-config-cache.json");
    public string UpdateScheduleCacheFile => Path.Combine(StateDir, "update-schedule-cache.json");
    public string UpdateInProgressFile => Path.Combine(StateDir, "update-in-progress.json");
    public string RestoreInProgressFile => Path.Combine(StateDir, "restore-in-progress.json");
    public string RollbackFile => Path.Combine(StateDir, "rollback.json");
    public string HealthFile => Path.Combine(StateDir, "health.json");
    public string DockerRestoreFile => Path.Combine(StateDir, "docker-restore.json");
    public string MongodPidFile => Path.Combine(StateDir, "mongod.pid");

    public string StartManifestFile => Path.Combine(SlotDir, "app", "start.json");
    public string NodeExe => Path.Combine(SlotDir, "node", "node.exe");
    public string MongodBinDir => Path.Combine(SlotDir, "mongodb", "bin");

    public string BackupDir(SiteBackup backup) => backup.BackupRoot ?? Path.Combine(DataRoot, "backup");
}
