using System.Text.Json;
using Evralin.Runtime.Common.Contracts;
using Evralin.Runtime.Common.Files;
using Evralin.Runtime.Common.Security;

namespace Host;

/// <summary>
/// Rollback-Datenwiederherstellung: nach einem Rollback wird das vor dem Update
/// gesicherte Verzeichnis (Anker) wieder als data\mongo eingespielt.
///
/// <para>
/// Der Tausch läuft als zwei Renames auf demselben Volume — Move 1
/// data\mongo → data\mongo.failed-&lt;Slot>, Move 2 Anker → data\mongo — und wird
/// von einem restore-in-progress.json eingerahmt, damit ein unterbrochener Tausch
/// beim nächsten Agent-Start wieder aufgenommen werden kann (§8.5). Galt der Slot
/// zwischenzeitlich bereits als gesund, wird nicht getauscht, sondern nur kritisch
/// geloggt und ein "rolled-back"-Report ohne Datenwiederherstellung gesendet.
/// </para>
/// </summary>
public sealed class RestoreEngine
{
    private readonly HostPaths _paths;
    private readonly SiteBackup _backup;
    private readonly Reporting.IReporter _reporter;
    private readonly Action<string> _log;
    private readonly Action<string> _critical;
    private readonly IRetryDelays? _delays;

    // Von außen injizierbar, damit das Setzen der ACL unabhängig vom
    // Betriebssystem ersetzt werden kann.
    private readonly Action<string> _applyDataAcl;

    public RestoreEngine(HostPaths paths, SiteBackup backup, Reporting.IReporter reporter,
        Action<string> log, Action<string> critical, IRetryDelays? delays = null,
        Action<string>? applyDataAcl = null)
    {
        _paths = paths;
        _backup = backup;
        _reporter = reporter;
        _log = log;
        _critical = critical;
        _delays = delays;

        // Standard: ACL-Lockdown auf data\mongo (§10.2).
        _applyDataAcl = applyDataAcl ?? ApplyMongoDataAcl;
    }

    private static void ApplyMongoDataAcl(string dir)
    {
        // §10.2 (ACL-Lockdown): SYSTEM/Administratoren voll,
        // NT SERVICE\evralin-db ändern. Nicht-Windows: keine ACLs zu setzen.
        if (OperatingSystem.IsWindows())
        {
            DirectoryAcl.ApplyMongoDataDir(dir);
        }
    }

    /// <summary>
    /// Beim Agent-Start aufzurufen: nimmt einen unterbrochenen Verzeichnistausch
    /// wieder auf, wertet ein vorhandenes rollback.json aus und prüft zuletzt,
    /// ob data\mongo trotz Flip-Historie fehlt oder leer ist.
    /// </summary>
    public RestoreResult RunAtStart()
    {
        // A half swap is handled before rollback.json. The rollback result replaces the half-swap
        // result when both run.
        RestoreResult? result = null;

        // Zuerst einen angefangenen Tausch (restore-in-progress.json) abschließen,
        // danach ein vorhandenes rollback.json auswerten.
        if (AtomicFile.TryReadJson<RestoreInProgress>(_paths.RestoreInProgressFile, out var marker) && marker is not null)
        {
            result = CompleteHalfSwap(marker);
        }

        if (AtomicFile.TryReadJson<RollbackInfo>(_paths.RollbackFile, out var rollback) && rollback is not null)
        {
            result = HandleRollback(rollback);
        }

        // The guard runs even after a restore. A failed Move 2 leaves data\mongo missing, which
        // makes this start degraded when launcher.json carries a flip history.
        var emptyDbResult = CheckEmptyDbPathGuard();
        if (emptyDbResult == RestoreResult.DegradedEmptyDbPath)
        {
            // Der Empty-DB-Wächter hat Vorrang vor jedem anderen Ergebnis.
            return emptyDbResult;
        }

        // With no restore result, this is the guard result, i.e. Nothing.
        return result ?? emptyDbResult;
    }

