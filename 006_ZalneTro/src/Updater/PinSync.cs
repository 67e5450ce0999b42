using System.Text.Json;
using Evralin.Runtime.Common.Contracts;
using Evralin.Runtime.Common.Files;

namespace Updater;

/// <summary>
/// Versand offener Festlegungsanträge zum Server + Serverstand-Spiegel auf die Maschine + Anzeige-Ableitung
/// (§13.B.2, §13.D). Alle Pfad-Parameter sind <see cref="UpdaterPaths"/>; alle Zugriffe auf den Antrag
/// über <see cref="AtomicFile"/> (§13.D.3).
/// </summary>
public static class PinSync
{
    /// <summary>Schickt einen lokal vorliegenden Antrag einmalig an den Server.</summary>
    /// <param name="hostname">Rechnername für das Festlegungsprotokoll des Servers; null ⇒ der eigene Rechnername.</param>
    public static void SendPending(UpdaterPaths paths, PinClient client, Reporting.IReporter reports, Action<string> log, string? hostname = null)
        => SendPending(paths, client, reports, log, hostname, afterSend: null);

    /// <summary>
    /// Wie <see cref="SendPending(UpdaterPaths,PinClient,Reporting.IReporter,Action{string},string?)"/>;
    /// <paramref name="afterSend"/> wird nach jedem Versand aufgerufen, gleich mit welchem Ergebnis.
    /// </summary>
    internal static void SendPending(UpdaterPaths paths, PinClient client, Reporting.IReporter reports, Action<string> log,
        string? hostname, Action? afterSend)
    {
        // Nothing escapes this method; every failure is logged and the next cycle tries again.
        try
        {
            if (!TryReadRequest(paths, log, out var req) || req is null) return;

            // Blocks synchronously with no cancellation; only the client's ManifestTimeout bounds
            // the wait.
            var outcome = client.SendAsync(req, hostname ?? Environment.MachineName, CancellationToken.None)
                .GetAwaiter().GetResult();
            // Runs only after SendAsync has returned, not when no valid request was read or when
            // the send threw.
            afterSend?.Invoke();
            switch (outcome.Outcome)
            {
                case PinSendOutcome.Applied:
                    // Order matters: the file is deleted only if it still holds the sent request,
                    // a newer follow-up is then rebased onto the new Seq, and only after that is
                    // the mirror written.
                    DeleteRequestIfSame(paths, req.RequestId, log);
                    // Applied always carries a State, so the null-forgiving access is safe here.
                    RebaseFollowUp(paths, req, outcome.State!.Seq, log);
                    Mirror(paths, outcome.State, log);
                    log($"Festlegungsantrag ({Describe(req)}) vom Lizenzserver übernommen (Stand Nr. {outcome.State.Seq}).");
                    break;
                case PinSendOutcome.Superseded:
                    // Ein anderer Stand ist bereits da (Serverseite per 409): der Antrag ist überholt.
                    DeleteRequestIfSame(paths, req.RequestId, log);
                    Mirror(paths, outcome.State!, log);
                    log($"Antrag überholt (Server-Stand Nr. {outcome.State!.Seq}) — Festlegungsantrag ({Describe(req)}) "
                        + "verworfen, Serverstand übernommen.");
                    break;
                case PinSendOutcome.Rejected:
                    DeleteRequestIfSame(paths, req.RequestId, log);
                    log($"WARNUNG: Lizenzserver lehnt den Festlegungsantrag ({Describe(req)}) ab: {outcome.Reason}.");
                    // For a release Version is null, so the report carries an empty version.
                    reports.Report(ReportEvents.PinNotApplicable, new Dictionary<string, string>
                    {
                        ["version"] = req.Version ?? "",
                        ["grund"] = outcome.Reason ?? "ohne Begründung",
                    });
                    break;
                // Failed: Antrag bleibt liegen, vollständiger Lauf mit nächstem Zyklus (§10.4).
                case PinSendOutcome.Failed:
                    // The request file is kept untouched.
                    break;
            }
        }
        catch (Exception ex)
        {
            SafeLog(log, $"WARNUNG: Festlegungsantrag: unerwarteter Fehler ({ex.GetType().Name}: {ex.Message}) — "
                + "nächster Zyklus versucht erneut.");
        }
    }

