using System.Diagnostics;
using System.Globalization;
using Evralin.Runtime.Common.Contracts;

namespace Host;

/// <summary>
/// Tägliche Sicherung um <see cref="SiteBackup.DailyAt"/> (Ortszeit): <c>mongodump --gzip --archive</c> nach
/// <c>&lt;BackupDir&gt;\daily-&lt;yyyyMMdd-HHmm&gt;.archive.gz</c>; ältere als <see cref="SiteBackup.RetentionDays"/> fallen
/// weg. Während eines Updates entfällt sie; ein Fehlschlag wird als <c>degraded</c> gemeldet.
/// </summary>
public sealed class DailyBackup(HostPaths paths, HostOptions options, SiteBackup backup, MongoAccess mongo,
    Func<bool> isUpdateInProgress, Reporting.IReporter reporter, Action<string> log)
{
    public const string FilePrefix = "daily-";

    public async Task RunAsync(CancellationToken ct)
    {
        // An unparsable time ends the method once; no backups are made in this run.
        if (!TimeOnly.TryParseExact(backup.DailyAt, "HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out var at))
        {
            log($"Tägliche Sicherung: dailyAt \"{backup.DailyAt}\" ist keine Uhrzeit HH:mm — keine Sicherung.");
            return;
        }
        while (!ct.IsCancellationRequested)
        {
            // Example: DailyAt 02:30 at 14:00 waits until 02:30 the next day. Exactly 02:30 also
            // waits a full day, so one slot never runs twice.
            var now = DateTime.Now;
            var next = now.Date + at.ToTimeSpan();
            if (next <= now) next = next.AddDays(1);
            try { await Task.Delay(next - now, ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { return; }
            if (isUpdateInProgress())
            {
                log("Tägliche Sicherung übersprungen — ein Update läuft.");
                // A skipped slot is not made up later; the next attempt is the following day.
                continue;
            }
            RunOnce(ct);
        }
    }

    private void RunOnce(CancellationToken ct)
    {
        var dir = paths.BackupDir(backup);
        var archive = Path.Combine(dir, $"{FilePrefix}{DateTime.Now:yyyyMMdd-HHmm}.archive.gz");
        string? failure;
        try
        {
            Directory.CreateDirectory(dir);
            using var dump = Process.Start(new ProcessStartInfo(Path.Combine(paths.MongodBinDir, "mongodump.exe"),
                ["--uri", mongo.BackupUri ?? mongo.Uri, "--gzip", $"--archive={archive}"]) { UseShellExecute = false })!;
            failure = !dump.WaitForExit(options.DockerRestoreTimeout) ? "Zeitüberschreitung"
                : dump.ExitCode != 0 ? $"mongodump Exitcode {dump.ExitCode}" : null;
            // After a timeout the dump tree is killed and waited for, so the archive is no longer
            // being written when it is deleted below.
            if (!dump.HasExited) { dump.Kill(entireProcessTree: true); dump.WaitForExit(); }
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException
                                       or IOException or UnauthorizedAccessException)
        {
            failure = ex.Message;
        }
        if (failure is not null)
        {
            // A failed or timed-out run leaves no partial archive that the retention pass would
            // treat as a backup.
            try { File.Delete(archive); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            log($"WARNUNG: tägliche Sicherung gescheitert ({failure}).");
            reporter.Report(ReportEvents.Degraded, new Dictionary<string, string> { ["grund"] = $"Tägliche Sicherung gescheitert: {failure}" });
            return;
        }
        log($"Tägliche Sicherung {archive} geschrieben.");
        // Pruning runs only after a successful dump, so repeated failures never delete the
        // remaining archives. With RetentionDays 7, files last written more than seven days ago
        // are removed.
        foreach (var old in Directory.GetFiles(dir, FilePrefix + "*.archive.gz")
                     .Where(f => File.GetLastWriteTime(f) < DateTime.Now.AddDays(-backup.RetentionDays)))
        {
            try { File.Delete(old); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { log($"Alte Sicherung {old} nicht löschbar ({ex.Message})."); }
        }
    }
}
