/*
 * Collects heartbeat report details: slot name, time of the newest backup entry and free space on
 * the backup drive; failures are logged, and the partial map is returned.
 */
using System.Globalization;

namespace Host;

/// <summary>Details der <c>heartbeat</c>-Meldung: Slot, jüngste Sicherung, freier Platz am Sicherungsort.</summary>
public static class HeartbeatDetails
{
    public static Dictionary<string, string> Collect(string slotName, string backupDir, Action<string> log)
    {
        var details = new Dictionary<string, string> { ["slot"] = slotName };
        try
        {
            if (Directory.Exists(backupDir))
            {
                // Top-level files and folders alike; an empty folder yields null and no timestamp.
                var newest = new DirectoryInfo(backupDir).EnumerateFileSystemInfos().MaxBy(f => f.LastWriteTimeUtc);
                if (newest is not null)
                {
                    details["letzteSicherung"] = newest.LastWriteTimeUtc.ToString("O", CultureInfo.InvariantCulture);
                }
            }
            // Runs even if the folder is missing, as only the drive root is needed.
            var root = Path.GetPathRoot(Path.GetFullPath(backupDir))!;
            details["freiBytes"] = new DriveInfo(root).AvailableFreeSpace.ToString(CultureInfo.InvariantCulture);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            log($"Heartbeat: Sicherungsort {backupDir} nicht lesbar ({ex.Message}).");
        }
        return details;
    }
}