    /// <summary>Schreibt den Serverstand; nur bei tatsächlichem Inhaltswechsel — sonst UpdatedUtc-Geflatter (§13.B.2).</summary>
    public static void Mirror(UpdaterPaths paths, PinState fromServer, Action<string> log)
    {
        if (fromServer is null) return;
        try
        {
            var current = ReadMirror(paths);
            // Die Meldemarke bleibt nur, solange sie zur Festlegung des neuen Stands passt.
            var carried = current?.NotApplicableReported;
            // The marker survives only if the new state has a pin and the marker equals its key.
            // Example: marker "2.1@7", new state pin 2.1 at Seq 8 gives "2.1@8", so the marker is
            // dropped and the next not-applicable case is reported again.
            var carry = carried is not null && fromServer.Pin is { } carriedPin && carried == Key(carriedPin.Version, fromServer.Seq)
                ? carried : null;
            var next = fromServer with { NotApplicableReported = carry };
            // Only Seq, Pin, RingVersion and the marker are compared; other fields alone never
            // cause a write.
            if (current is not null && SameContent(current, next)) return;
            AtomicFile.WriteJson(paths.PinStateFile, next);
            // The first mirror, with no previous file, always logs.
            if (current?.Seq != next.Seq)
            {
                SafeLog(log, $"Festlegung (Stand Nr. {next.Seq}): "
                    + (next.Pin is { } p
                        ? $"festgelegt auf {p.Version} durch {p.SetBy}{(p.ExpiresAt is not null ? " bis " + p.ExpiresAt : "")}{(p.Immediate ? ", sofort umschalten" : "")}."
                        : "keine — die Maschine folgt dem Ring" + (next.RingVersion is not null ? $" ({next.RingVersion})." : ".")));
            }
        }
        catch (Exception ex)
        {
            SafeLog(log, $"WARNUNG: pin.json konnte nicht geschrieben werden ({ex.GetType().Name}: {ex.Message}).");
        }
    }

    /// <summary>
    /// Wirksame Festlegung lokal: offener Antrag vor Vollzug (im Besitz des Updaters — eigenes
    /// Invalidieren, §13.B.3), sonst der zuletzt vom Server gespiegelte Stand. Antrag-„release" ⇒ Ringlauf.
    /// </summary>
    public static PinInfo? Effective(UpdaterPaths paths)
    {
        if (AtomicFile.TryReadJson<PinRequest>(paths.PinRequestFile, out var request) && request is not null)
        {
            // An open release means the ring version applies, even if the mirror still holds a
            // pin.
            if (request.Action == PinRequest.Release) return null;
            if (request.Action == PinRequest.Pin && !string.IsNullOrEmpty(request.Version))
                return new PinInfo(request.Version, "lokal", "vor Ort (Antrag offen)", request.Reason,
                    request.CreatedAt, request.ExpiresAt, request.Immediate, null, null);
        }
        // An open request with any other action, or a pin without a version, falls through to the
        // mirror.
        return ReadMirror(paths)?.Pin;
    }

    /// <summary>
    /// Meldet „nicht umsetzbar" einmal je Festlegung (Version+Serverstand, vermerkt in
    /// <see cref="UpdaterPaths.PinStateFile"/>). Liegt ein offener Antrag vor oder passt die gespiegelte
    /// Festlegung nicht zur Version, wird nichts gemeldet.
    /// Rückgabe: hat dieser Aufruf neu gemeldet (für Protokoll/Tray).
    /// </summary>
    public static bool ReportNotApplicable(UpdaterPaths paths, PinInfo pin, string reason, Reporting.IReporter reports, Action<string> log)
    {
        try
        {
            // Ein offener Antrag liegt noch nicht im Serverstand.
            if (HasOpenRequest(paths)) return false;

            var mirror = ReadMirror(paths);

            // Nur für die gespiegelte Festlegung derselben Version.
            if (mirror?.Pin is not { } mirrored || !string.Equals(mirrored.Version, pin.Version, StringComparison.Ordinal))
                return false;

            // Example: version "2.1" at server Seq 7 gives "2.1@7".
            var key = Key(pin.Version, mirror!.Seq);
            if (mirror.NotApplicableReported == key) return false;

            reports.Report(ReportEvents.PinNotApplicable, new Dictionary<string, string>
            {
                ["version"] = pin.Version,
                ["grund"] = reason,
            });
            // The marker is written after the report; if this write throws, the call returns false
            // and the next call reports again.
            AtomicFile.WriteJson(paths.PinStateFile, mirror with { NotApplicableReported = key });
            SafeLog(log, $"WARNUNG: {reason} (gemeldet, einmal je Festlegung).");
            return true;
        }
        catch (Exception ex)
        {
            SafeLog(log, $"WARNUNG: Meldung festlegung-nicht-umsetzbar fehlgeschlagen ({ex.GetType().Name}: {ex.Message}).");
            return false;
        }
    }

    /// <summary>Ein offener Festlegungsantrag liegt vor.</summary>
    public static bool HasOpenRequest(UpdaterPaths paths)
        => AtomicFile.TryReadJson<PinRequest>(paths.PinRequestFile, out var request) && request is not null;

