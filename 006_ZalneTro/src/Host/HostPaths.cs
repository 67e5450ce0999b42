using Evralin.Runtime.Common.Contracts;
using Updater;

namespace Host;

/// <summary>
/// Pfade des Hosts: die Zustandsdateien des Datenordners aus <see cref="UpdaterPaths"/> und der Slot, für den er
/// läuft (<c>&lt;install&gt;\versions\&lt;version&gt;</c>).
/// </summary>
public sealed class HostPaths : UpdaterPaths
{
    /// <summary>
    /// The base receives the install directory, two levels above the trimmed slot. For example,
    /// C:\inst\versions\1.2\ becomes C:\inst\versions\1.2 and then C:\inst. Without the trim, a
    /// trailing separator would make the result C:\inst\versions.
    /// </summary>
    public HostPaths(string dataRoot, string slotDir)
        : base(dataRoot, Path.GetDirectoryName(Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(slotDir))!)!)
    {
        SlotDir = Path.TrimEndingDirectorySeparator(slotDir);
    }

    /// <summary>
    /// This hides the base member of the same name. Code typed as UpdaterPaths still reads the base
    /// value, not this trimmed one.
    /// </summary>
    public new string SlotDir { get; }
    /// <summary>
    /// This is the last segment of the trimmed slot, e.g. "1.2". It would be empty if the separator
    /// were kept.
    /// </summary>
    public string SlotName => Path.GetFileName(SlotDir);

    public string MongoLogDir => Path.Combine(LogsDir, "mongo");
    public string WorkDir => Path.Combine(DataRoot, "work");
    public string WorkTmpDir => Path.Combine(WorkDir, "tmp");
    public string DataAppDir => Path.Combine(DataRoot, "data", "app");

    public string MongoUriFile => Path.Combine(ConfigDir, "mongo.json");
    public string LocalEnvFile => Path.Combine(ConfigDir, "local.env");

    public string UpdateInProgressFile => Path.Combine(StateDir, "update-in-progress.json");
    public string RestoreInProgressFile => Path.Combine(StateDir, "restore-in-progress.json");
    public string RollbackFile => Path.Combine(StateDir, "rollback.json");
    public string HealthFile => Path.Combine(StateDir, "health.json");
    public string DockerRestoreFile => Path.Combine(StateDir, DockerRestoreMarker.FileName);
    public string MongodPidFile => Path.Combine(StateDir, "mongod.pid");

    public string StartManifestFile => Path.Combine(SlotDir, "app", "start.json");
    public string NodeExe => Path.Combine(SlotDir, "node", "node.exe");
    public string MongodBinDir => Path.Combine(SlotDir, "mongodb", "bin");

    /// <summary>
    /// A configured backup root always wins. Only null falls back to &lt;dataRoot&gt;\backup.
    /// </summary>
    public string BackupDir(SiteBackup backup) => backup.BackupRoot ?? Path.Combine(DataRoot, "backup");
}
