using System.IO;
using Evralin.Runtime.Common.Files;
using Evralin.Runtime.Common.Contracts;
using Evralin.Runtime.Common.Versions;

namespace Host;

/// <summary>
/// Pre-Update-Sicherung des eigenen <c>data\mongo</c>: vor einem Update wird eine unabhängige Kopie
/// angelegt, damit ein defektes neues Programm-Paket die Daten nicht unwiederbringlich beschädigt.
/// </summary>
public sealed class PreUpdateBackup
{
    private readonly HostPaths _paths;
    private readonly HostOptions _options;
    private readonly SiteBackup _backup;
    private readonly Action<string> _log;
    private readonly IRetryDelays? _delays;

    public PreUpdateBackup(HostPaths paths, HostOptions options, SiteBackup backup, Action<string> log, IRetryDelays? delays = null)
    {
        _paths = paths; _options = options; _backup = backup; _log = log; _delays = delays;
    }

    /// <summary>
    /// Kopiert <c>data\mongo</c> nach <c>&lt;BackupDir&gt;\pre-update-&lt;version&gt;\</c>. Die Kopie entsteht zuerst in
    /// <c>&lt;target&gt;.partial</c> und wird erst nach vollständigem Kopieren umbenannt. IO- und Berechtigungsfehler
    /// werden bis zu <see cref="HostOptions.PreUpdateCopyRetries"/>-mal wiederholt; vor dem Kopieren muss die Größe von
    /// <c>data\mongo</c> plus <see cref="HostOptions.PreUpdateSpaceReserveBytes"/> frei sein. Scheitern alle Versuche,
    /// wird <c>false</c> zurückgegeben.
    /// </summary>
    /// <param name="targetSlotVersion">Version des neuen Programm-Pakets</param>
    /// <param name="failure">Fehlermeldung, wenn alle Versuche gescheitert sind, sonst <c>null</c></param>
    /// <returns><c>true</c>, wenn die Sicherung angelegt wurde</returns>
    public bool Run(string targetSlotVersion, out string? failure)
    {
        string finalDir = Path.Combine(_paths.BackupDir(_backup), "pre-update-" + targetSlotVersion);
        string partialDir = finalDir + ".partial";
        Exception? lastError = null;
        // Retries count beyond the first try: PreUpdateCopyRetries = 2 means 3 attempts.
        int totalAttempts = _options.PreUpdateCopyRetries + 1;
        for (int attempt = 1; attempt <= totalAttempts; attempt++)
        {
            try
            {
                // Only IOException and UnauthorizedAccessException lead to another attempt; other
                // exceptions leave Run.
                RunOnce(partialDir, finalDir);
                failure = null;
                return true;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                lastError = ex;
                _log($"Pre-Update-Sicherung fehlgeschlagen (Versuch {attempt}/{totalAttempts}): {ex.Message}");
                // There is no wait after the final attempt.
                if (attempt < totalAttempts) WaitBetweenAttempts(attempt);
            }
        }
        failure = $"Pre-Update-Sicherung endgültig gescheitert nach {totalAttempts} Versuchen: {lastError?.Message}";
        _log(failure);
        return false;
    }