    /// <summary>Liest die Serverstand-Spiegelung; fehlt die Datei, <c>null</c>.</summary>
    public static PinState? ReadMirror(UpdaterPaths paths)
    {
        return AtomicFile.TryReadJson<PinState>(paths.PinStateFile, out var state) ? state : null;
    }

    /// <summary>Festlegungs-Schlüssel Version+Serverstand (Entprellung der Meldung „nicht umsetzbar“).</summary>
    public static string Key(string version, int seq) => $"{version}@{seq}";

    private static bool SameContent(PinState a, PinState b)
        => a.Seq == b.Seq && a.Pin == b.Pin && a.RingVersion == b.RingVersion && a.NotApplicableReported == b.NotApplicableReported;

    private static string Describe(PinRequest req) => req.Action == PinRequest.Pin ? $"festlegen auf {req.Version}" : "aufheben";

    private static bool TryReadRequest(UpdaterPaths paths, Action<string> log, out PinRequest? req)
    {
        req = null;
        var raw = AtomicFile.TryReadRawWithRetry(paths.PinRequestFile);
        // A missing or unreadable file returns false without deleting anything.
        if (raw is null) return false;
        // Only JsonException is handled here; any other exception goes to the catch in
        // SendPending.
        try { req = JsonSerializer.Deserialize<PinRequest>(raw, JsonDefaults.Options); }
        catch (JsonException) { req = null; }
        // Valid means a non-empty RequestId plus either a release, or a pin with a version;
        // anything else is deleted and never retried.
        if (req is { RequestId.Length: > 0 } && (req.Action == PinRequest.Release || (req.Action == PinRequest.Pin && !string.IsNullOrEmpty(req.Version))))
            return true;

        req = null;
        SafeLog(log, "WARNUNG: state\\pin-request.json ist unlesbar oder unvollständig — Antrag verworfen.");
        TryDelete(paths.PinRequestFile, log);
        return false;
    }

    /// <summary>Löscht den Antrag nur solange er noch derselbe ist.</summary>
    private static void DeleteRequestIfSame(UpdaterPaths paths, string requestId, Action<string> log)
    {
        // The file is kept only if it can be read and holds a different RequestId; a missing or
        // unreadable file is deleted as well.
        if (AtomicFile.TryReadJson<PinRequest>(paths.PinRequestFile, out var current) && current is not null
            && !string.Equals(current.RequestId, requestId, StringComparison.Ordinal))
        {
            SafeLog(log, "Neuer Festlegungsantrag liegt vor — wird im nächsten Zyklus gesendet.");
            return;
        }
        TryDelete(paths.PinRequestFile, log);
    }

    /// <summary>
    /// Zieht das BasedOnSeq eines inzwischen neu abgelegten Folgeantrags, der auf demselben Stand wie der eben
    /// übernommene Antrag aufbaute, auf den neuen Serverstand nach — nur solange die Datei beim erneuten Lesen
    /// unverändert ist.
    /// </summary>
    private static void RebaseFollowUp(UpdaterPaths paths, PinRequest sent, int newSeq, Action<string> log)
    {
        // Rebase only a different request that was based on the same Seq as the sent one and is
        // not already on newSeq. Example: sent on 5, server answers 6, follow-up on 5 is rewritten
        // to 6.
        if (!AtomicFile.TryReadJson<PinRequest>(paths.PinRequestFile, out var current) || current is null
            || string.Equals(current.RequestId, sent.RequestId, StringComparison.Ordinal)
            || current.BasedOnSeq != sent.BasedOnSeq || current.BasedOnSeq == newSeq) return;
        PinRequest? latest;
        // The second read, compared by record equality, narrows the window in which a request
        // written in between would be overwritten.
        if (!AtomicFile.TryReadJson<PinRequest>(paths.PinRequestFile, out latest) || latest != current) return;
        AtomicFile.WriteJson(paths.PinRequestFile, current with { BasedOnSeq = newSeq });
        SafeLog(log, $"Neuer Festlegungsantrag ({Describe(current)}) baut jetzt auf Stand Nr. {newSeq} auf.");
    }

    private static void TryDelete(string file, Action<string> log)
    {
        // File.Delete on a missing file does not throw, so repeated deletes are harmless.
        try { File.Delete(file); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { SafeLog(log, $"WARNUNG: {Path.GetFileName(file)} konnte nicht gelöscht werden ({ex.Message})."); }
    }

    private static void SafeLog(Action<string> log, string message)
    {
        // The bare catch also swallows failures of the log delegate itself.
        try { log(message); } catch { /* Protokollieren darf den Dienst nie tragen */ }
    }
}
