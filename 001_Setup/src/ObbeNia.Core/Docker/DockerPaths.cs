using System.IO;

namespace ObbeNia.Core.Docker;

/// <summary>Pfade der Docker-Übernahme aus <see cref="SetupInputs"/>.</summary>
public static class DockerPaths
{
    /// <summary>Backup-Wurzel: explizite Option, sonst <c>&lt;DataRoot&gt;\backup</c>.</summary>
    public static string BackupDir(SetupInputs i) => i.BackupRoot ?? Path.Combine(i.DataRoot, "backup");

    /// <summary>Der fixe Dump-Unterordner der Migration unterhalb der Backup-Wurzel.</summary>
    public static string DumpDir(SetupInputs i) => Path.Combine(BackupDir(i), "docker-migration");
}
