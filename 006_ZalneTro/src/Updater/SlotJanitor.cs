using System.Text.Json;
using Evralin.Runtime.Common.Contracts;
using Evralin.Runtime.Common.Files;

namespace Updater;

/// <summary>
/// Aufraeumen unter <c>versions\</c>: loescht jedes Verzeichnis, das nicht auf der Positivliste steht
/// (aktiver Slot, vorheriger Slot, ggf. ein gerade angelegter, noch unvalidierter Slot). Ein junger
/// <c>.partial</c>-Ordner bleibt innerhalb der Schonfrist stehen.
///
/// Geloescht wird je Verzeichnis mit <see cref="FileOps.WithRetries"/>; eine blockierte Loeschung wird
/// uebersprungen und haelt die uebrigen nicht auf.
/// </summary>
public sealed class SlotJanitor
{
    private readonly UpdaterPaths _paths;
    private readonly UpdaterOptions _options;
    private readonly Action<string> _log;

    public SlotJanitor(UpdaterPaths paths, UpdaterOptions options, Action<string> log)
    {
        _paths = paths;
        _options = options;
        _log = log;
    }

    /// <param name="protectedSlot">
    /// ein gerade angelegtes, noch unvalidiertes Ziel (validate-before-point), das nur am Rand dieses Laufs existiert.
    /// </param>
    public void CleanUp(string? protectedSlot)
    {
        // If versions\ is missing, the janitor only logs and returns without creating it.
        if (!Directory.Exists(_paths.VersionsDir))
        {
            _log($"SlotJanitor: '{_paths.VersionsDir}' existiert nicht — nichts aufzuräumen.");
            return;
        }

        // The result is ignored on purpose. An unreadable launcher.json simply leaves state null,
        // and the junction alone has to supply the active slot.
        AtomicFile.TryReadJson<LauncherState>(_paths.LauncherStateFile, out LauncherState? state);
        // The junction target wins over launcher.json.activeSlot. The file is only consulted when
        // the junction cannot be resolved.
        string? protect = ResolveJunctionTarget()
                          ?? (state?.ActiveSlot is { } activeSlot ? Path.GetFullPath(_paths.SlotDir(activeSlot)) : null);
        if (protect is null)
        {
            _log("SlotJanitor: WARNUNG — weder die current-Junction noch launcher.json.activeSlot sind auflösbar bzw. vorhanden; räume NICHTS unter versions\\ auf (Invariante 3: lieber Platz liegen lassen als versehentlich einen gebrauchten Slot löschen).");
            return;
        }

        // All entries are full paths compared case-insensitively, so a spelling or casing
        // difference between junction target and slot name cannot drop a slot from protection.
        var protectedSlots = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { protect };
        if (state?.PreviousSlot is { } previous)
            protectedSlots.Add(Path.GetFullPath(_paths.SlotDir(previous)));
        if (protectedSlot is not null)
            protectedSlots.Add(Path.GetFullPath(_paths.SlotDir(protectedSlot)));

        // Only directories are considered; plain files under versions\ are never touched.
        foreach (string dir in Directory.GetDirectories(_paths.VersionsDir))
        {
            // Protection is checked against the normalized path. Deletion uses the path as
            // enumerated.
            string full = Path.GetFullPath(dir);
            if (protectedSlots.Contains(full))
                continue;

            // `.partial`-Schonfrist: ein `.partial` mit juengerer letzter Aenderung als die Schonfrist schuetzt
            // eine gleichzeitige, noch laufende Sitzung; ein alter `.partial` wird weggeraeumt.
            bool isStalePartial = full.EndsWith(".partial", StringComparison.OrdinalIgnoreCase)
                && DateTime.Now - Directory.GetLastWriteTime(full) >= _options.PartialProtectionAge;
            // A young .partial stays. A stale one falls through to deletion like any other
            // unlisted directory.
            if (full.EndsWith(".partial", StringComparison.OrdinalIgnoreCase) && !isStalePartial)
                continue;

            try
            {
                // Each directory gets its own retries and error handling, so one locked slot
                // cannot stop the remaining deletions.
                FileOps.WithRetries(() => Directory.Delete(dir, recursive: true), _log);
                _log($"SlotJanitor: '{dir}' gelöscht (nicht auf der Positivliste, §6.1.7).");
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Eine weiterhin gesperrte Datei verzoegert das Aufraeumen bis zum naechsten Zyklus und bricht
                // den Pass nicht ab.
                _log($"SlotJanitor: '{dir}' konnte nicht gelöscht werden ({ex.Message}) — übersprungen, blockiert die übrigen Aufräumarbeiten nicht (§8.9), nächster Zyklus versucht erneut.");
            }
        }
    }

    /// <summary>
    /// Endgueltiges Ziel der current-Junction als voller Pfad, oder <c>null</c>. Ist die Junction nicht
    /// auflösbar, wird der Rueckfall auf <c>launcher.json.activeSlot</c> im Log benannt.
    /// </summary>
    private string? ResolveJunctionTarget()
    {
        try
        {
            // With returnFinalTarget the whole link chain is followed, and a directory that is not
            // a link yields null.
            FileSystemInfo? target = Directory.ResolveLinkTarget(_paths.CurrentJunction, returnFinalTarget: true);
            return target is null ? null : Path.GetFullPath(target.FullName);
        }
        catch (Exception ex)
        {
            _log($"SlotJanitor: current-Junction '{_paths.CurrentJunction}' nicht auflösbar "
                 + $"({ex.GetType().Name}: {ex.Message}) — Fallback auf launcher.json.activeSlot.");
            return null;
        }
    }
}
