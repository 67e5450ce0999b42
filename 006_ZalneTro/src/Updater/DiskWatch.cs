/*
 * Throttled check of free space on the drives holding the data and install roots, logging a
 * warning and sending a disk-low report for each one below the threshold.
 */
using Evralin.Runtime.Common.Contracts;

namespace Updater;

/// <summary>
/// Festplattenguard (§6.1.5, §16.3): alle <see cref="UpdaterOptions.DiskCheckInterval"/> der freie Platz auf den
/// Laufwerken von Daten- und Installationsordner; unter <see cref="UpdaterOptions.DiskWarnThresholdBytes"/> Warnung
/// und Meldung <c>disk-low</c>.
/// </summary>
public sealed class DiskWatch(UpdaterPaths paths, UpdaterOptions options, Reporting.IReporter reporter, Action<string> log)
{
    private DateTimeOffset _lastCheck = DateTimeOffset.MinValue;

    public void CheckIfDue()
    {
        var now = DateTimeOffset.UtcNow;
        // MinValue makes the first call check at once; the time is stored first, so drive errors
        // wait for the next interval.
        if (now - _lastCheck < options.DiskCheckInterval) return;
        _lastCheck = now;
        // Identical paths (ignoring case) are checked once, but two folders on the same drive are
        // each reported.
        foreach (var dir in new[] { paths.DataRoot, paths.InstallRoot }.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            long free;
            try { free = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(dir))!).AvailableFreeSpace; }
            catch (Exception ex) when (ex is IOException or ArgumentException or UnauthorizedAccessException)
            {
                log($"WARNUNG: freier Platz für {dir} nicht ermittelbar ({ex.Message}).");
                continue;
            }
            if (free >= options.DiskWarnThresholdBytes) continue;
            // Integer division to MiB, e.g. 1,572,864,000 free bytes shows as 1500.
            log($"WARNUNG: nur {free / (1024 * 1024)} MiB frei für {dir} (Grenze {options.DiskWarnThresholdBytes / (1024 * 1024)} MiB).");
            reporter.Report(ReportEvents.DiskLow, new Dictionary<string, string>
            {
                ["pfad"] = dir,
                ["freiBytes"] = free.ToString(System.Globalization.CultureInfo.InvariantCulture),
            });
        }
    }
}