    private void RunOnce(string partialDir, string finalDir)
    {
        if (!Directory.Exists(_paths.DataMongoDir))
            throw new IOException("data\\mongo fehlt (" + _paths.DataMongoDir + ") — keine Sicherung möglich");
        // A leftover .partial from an aborted attempt is removed so the copy starts empty. An
        // overwriting copy only replaces files and would keep files that no longer exist in the
        // source.
        if (Directory.Exists(partialDir))
            FileOps.WithRetries(() => Directory.Delete(partialDir, recursive: true), _log, _delays);

        // Platz-Pre-Check: Kopie (Größe von data\mongo) + Reservebetrag muss auf dem Backup-Volume frei sein.
        long needed = GetDirectorySize(_paths.DataMongoDir) + _options.PreUpdateSpaceReserveBytes;
        // The check reads the volume holding BackupDir. An older backup for the same version is
        // deleted only after the copy, so its space is not counted as free.
        var drive = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(_paths.BackupDir(_backup)))!);
        if (drive.AvailableFreeSpace < needed)
            throw new IOException(
                $"Zu wenig freier Speicherplatz für die Pre-Update-Sicherung: benötigt {needed} " +
                $"Bytes, frei {drive.AvailableFreeSpace} Bytes auf {drive.Name}");

        CopyDirectoryRecursive(_paths.DataMongoDir, partialDir);
        // Eine ältere Sicherung zur selben Version weicht erst, wenn die neue vollständig ist.
        if (Directory.Exists(finalDir))
            FileOps.WithRetries(() => Directory.Delete(finalDir, recursive: true), _log, _delays);
        // Erst nach vollständiger Kopie umbenennen — nie ein halbkopiertes Zielverzeichnis
        // als fertige Sicherung ausweisen:
        FileOps.WithRetries(() => Directory.Move(partialDir, finalDir), _log, _delays);
    }

    /// <summary>
    /// Subdirectories are copied first, then files. Each file copy has its own retries, nested
    /// inside the attempt loop in Run.
    /// </summary>
    private void CopyDirectoryRecursive(string sourceDir, string destDir)
    {
        Directory.CreateDirectory(destDir);
        foreach (var dir in Directory.GetDirectories(sourceDir))
            CopyDirectoryRecursive(dir, Path.Combine(destDir, Path.GetFileName(dir)));
        foreach (var file in Directory.GetFiles(sourceDir))
        {
            string dest = Path.Combine(destDir, Path.GetFileName(file));
            FileOps.WithRetries(() => File.Copy(file, dest, overwrite: true), _log, _delays);
        }
    }

    private static long GetDirectorySize(string dir)
        => Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories).Sum(f => new FileInfo(f).Length);

    /// <summary>Wartet zwischen zwei Versuchen: über die injizierten <see cref="IRetryDelays"/>, sonst <see cref="HostOptions.PreUpdateCopyRetryDelay"/>.</summary>
    private void WaitBetweenAttempts(int attempt)
    {
        // The injected delays receive the 1-based number of the attempt that just failed.
        if (_delays != null) _delays.Wait(attempt);
        else Thread.Sleep(_options.PreUpdateCopyRetryDelay);
    }

    /// <summary>
    /// Retention: von den Verzeichnissen <c>pre-update-&lt;version&gt;</c> mit gültiger Version bleiben die
    /// <c>KeepPreUpdateCopies</c> höchsten erhalten, der Rest wird gelöscht; Verzeichnisse ohne gültige Version
    /// werden übersprungen. Die Sicherungen zu <paramref name="previousSlot"/> und <paramref name="activeSlot"/>
    /// bleiben immer erhalten. Nicht löschbare Verzeichnisse bleiben liegen.
    /// </summary>
    public void ApplyRetention(string? previousSlot, string? activeSlot = null)
    {
        string backupDir = _paths.BackupDir(_backup);
        if (!Directory.Exists(backupDir)) return;
        var dirs = new List<(string Dir, EvralinVersion Version)>();
        foreach (var d in Directory.GetDirectories(backupDir, "pre-update-*"))
        {
            // Only the part after "pre-update-" is parsed. A directory whose name does not parse
            // is neither kept by count nor deleted.
            if (!EvralinVersion.TryParse(Path.GetFileName(d)["pre-update-".Length..], out var v))
            {
                _log($"Retention: Verzeichnisname '{Path.GetFileName(d)}' ist keine gültige Version — wird übersprungen.");
                continue;
            }
            dirs.Add((d, v));
        }
        // Highest versions come first, and a negative KeepPreUpdateCopies keeps none by count.
        // Example: with four backups, a keep count of 2 and previousSlot equal to the lowest
        // version, the two highest and the lowest remain.
        var keep = dirs.OrderByDescending(x => x.Version).Take(Math.Max(_backup.KeepPreUpdateCopies, 0))
            .Select(x => x.Dir).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Sicherungen der vorherigen und der aktiven Version immer erhalten.
        var activeKeep = new[] { previousSlot, activeSlot }.Where(s => s != null)
            .Select(s => Path.Combine(backupDir, "pre-update-" + s)).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Protected paths are built the same way GetDirectories returns them and are compared
        // ignoring case, so the slot text must match the directory suffix exactly.
        foreach (var (dir, _) in dirs)
        {
            if (keep.Contains(dir) || activeKeep.Contains(dir)) continue;
            // A failed delete is logged, and the loop continues with the next directory.
            try { FileOps.WithRetries(() => Directory.Delete(dir, recursive: true), _log, _delays); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                _log($"Retention: '{Path.GetFileName(dir)}' konnte nicht gelöscht werden ({ex.Message}) — bleibt liegen, nächster Versuch beim nächsten Aufruf.");
            }
        }
    }
}
