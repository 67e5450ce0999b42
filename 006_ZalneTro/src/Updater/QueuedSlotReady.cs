using System.Globalization;
using Evralin.Runtime.Common.Contracts;
using Evralin.Runtime.Common.Files;

namespace Updater;

/// <summary>
/// Bereinigung einer vorgemerkten Slot-Umschaltung (<c>slot-ready.json</c>), wenn das
/// Angebot nicht mehr gilt: 1) Der Lizenzserver bietet die vorgemerkte Version nicht mehr
/// an. 2) Der Lizenzserver hat die vorgemerkte Version als zurückgezogen (<c>badVersion</c>)
/// in <c>failed-slots.json</c> eingestuft. 3) Die Maschine ist auf eine andere Version
/// festgelegt. 4) Der Slot einer lokal vorgemerkten Umschaltung ist nicht mehr vorhanden.
/// 5) Eine lokal vorgemerkte Umschaltung liegt länger als <see cref="LocalMaxAge"/> unbedient.
/// </summary>
public static class QueuedSlotReady
{
    /// <summary>
    /// Wie lange eine lokal vorgemerkte Umschaltung gültig ist: 24 h.
    /// </summary>
    public static readonly TimeSpan LocalMaxAge = TimeSpan.FromHours(24);

    /// <summary>
    /// Der Lizenzserver bietet keine vorgemerkte Version mehr an — die Datei ist damit
    /// gegenstandslos. Eine lokal vorgemerkte Umschaltung wird nur verworfen, wenn sie
    /// ihr Ziel verloren hat oder zu alt ist.
    /// </summary>
    public static bool DiscardOnNoUpdate(UpdaterPaths paths, Action<string> log)
    {
        SlotReady? ready = TryRead(paths);
        if (ready is null) return false;
        // Local entries skip the server-offer logic entirely. They are dropped only for a missing
        // slot or age.
        if (ready.IsLocal)
        {
            return DiscardLocalIfSlotMissing(paths, ready, log);
        }
        return Delete(paths, log,
            $"Lizenzserver bietet Version {ready.Slot} nicht mehr an — vorgemerkte Umschaltung " +
            $"(slot-ready.json) verworfen; ist die Version weiter gültig, wird sie erneut angeboten.");
    }

    /// <summary>
    /// <c>true</c>, wenn die vorgemerkte Version in <c>failed-slots.json</c> als zurückgezogen
    /// (badVersion) geführt und die Datei deshalb verworfen wurde. Entspricht die vorgemerkte
    /// Version <paramref name="pinnedVersion"/>, bleibt sie stehen.
    /// </summary>
    public static bool DiscardIfBadVersion(UpdaterPaths paths, Action<string> log, string? pinnedVersion = null)
    {
        SlotReady? ready = TryRead(paths);
        if (ready is null) return false;
        // Local entries are never matched against failed-slots.json. Only a missing slot or age
        // discards them.
        if (ready.IsLocal)
        {
            return DiscardLocalIfSlotMissing(paths, ready, log);
        }
        // A version equal to the pinned one stays even if it is listed as withdrawn.
        if (string.Equals(ready.Slot, pinnedVersion, StringComparison.Ordinal))
            return false;
        // If failed-slots.json is missing or unreadable, the entry is kept.
        if (!AtomicFile.TryReadJson<FailedSlots>(paths.FailedSlotsFile, out FailedSlots? failed) ||
            failed is null)
            return false;
        // Only badVersion entries for the same slot count; other failure entries leave it in
        // place.
        bool withdrawn = failed.Entries.Any(e => e.IsBadVersion &&
            string.Equals(e.Slot, ready.Slot, StringComparison.Ordinal));
        if (!withdrawn)
            return false;
        return Delete(paths, log,
            $"Version {ready.Slot} wurde vom Lizenzserver zurückgezogen (badVersion) — vorgemerkte " +
            $"Umschaltung (slot-ready.json) verworfen.");
    }