    /// <summary>
    /// §8.5: ein Absturz während oder vor Move 1/Move 2 hinterlässt den Marker —
    /// beim nächsten Agent-Start entscheidet allein die vorgefundene
    /// Verzeichnislage, ob der Tausch fertiggestellt, abgeschlossen oder
    /// verworfen wird.
    /// </summary>
    private RestoreResult? CompleteHalfSwap(RestoreInProgress marker)
    {
        // The outcome depends only on the directories found. With data\mongo and the anchor both
        // present, no move took effect: the marker is dropped, and rollback.json, which is still
        // present, triggers a fresh swap.
        if (Directory.Exists(marker.DataDir))
        {
            if (!Directory.Exists(marker.BackupDir))
            {
                // Anker fehlt, data\mongo existiert: beide Moves waren durch,
                // nur der Abschluss fehlte noch.
                _log($"restore-in-progress.json (Slot {marker.FromSlot}) gefunden — der Anker ist " +
                     "verschwunden, beide Moves waren bereits durch, nur der Abschluss fehlte noch. " +
                     "Wird nachgeholt.");
                return FinishRestore(marker.FromSlot);
            }

            _log($"restore-in-progress.json (Slot {marker.FromSlot}) gefunden, aber der Anker existiert noch — " +
                 $"Move 2 lief nie, data\\mongo ist unverändert. Ein vorhandenes rollback.json übernimmt die " +
                 $"reguläre Auswertung in Schritt 2.");
            DeleteFile(_paths.RestoreInProgressFile);
            return null;
        }

        if (Directory.Exists(marker.FailedDir) && Directory.Exists(marker.BackupDir))
        {
            // On failure the marker stays, so the next start lands in this branch again.
            if (!TryMove(marker.BackupDir, marker.DataDir,
                    $"Move 2 der Fertigstellung nach Neustart (Anker → data\\mongo)"))
            {
                // Der nächste Agent-Start versucht es erneut.
                return null;
            }

            _log($"Halber Verzeichnistausch nach Neustart fertiggestellt (§8.5) — Slot {marker.FromSlot}, Anker war {marker.BackupDir}.");
            return FinishRestore(marker.FromSlot);
        }

        // Weder data\mongo noch ein erkennbarer Zwischenzustand: kein erneuter
        // Tausch, der Marker wird verworfen.
        _critical($"RestoreEngine: restore-in-progress.json (Slot {marker.FromSlot}) gefunden, aber weder data\\mongo " +
                  $"noch ein vollständiger Zwischenzustand (failed-Verzeichnis + Anker) vorhanden — manuelle Prüfung nötig.");
        DeleteFile(_paths.RestoreInProgressFile);
        return null;
    }

    private RestoreResult HandleRollback(RollbackInfo rollback)
    {
        // A swap happens only when the slot was never healthy. Otherwise the current data is kept.
        if (!rollback.EverHealthy)
        {
            var anchor = Path.Combine(_paths.BackupDir(_backup), $"pre-update-{rollback.FromSlot}");
            if (Directory.Exists(anchor))
            {
                return PerformSwap(rollback.FromSlot, anchor);
            }

            _critical($"RestoreEngine: Rollback von Slot {rollback.FromSlot} — kein vollständiger Sicherungs-Anker " +
                      $"vorhanden, Datenwiederherstellung nicht möglich.");
            // rollback.json is deleted so the same rollback is not evaluated again at every start.
            ReportRolledBack(rollback.EverHealthy, restored: false);
            DeleteFile(_paths.RollbackFile);
            return RestoreResult.RestoredWithoutData;
        }

        // Der Slot galt bereits als gesund — kein Tausch, nur kritisch loggen.
        _critical($"RestoreEngine: Rollback ohne Datenwiederherstellung — Datenstand prüfen (Slot {rollback.FromSlot} galt " +
                  $"zwischenzeitlich bereits als gesund).");
        ReportRolledBack(rollback.EverHealthy, restored: false);
        DeleteFile(_paths.RollbackFile);
        return RestoreResult.RestoredWithoutData;
    }

