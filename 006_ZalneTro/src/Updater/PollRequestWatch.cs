using System.Globalization;
using Evralin.Runtime.Common.Contracts;
using Evralin.Runtime.Common.Files;

namespace Updater;

/// <summary>
/// Schlaf-Intervall des <c>updater --watch</c>: statt blind die volle
/// Durchlaufzeit des Zyklus zu warten, fragt das Warten in kurzen Scheiben, ob eine
/// Sofortprüfung angefordert wurde. Die Datei ist advisory: Prüffrequenz bestimmt
/// allein der Dienst, die Anfrage darf das Warten nur abkürzen.
/// </summary>
public sealed class PollRequestWatch
{
    private UpdaterPaths paths;
    private UpdaterOptions options;
    private Action<string> log;
    private readonly Func<DateTimeOffset> _now;
    private readonly Action<TimeSpan> _sleep;
    private DateTimeOffset _lastTriggeredAt;

    public PollRequestWatch(UpdaterPaths paths, UpdaterOptions options, Action<string> log,
        Func<DateTimeOffset>? now = null, Action<TimeSpan>? sleep = null)
    {
        this.paths = paths;
        this.options = options;
        this.log = log;
        _now = now ?? (() => DateTimeOffset.UtcNow);
        _sleep = sleep ?? Thread.Sleep;
        // MinValue means the first valid request is never throttled.
        _lastTriggeredAt = DateTimeOffset.MinValue;
    }

    /// <summary>
    /// Wartet bis zum Ende des Intervalls <paramref name="delay"/> — weckt früher,
    /// sobald eine gültige, frische Sofortprüfungs-Anfrage vorliegt.
    /// </summary>
    /// <returns><c>true</c>, wenn eine Sofortprüfung angefordert wurde;
    /// <c>false</c>, wenn das Intervall regulär verstrichen ist.</returns>
    public bool Sleep(TimeSpan delay)
    {
        // The deadline is fixed once. Each slice recomputes the remaining time, so sleeps that
        // overrun do not stretch the total wait.
        DateTimeOffset deadline = _now() + delay;
        while (true)
        {
            // The file is checked before the first sleep. A pending request therefore wakes
            // immediately, and a delay ≤ 0 still gets exactly one check.
            if (TryConsumeRequest())
                return true;
            TimeSpan remaining = deadline - _now();
            if (remaining <= TimeSpan.Zero)
                return false;
            // Waits at most one slice and shortens the last one to what remains. With a delay of 5
            // s and a 2 s slice, the sleeps are 2, 2 and 1 s.
            _sleep(remaining < options.PollRequestCheckSlice ? remaining : options.PollRequestCheckSlice);
        }
    }

    /// <summary>
    /// Liegt eine gültige, frische Sofortprüfungs-Anfrage vor? Datei wird in jedem
    /// Fall gelöscht (ungültig/alt/gedrosselt = kein Lauf, aber die Datei bleibt
    /// nicht liegen).
    /// </summary>
    public bool TryConsumeRequest()
    {
        string file = paths.PollRequestFile;
        if (!File.Exists(file))
            return false;
        // The read result is not checked here; a failed read leaves request null, which the check
        // below rejects.
        AtomicFile.TryReadJson<PollRequest>(file, out PollRequest? request);
        // The file is deleted before validation, so an invalid, stale or throttled request is not
        // seen again on every slice.
        TryDelete(file);
        DateTimeOffset now = _now();
        if (request is null || request.SchemaVersion != PollRequest.CurrentSchemaVersion ||
            !DateTimeOffset.TryParse(request.RequestedAt, CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal, out DateTimeOffset requestedAt))
        {
            log("WARNUNG: poll-request.json unlesbar oder unbekannte schemaVersion — ignoriert und gelöscht.");
            return false;
        }
        if (now - requestedAt > options.PollRequestMaxAge)
        {
            log($"poll-request.json von {request.RequestedAt} ist älter als {options.PollRequestMaxAge} — ignoriert und gelöscht.");
            return false;
        }
        // Only accepted triggers update _lastTriggeredAt. A throttled request is dropped, not
        // deferred.
        if (now - _lastTriggeredAt < options.PollRequestMinInterval)
        {
            log($"Sofortprüfung ({request.By}) gedrosselt — zuletzt vor {(now - _lastTriggeredAt).TotalSeconds:F0} s.");
            return false;
        }
        _lastTriggeredAt = now;
        log($"Sofortprüfung angefordert ({request.By}, {request.RequestedAt}) — Zyklus wird vorgezogen.");
        return true;
    }

    /// <summary>
    /// A failed delete is swallowed; the file may then be read again on the next slice.
    /// </summary>
    private static void TryDelete(string file)
    {
        try { File.Delete(file); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}
