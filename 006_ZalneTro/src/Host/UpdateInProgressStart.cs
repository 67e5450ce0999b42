using System.IO;
using Evralin.Runtime.Common.Contracts;
using Evralin.Runtime.Common.Files;

namespace Host;

/// <summary>
/// Host-start handling of the updater's pending-switch marker
/// update-in-progress.json. A marker for another slot than the one the host
/// is starting with is stale (e.g. after a rollback, or from a switch that
/// never started) and is deleted.
/// </summary>
public static class UpdateInProgressStart
{
    /// <summary>Returns the pending marker for the slot being started, or null.</summary>
    public static UpdateInProgress? ReadPendingOrPurgeStale(string file, string slotName,
                                                            Action<string> log)
    {
        // A missing or unparseable marker yields null and nothing is deleted.
        if (!AtomicFile.TryReadJson<UpdateInProgress>(file, out var marker) || marker is null)
            return null;
        // Slot names are compared ordinally and case-sensitively.
        if (marker.ToSlot == slotName) return marker;

        // If deleting fails, the stale marker stays and is looked at again on the next start.
        try
        {
            File.Delete(file);
            log($"Host: update-in-progress.json ({marker.FromSlot} → {marker.ToSlot}) ist veraltet — der Zielslot " +
                $"ist nicht der laufende ({slotName}, Rollback oder nie gestartet); Datei gelöscht (§6.3.6).");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            log($"Host: veraltete update-in-progress.json ({marker.FromSlot} → {marker.ToSlot}) konnte nicht " +
                $"gelöscht werden: {ex.Message}");
        }
        return null;
    }
}