    private RestoreResult PerformSwap(string fromSlot, string anchor)
    {
        // The failed directory is resolved before the marker is written, so the marker records the
        // exact target.
        var failedDir = ResolveFailedDir(fromSlot);

        // Marker VOR dem ersten Move schreiben; schlägt das fehl, wird ohne
        // jede Verzeichnisänderung abgebrochen.
        var inProgress = new RestoreInProgress(
            FromSlot: fromSlot, DataDir: _paths.DataMongoDir, FailedDir: failedDir, BackupDir: anchor,
            At: DateTimeOffset.UtcNow.ToString("O"));
        try
        {
            // The marker must exist before Move 1. If it cannot be written, rollback.json stays
            // and the next start tries again.
            AtomicFile.WriteJson(_paths.RestoreInProgressFile, inProgress);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            _critical($"RestoreEngine: restore-in-progress.json konnte nicht geschrieben werden — Rollback-Tausch " +
                      $"abgebrochen, kein Move ausgeführt: {e.Message}");
            return RestoreResult.RestoredWithoutData;
        }

        // Move 1
        if (!TryMove(_paths.DataMongoDir, failedDir,
                $"Move 1 (data\\mongo → failed)"))
        {
            // After a failed Move 1, data\mongo is untouched. The next start finds data\mongo and
            // the anchor, drops the marker and retries from rollback.json.
            return RestoreResult.RestoredWithoutData;
        }

        // Move 2
        if (!TryMove(anchor, _paths.DataMongoDir,
                $"Move 2 (Anker → data\\mongo)"))
        {
            // After a failed Move 2, data\mongo is missing while the failed directory and the
            // anchor exist. The next start completes Move 2.
            return RestoreResult.RestoredWithoutData;
        }

        _log($"Rollback-Datenwiederherstellung abgeschlossen (Slot {fromSlot}) — Anker aktiv, " +
             $"vorheriger Stand liegt in {failedDir}.");
        return FinishRestore(fromSlot);
    }

    /// <summary>
    /// data\mongo.failed-&lt;Slot> — existiert das Verzeichnis schon, wird ein
    /// Zähler angehängt, statt den früheren Stand zu überschreiben.
    /// </summary>
    private string ResolveFailedDir(string fromSlot)
    {
        var parent = Path.GetDirectoryName(_paths.DataMongoDir)!;
        var candidate = Path.Combine(parent, $"mongo.failed-{fromSlot}");
        if (!Directory.Exists(candidate))
        {
            return candidate;
        }

        // This yields mongo.failed-7, then mongo.failed-7-2, mongo.failed-7-3 and so on.
        var n = 2;
        while (true)
        {
            var unique = $"{candidate}-{n}";
            if (!Directory.Exists(unique))
            {
                return unique;
            }

            n++;
        }
    }

    private bool TryMove(string from, string to, string label)
    {
        try
        {
            // Directory.Move is a rename. Across volumes it throws IOException, which is caught
            // below.
            FileOps.WithRetries(() => Directory.Move(from, to), _log, _delays);
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // Ein erneuter Host-Start versucht die Wiederherstellung anhand des
            // vorgefundenen Zustands erneut (§8.5).
            _critical(
                $"RestoreEngine: {label} fehlgeschlagen ('{from}' → '{to}'): {e.Message} — " +
                $"ein erneuter Host-Start versucht die Wiederherstellung anhand des vorgefundenen Zustands automatisch erneut (§8.5).");
            return false;
        }
    }

    private RestoreResult FinishRestore(string fromSlot)
    {
        // An ACL failure does not stop the cleanup that follows.
        ApplyDataAcl();

        DeleteFile(_paths.RollbackFile);
        ReportRolledBack(everHealthy: false, restored: true);
        // The marker is removed last. A crash before this point re-enters CompleteHalfSwap with
        // the anchor gone and finishes again, including a second report.
        DeleteFile(_paths.RestoreInProgressFile);

        _log($"Rollback-Auftrag für Slot {fromSlot} abgeschlossen — rollback.json und Marker entfernt.");
        return RestoreResult.Restored;
    }