    /// <summary>
    /// Ist die Maschine auf eine andere Version festgelegt als die vorgemerkte, ist die
    /// Umschaltung <b>gegenstandslos</b> und die Datei wird verworfen. Ohne festgelegte
    /// Version, ohne <c>slot-ready.json</c> oder bei einer lokal vorgemerkten Umschaltung
    /// geschieht nichts.
    /// </summary>
    public static bool DiscardIfNotPinned(UpdaterPaths paths, Action<string> log, string? pinnedVersion)
    {
        // Without a pin, the file is not even read.
        if (pinnedVersion is null) return false;
        SlotReady? ready = TryRead(paths);
        // The pin never discards a local entry.
        if (ready is null || ready.IsLocal) return false;
        if (string.Equals(ready.Slot, pinnedVersion, StringComparison.Ordinal))
            return false;
        return Delete(paths, log,
            $"Maschine ist festgelegt auf {pinnedVersion} — vorgemerkte Umschaltung auf {ready.Slot} " +
            $"(slot-ready.json) verworfen.");
    }

    /// <summary>
    /// Ist eine lokal vorgemerkte Umschaltung ausstehend? Eine abgelaufene oder am Slot
    /// fehlende Datei ist <i>nicht</i> ausstehend — sie wird über
    /// <see cref="DiscardLocalIfDead"/> verworfen.
    /// </summary>
    public static bool IsLocalPending(UpdaterPaths paths, Action<string> log, out SlotReady? ready,
        DateTimeOffset? now = null)
    {
        ready = TryRead(paths);
        if (ready?.IsLocal != true) return false;
        // On discard, ready is reset so the caller cannot act on a deleted file.
        if (DiscardLocalIfDead(paths, ready, log, now ?? DateTimeOffset.UtcNow))
        {
            ready = null;
            return false;
        }
        return true;
    }

    /// <summary>
    /// Verwirft eine lokal vorgemerkte Umschaltung, die ihr Ziel verloren hat oder zu alt ist,
    /// gemessen an der aktuellen Zeit.
    /// </summary>
    private static bool DiscardLocalIfSlotMissing(UpdaterPaths paths, SlotReady ready, Action<string> log)
        => DiscardLocalIfDead(paths, ready, log, DateTimeOffset.UtcNow);

    /// <summary>
    /// Verwirft eine lokal vorgemerkte Umschaltung, deren Slot fehlt, deren Zeitpunkt
    /// unlesbar ist oder die seit mehr als <see cref="LocalMaxAge"/> unbedient liegt.
    /// </summary>
    private static bool DiscardLocalIfDead(UpdaterPaths paths, SlotReady ready,
        Action<string> log, DateTimeOffset now)
    {
        // A missing slot is checked first, so it is discarded regardless of age and logged with
        // the slot message.
        if (!Directory.Exists(paths.SlotDir(ready.Slot)))
            return Delete(paths, log,
                $"WARNUNG: lokal vorgemerkte Umschaltung auf {ready.Slot} verworfen — Slot " +
                $"versions\\{ready.Slot} ist nicht mehr vorhanden.");
        // An unparsable ReadyAt counts as expired. The age check is strict: ready at 10:00 UTC and
        // checked at 10:00 UTC the next day (exactly 24 h) is kept, but one second later it is
        // discarded.
        if (!DateTimeOffset.TryParse(ready.ReadyAt, CultureInfo.InvariantCulture,
                DateTimeStyles.RoundtripKind, out DateTimeOffset readyAt)
            || now - readyAt > LocalMaxAge)
            return Delete(paths, log,
                $"WARNUNG: lokal vorgemerkte Umschaltung auf {ready.Slot} seit über 24 h nicht " +
                $"ausgeführt — verworfen; Updates laufen wieder normal.");
        return false;
    }

    /// <summary>
    /// A missing or unreadable file is treated as nothing queued.
    /// </summary>
    private static SlotReady? TryRead(UpdaterPaths paths)
        => AtomicFile.TryReadJson<SlotReady>(paths.SlotReadyFile, out SlotReady? ready) ? ready : null;

    /// <summary>
    /// <c>true</c>, wenn die Datei gelöscht wurde; bei einem Fehler wird gewarnt und der
    /// nächste Zyklus versucht es erneut.
    /// </summary>
    private static bool Delete(UpdaterPaths paths, Action<string> log, string message)
    {
        try
        {
            // File.Delete does not throw for an absent file, so a file already gone still returns
            // true.
            File.Delete(paths.SlotReadyFile);
            log(message);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            log($"WARNUNG: slot-ready.json konnte nicht verworfen werden ({ex.Message}) — nächster Zyklus versucht erneut.");
            return false;
        }
    }
}