    private void ApplyDataAcl()
    {
        // Ein Fehler beim Setzen der ACL bricht den Abschluss nicht ab; er wird
        // kritisch geloggt, mit der Anleitung zur Handkorrektur.
        try
        {
            _applyDataAcl(_paths.DataMongoDir);
            _log($"ACL auf '{_paths.DataMongoDir}' nach dem Verzeichnistausch neu gesetzt (SYSTEM/Administratoren voll, " +
                 $"NT SERVICE\\evralin-db ändern, §10.2).");
        }
        catch (Exception e)
        {
            _critical($"RestoreEngine: ACL auf '{_paths.DataMongoDir}' konnte nach dem " +
                      $"Verzeichnistausch nicht gesetzt werden ({e.Message}) — mongod kann so nicht " +
                      $"starten. Von Hand herstellen mit: icacls \"{_paths.DataMongoDir}\" /grant \"NT SERVICE\\evralin-db\":(OI)(CI)M /grant *S-1-5-18:(OI)(CI)F /grant *S-1-5-32-544:(OI)(CI)F  " +
                      $"und danach  icacls \"{_paths.DataMongoDir}\" /inheritance:r  (erst gewähren, dann kappen — umgekehrt bliebe die DACL leer).");
        }
    }

    /// <summary>
    /// §8.5-Wächter: data\mongo fehlt oder ist leer, obwohl launcher.json eine
    /// Flip-Historie trägt — dann darf mongod nicht starten, sonst legt es
    /// unbemerkt eine leere Datenbank an.
    /// </summary>
    private RestoreResult CheckEmptyDbPathGuard()
    {
        bool dataMissingOrEmpty;
        try
        {
            // An enumeration error counts as empty, but the guard still requires a flip history to
            // trigger.
            dataMissingOrEmpty = !Directory.Exists(_paths.DataMongoDir) ||
                !Directory.EnumerateFileSystemEntries(_paths.DataMongoDir).Any();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            _log($"RestoreEngine: data\\mongo nicht prüfbar ({e.Message}) — wird wie \"leer\" behandelt.");
            dataMissingOrEmpty = true;
        }

        if (!dataMissingOrEmpty)
        {
            return RestoreResult.Nothing;
        }

        // Ohne lesbare Flip-Historie in launcher.json greift der Wächter nicht.
        if (!(AtomicFile.TryReadJson<LauncherState>(_paths.LauncherStateFile, out var state) &&
              state?.LastFlipAt is not null))
        {
            return RestoreResult.Nothing;
        }

        _critical("RestoreEngine: data\\mongo fehlt oder ist leer, obwohl launcher.json eine Flip-Historie ausweist — " +
                  "mongod DARF NICHT starten (§8.5-Wächter), sonst legt es unbemerkt eine leere Datenbank an " +
                  "und die App liefe \"gesund\" ganz ohne Patientendaten.");
        Report(ReportEvents.Degraded, new Dictionary<string, string>
        {
            ["grund"] = "data\\mongo fehlt oder ist leer trotz flip-historie",
        });

        return RestoreResult.DegradedEmptyDbPath;
    }

    private void ReportRolledBack(bool everHealthy, bool restored)
    {
        Report(ReportEvents.RolledBack, new Dictionary<string, string>
        {
            ["everhealthy"] = everHealthy ? "true" : "false",
            ["restored"] = restored ? "true" : "false",
        });
    }

    private void Report(string @event, Dictionary<string, string> details)
    {
        try
        {
            // Reporting failures are only logged, so they never abort a restore step.
            _reporter.Report(@event, details);
        }
        catch (Exception e)
        {
            _log($"Report '{@event}' fehlgeschlagen: {e.Message}");
        }
    }

    private void DeleteFile(string path)
    {
        try
        {
            FileOps.WithRetries(() =>
            {
                // The existence check is inside the retry, so a retry after a successful delete
                // does not fail.
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }, _log, _delays);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            _critical($"RestoreEngine: Datei '{path}' konnte nicht gelöscht werden: {e.Message}");
        }
    }
}
