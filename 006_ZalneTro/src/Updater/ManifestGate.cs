using System.Text.Json;
using Evralin.Runtime.Common.Contracts;
using Evralin.Runtime.Common.Files;
using Evralin.Runtime.Common.Updates;
using Evralin.Runtime.Common.Versions;
using Evralin.Runtime.Crypto;

namespace Updater;

/// <summary>
/// Annahmeprüfung des Manifests im Updater (§6.1.2, §7.2 Rollback) — Evaluation nach dem Download
/// des Manifests:
/// </summary>
/// <remarks>
/// <list type="number">
/// <item>vorhandene Signatur prüfen (§10.1) — fehlend oder ungültig → <c>reject-and-warn</c>;</item>
/// <item>plausibel-aktuell: gültiges <c>publishedAt</c>, nicht früher als das zuletzt akzeptierte
///   (§6.1.2 Replay-Schutz), sonst <c>reject</c>;</item>
/// <item>Anwendbarkeit: <c>minimumPreviousVersion</c> ≤ aktive Version und <c>mongoMajor</c> unverändert
///   (Invariante 8), sonst <c>reject</c>;</item>
/// <item>nicht blockiert: Cooldown/Versionsüberspringung laut <c>failed-slots.json</c> (§6.1.2);
///   zurückgezogene Versionen (<c>badVersion</c>-Einträge, §7.2) sperren einen Rollback auf sie.</item>
/// </list>
///
/// Ist die Maschine auf eine Version festgelegt, gelten die Regeln des Festlegungspfads (Wechsel-Spec §6.3).
/// </remarks>
public sealed class ManifestGate
{
    /// <summary>
    /// The match must be exact. Both older and newer schema versions are rejected.
    /// </summary>
    public const int KnownSchemaVersion = UpdateManifest.CurrentSchemaVersion;

    /// <summary>Felder, die ein Manifest nicht führen darf (§3.2).</summary>
    private static readonly string[] ForbiddenFields = ["ring", "zipUrl", "archive", "assets", "sha256"];

    private readonly SignatureKeySet _keys;
    private readonly Action<string> _log;

    public ManifestGate(SignatureKeySet keys, Action<string> log)
    {
        _keys = keys;
        _log = log;
    }

    /// <summary>
    /// Prüft ein empfangenes Update-Angebot gegen den Verteilungszustand und die lokale Installationssicht
    /// (§6.1.2, §7.2). <paramref name="failedSlots"/> ist der bestehende Verteilungszustand (<c>null</c> = frisch);
    /// ändert das Angebot die <c>badVersion</c>-Einträge, liegt der neue Stand in
    /// <see cref="GateResult.FailedSlotsUpdate"/>. Mit <paramref name="pin"/> wird der Festlegungspfad geprüft.
    /// </summary>
    /// <returns>Ergebnis der Prüfung. Annehmen liegt nur dann vor, wenn alle Bedingungen erfüllt sind.</returns>
    public GateResult Evaluate(
        UpdateOffer offer,
        LastManifest? last,
        string activeVersion,
        string activeMongoMajor,
        FailedSlots? failedSlots,
        DateTimeOffset now,
        string? activeMinimumPreviousVersion = null,
        PinInfo? pin = null)
    {
        var manifestRaw = offer.ManifestRaw;

        UpdateManifest? manifest;
        try
        {
            // A JSON literal null deserializes to null without an exception, which is handled
            // below.
            manifest = JsonSerializer.Deserialize<UpdateManifest>(manifestRaw, JsonDefaults.Options);
        }
        catch (JsonException ex)
        {
            return Reject($"Manifest ist nicht parsebar: {ex.Message}");
        }

        if (manifest is null)
        {
            return Reject("Manifest ist nicht parsebar (leerer Inhalt).");
        }

        // Schemaversion: eine unbekannte Schemaversion wird verworfen.
        if (manifest.SchemaVersion != KnownSchemaVersion)
        {
            return Reject(
                $"Manifest hat eine unbekannte schemaVersion ({manifest.SchemaVersion}, " +
                $"erwartet {KnownSchemaVersion}).");
        }

        // Signatur der Versionsmetadaten (§10.1): ein Angebot ohne gültige Signatur wird verworfen und gemeldet.
        if (string.IsNullOrEmpty(manifest.KeyId) || string.IsNullOrEmpty(manifest.Signature))
        {
            return RejectAndWarn(
                "Signatur des Manifests fehlt (keyId oder signature nicht gesetzt) — mögliche Manipulation " +
                "oder überfällige Schlüsselrotation (§10.1).");
        }

        // Verified over the raw text as received. A re-serialized manifest would not match the
        // signature.
        if (!_keys.VerifyManifest(manifestRaw, manifest.KeyId, manifest.Signature))
        {
            return RejectAndWarn(
                "Signatur des Manifests ist ungültig — mögliche Manipulation oder überfällige Schlüsselrotation (§10.1).");
        }

        // Verbotene Felder — reject.
        var forbidden = ForbiddenFieldIn(manifestRaw);
        // Only top-level names are checked, so the nested index.sha256 stays allowed.
        if (forbidden is not null)
        {
            return Reject($"Manifest enthält das in Schema {KnownSchemaVersion} verbotene Feld \"{forbidden}\" (Teil-C-Spec §3.2).");
        }

        var index = manifest.Index;
        // The hash must be exactly 64 lowercase hex characters. Uppercase hex is rejected, and a
        // size of 0 is rejected too.
        if (index is null ||
            index.Sha256 is null || index.Sha256.Length != 64 ||
            !index.Sha256.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f') ||
            index.Size <= 0)
        {
            return Reject("Manifest ohne gültigen index-Verweis (sha256 64 Hex klein, size > 0).");
        }

        // The offer's index copy is outside the signature. Any difference from the signed manifest
        // counts as tampering and is warned about.
        if (!string.Equals(offer.Index.Sha256, index.Sha256, StringComparison.Ordinal) ||
            offer.Index.Size != index.Size)
        {
            return RejectAndWarn(
                $"Index-Angabe des Angebots ({offer.Index.Sha256}/{offer.Index.Size} Bytes) weicht vom " +
                $"signierten Manifest ({index.Sha256}/{index.Size} Bytes) ab — Version {manifest.Version} " +
                "wird nicht geladen (Teil-C-Spec §9).");
        }

        if (!EvralinVersion.TryParse(manifest.Version, out var target))
        {
            return Reject($"Version '{manifest.Version}' im Manifest ist keine gültige Version.");
        }

        // Festgelegte Maschinen folgen den Annahmeregeln des Festlegungspfads (Wechsel-Spec §6.3).
        if (pin is not null)
        {
            // The pinned path returns before rollback handling and badVersion bookkeeping. Its
            // results never carry a FailedSlotsUpdate.
            return EvaluatePinned(
                manifest,
                target,
                offer,
                activeVersion,
                activeMongoMajor,
                failedSlots,
                now,
                activeMinimumPreviousVersion,
                pin);
        }

        // Rollback-Besonderheit (§7.2): ein Rollback-Angebot muss die zurückgezogene Version benennen —
        // fehlender/ungültiger badVersion-Wert: reject-and-warn.
        var rollbackAnnouncement = offer.Rollback;
        // This is checked before UpdateBadVersions, so a missing or unparsable badVersion never
        // enters the register.
        if (rollbackAnnouncement && (offer.BadVersion is null || !EvralinVersion.TryParse(offer.BadVersion, out _)))
        {
            return RejectAndWarn(
                $"Rollback auf {manifest.Version} ohne gültige badVersion ('{offer.BadVersion}') — der Lizenzserver " +
                "liefert einen Rollback nie ohne die zurückgezogene Version; Angebot verworfen (Teil-C-Spec §4.4/§7.2).");
        }

        // Zurückgezogene Versionen (badVersion, §7.2) im Fehlpatch-Register nachführen.
        var updatedFailedSlots = UpdateBadVersions(offer, manifest.Version, failedSlots, now);
        // Lookups use the updated state, so a badVersion entry added by this same offer already
        // counts.
        var effectiveFailedSlots = updatedFailedSlots ?? failedSlots;

        if (!DateTimeOffset.TryParse(manifest.PublishedAt, out var publishedAt))
        {
            return Reject($"publishedAt ('{manifest.PublishedAt}') ist kein gültiger Zeitstempel.", updatedFailedSlots);
        }

        if (!EvralinVersion.TryParse(activeVersion, out var active))
        {
            return Reject($"Aktive Version '{activeVersion}' ist keine gültige Version.", updatedFailedSlots);
        }

        if (rollbackAnnouncement)
        {
            // A rollback target must be strictly older than the active version.
            if (target.CompareTo(active) >= 0)
            {
                return Reject(
                    $"Rollback auf {target} verworfen: nicht älter als die aktive Version {active}.",
                    updatedFailedSlots);
            }

            // Eine zurückgezogene Version darf nicht Ziel eines Rollbacks sein (§7.2).
            if (effectiveFailedSlots?.Entries.Any(e => e.IsBadVersion && string.Equals(e.Slot, manifest.Version, StringComparison.Ordinal)) == true)
            {
                return Reject(
                    $"Rollback auf {target} verworfen: diese Version wurde vom Server " +
                    "zurückgezogen (badVersion, Teil-C-Spec §7.2).",
                    updatedFailedSlots);
            }

            // Das Rollback-Ziel muss mit dem minimumPreviousVersion der aktiven Version verträglich sein.
            if (activeMinimumPreviousVersion is null || !EvralinVersion.TryParse(activeMinimumPreviousVersion, out var rollbackMinActive))
            {
                return RejectAndWarn(
                    $"Rollback auf {target} verworfen: minimumPreviousVersion des aktiven " +
                    $"Slots unbekannt ('{activeMinimumPreviousVersion}') — die zurückgezogene Version {active} läuft weiter.",
                    updatedFailedSlots);
            }

            if (target.CompareTo(rollbackMinActive) < 0)
            {
                return RejectAndWarn(
                    $"Rollback auf {target} verworfen: liegt unter minimumPreviousVersion " +
                    $"({rollbackMinActive}) der aktiven Version {active} — die zurückgezogene Version " +
                    "läuft weiter, Eingriff nötig.",
                    updatedFailedSlots);
            }
        }
        else
        {
            // Replay-Schutz (§6.1.2) — im Rollback-Pfad nicht anwendbar (§7.2: ältere Version).
            if (last is not null)
            {
                if (!DateTimeOffset.TryParse(last.PublishedAt, out var lastPublishedAt))
                {
                    return Reject($"last-manifest.json: publishedAt ('{last.PublishedAt}') ist kein gültiger Zeitstempel.", updatedFailedSlots);
                }

                // The comparison is strict, so a manifest with the same publishedAt as the last
                // one passes.
                if (publishedAt < lastPublishedAt)
                {
                    return Reject(
                        $"Manifest verworfen: publishedAt ({manifest.PublishedAt}) ist älter " +
                        $"als das zuletzt akzeptierte Manifest ({last.PublishedAt}) — " +
                        "Replay-Schutz (§6.1.2).",
                        updatedFailedSlots);
                }
            }

            // Outside a rollback, the target must be strictly newer. Offering the active version
            // again is rejected.
            if (target.CompareTo(active) <= 0)
            {
                return Reject($"Zielversion {target} ist nicht neuer als die aktive Version {active} (§9).", updatedFailedSlots);
            }
        }

        // Anwendbarkeit: minimumPreviousVersion ≤ aktive Version.
        if (!EvralinVersion.TryParse(manifest.MinimumPreviousVersion, out var minimumPrevious))
        {
            return Reject(
                $"minimumPreviousVersion '{manifest.MinimumPreviousVersion}' im Manifest ist keine gültige Version.",
                updatedFailedSlots);
        }

        // For example, minimumPreviousVersion 2.0.0 with active 1.9.0 is rejected, while 2.0.0
        // with active 2.0.0 passes.
        if (minimumPrevious.CompareTo(active) > 0)
        {
            return Reject(
                $"minimumPreviousVersion ({minimumPrevious}) ist höher als die aktive Version " +
                $"({active}) — Update nicht anwendbar.",
                updatedFailedSlots);
        }

        // Invariante 8: die Mongo-Major-Version bleibt unverändert.
        if (!string.Equals(manifest.MongoMajor, activeMongoMajor, StringComparison.Ordinal))
        {
            return Reject(
                $"mongoMajor '{manifest.MongoMajor}' des Manifests weicht von der " +
                $"aktiven Mongo-Major-Version '{activeMongoMajor}' ab (Invariante 8).",
                updatedFailedSlots);
        }

        // Cooldown/Überspringung (§6.1.2).
        var failure = effectiveFailedSlots?.Entries.FirstOrDefault(
            e => !e.IsBadVersion && string.Equals(e.Slot, manifest.Version, StringComparison.Ordinal));
        if (failure is not null)
        {
            // On this path, an unreadable failure timestamp rejects the offer. The pinned path
            // instead ignores such an entry.
            if (!DateTimeOffset.TryParse(failure.LastFailureAt, out var lastFailureAt))
            {
                return Reject(
                    $"failed-slots.json: lastFailureAt ('{failure.LastFailureAt}') ist kein gültiger Zeitstempel.",
                    updatedFailedSlots);
            }

            var age = now - lastFailureAt;
            switch (UpdateRetryPolicy.Evaluate(failure.Failures, age))
            {
                case UpdateRetryPolicy.Verdict.RetryAllowed:
                    break;
                case UpdateRetryPolicy.Verdict.Skip:
                    return Reject($"Version {manifest.Version} ist {failure.Failures}x fehlgeschlagen und wird übersprungen, bis der Server eine neuere Version anbietet (§6.1.2).", updatedFailedSlots);
                default:
                    // The remaining time is rounded to whole minutes for the log. This is the only
                    // rejection marked Retryable.
                    var remaining = UpdateRetryPolicy.RetryCooldown - age;
                    return Reject(
                        $"Version {manifest.Version}: Cooldown nach Fehlschlag aktiv, " +
                        $"frühestens in {remaining.TotalMinutes:F0} min wieder versuchen " +
                        "(§6.1.2).",
                        updatedFailedSlots) with
                    {
                        Retryable = true
                    };
            }
        }

        return Accept(manifest, offer.Rollback, updatedFailedSlots);
    }

    /// <summary>Annahmeprüfung des Festlegungspfads (§6.3/§7.1): nur die festgelegte Version wird angenommen,
    /// kein Rollback-Angebot; Gleichstand ist nicht anwendbar (Festlegung schon umgesetzt), rückwärts gilt das
    /// minimumPreviousVersion der aktiven Version, vorwärts das des Manifests.</summary>
    private GateResult EvaluatePinned(
        UpdateManifest manifest,
        EvralinVersion target,
        UpdateOffer offer,
        string activeVersion,
        string activeMongoMajor,
        FailedSlots? failedSlots,
        DateTimeOffset now,
        string? activeMinimumPreviousVersion,
        PinInfo pin)
    {
        string NotApplicable(string why) => $"Festlegung auf {pin.Version} nicht umsetzbar: {why}";

        if (!string.Equals(manifest.Version, pin.Version, StringComparison.Ordinal))
        {
            return Reject(
                $"Angebot {manifest.Version} verworfen: Maschine ist festgelegt auf {pin.Version} " +
                "(Wechsel-Spec §6.3).");
        }

        if (offer.Rollback)
        {
            return Reject($"Angebot {manifest.Version} verworfen: Rollback-Angebot trotz Festlegung auf {pin.Version}.");
        }

        // Only the format is checked. The pinned path makes no comparison with the last accepted
        // manifest.
        if (!DateTimeOffset.TryParse(manifest.PublishedAt, out _))
        {
            return Reject($"publishedAt ('{manifest.PublishedAt}') ist kein gültiger Zeitstempel.");
        }

        if (!EvralinVersion.TryParse(activeVersion, out var active))
        {
            return Reject($"Aktive Version '{activeVersion}' ist keine gültige Version.");
        }

        var comparison = target.CompareTo(active);
        // An already active pinned version is a plain Reject and does not count as
        // PinNotApplicable.
        if (comparison == 0)
        {
            return Reject($"Festlegung auf {pin.Version}: diese Version ist bereits aktiv — nichts zu tun.");
        }

        if (comparison < 0)
        {
            // Rückwärts nur bis zum minimumPreviousVersion der aktiven Version.
            if (activeMinimumPreviousVersion is null || !EvralinVersion.TryParse(activeMinimumPreviousVersion, out var min))
            {
                return PinRejected(NotApplicable($"minimumPreviousVersion des aktiven Slots unbekannt ('{activeMinimumPreviousVersion}') — aktive Version {active} läuft weiter."));
            }

            if (target.CompareTo(min) < 0)
            {
                return PinRejected(NotApplicable($"{target} liegt unter minimumPreviousVersion ({min}) der aktiven Version {active} — aktive Version läuft weiter."));
            }
        }
        else
        {
            // Vorwärts gilt dieselbe minimumPreviousVersion-Regel wie ohne Festlegung.
            if (!EvralinVersion.TryParse(manifest.MinimumPreviousVersion, out var min))
            {
                // An unparsable manifest value is a plain Reject, unlike the applicability
                // failures around it.
                return Reject($"minimumPreviousVersion '{manifest.MinimumPreviousVersion}' im Manifest ist keine gültige Version.");
            }

            if (min.CompareTo(active) > 0)
            {
                return PinRejected(NotApplicable($"minimumPreviousVersion ({min}) ist höher als die aktive Version ({active})."));
            }
        }

        if (!string.Equals(manifest.MongoMajor, activeMongoMajor, StringComparison.Ordinal))
        {
            return PinRejected(NotApplicable($"mongoMajor '{manifest.MongoMajor}' weicht von der aktiven Mongo-Major-Version '{activeMongoMajor}' ab (Invariante 8)."));
        }

        // Cooldown/Überspringung gilt auch auf dem Festlegungspfad (§6.1.2).
        var failure = failedSlots?.Entries.FirstOrDefault(
            e => !e.IsBadVersion && string.Equals(e.Slot, manifest.Version, StringComparison.Ordinal));
        // An entry whose lastFailureAt cannot be parsed is ignored here rather than rejecting the
        // offer.
        if (failure is not null && DateTimeOffset.TryParse(failure.LastFailureAt, out var lastFailureAt))
        {
            var age = now - lastFailureAt;
            switch (UpdateRetryPolicy.Evaluate(failure.Failures, age))
            {
                case UpdateRetryPolicy.Verdict.RetryAllowed:
                    break;
                case UpdateRetryPolicy.Verdict.Skip:
                    return Reject($"Version {manifest.Version} ist {failure.Failures}x fehlgeschlagen und wird übersprungen (§6.1.2).");
                default:
                    var remaining = UpdateRetryPolicy.RetryCooldown - age;
                    return Reject($"Version {manifest.Version}: Cooldown nach Fehlschlag aktiv, frühestens in {remaining.TotalMinutes:F0} min wieder versuchen (§6.1.2).") with { Retryable = true };
            }
        }

        var reason = comparison < 0
            ? $"Festlegung: Rückwärts auf Version {manifest.Version} akzeptiert (veröffentlicht {manifest.PublishedAt})."
            : $"Festlegung: Version {manifest.Version} akzeptiert (veröffentlicht {manifest.PublishedAt}).";
        _log($"Manifest-Annahmeprüfung: {reason}");
        return new GateResult(GateOutcome.Accept, manifest, reason);
    }

    // Nicht umsetzbare Festlegung: verworfen und gemeldet, gekennzeichnet als PinNotApplicable (Wechsel-Spec §11.2).
    private GateResult PinRejected(string reason) =>
        RejectAndWarn(reason) with
        { PinNotApplicable = true };

    /// <summary>
    /// Führt die <c>badVersion</c>-Einträge nach (§7.2): ein Rollback-Angebot sperrt die benannte zurückgezogene
    /// Version; bietet der Server eine gesperrte Version ohne Rollback erneut an, hebt das die Sperre auf.
    /// Gibt den aktualisierten Stand zurück — <c>null</c>, wenn sich nichts geändert hat.
    /// </summary>
    private FailedSlots? UpdateBadVersions(
        UpdateOffer offer,
        string targetVersion,
        FailedSlots? current,
        DateTimeOffset now)
    {
        // The entries are copied so the caller's FailedSlots is never modified.
        var entries = current?.Entries.ToList() ?? new List<FailedSlotEntry>();
        var changed = false;

        if (offer.Rollback)
        {
            if (offer.BadVersion is not null && EvralinVersion.TryParse(offer.BadVersion, out _))
            {
                var bad = offer.BadVersion;
                if (!entries.Any(e => e.IsBadVersion && string.Equals(e.Slot, bad, StringComparison.Ordinal)))
                {
                    // A badVersion entry carries the current time as its timestamp and a failure
                    // count of 0.
                    entries.Add(new FailedSlotEntry(bad, now.ToString("O"), 0, FailedSlotEntry.BadVersionReason));
                    changed = true;
                    _log($"Manifest-Annahmeprüfung: Version {bad} wurde vom Server zurückgezogen — gesperrt (badVersion), bis der Server sie ohne Rollback erneut anbietet.");
                }
            }
        }
        else
        {
            // Ein Angebot ohne Rollback hebt die badVersion-Sperre der angebotenen Version auf.
            if (entries.RemoveAll(e => e.IsBadVersion && string.Equals(e.Slot, targetVersion, StringComparison.Ordinal)) > 0)
            {
                changed = true;
                _log($"Manifest-Annahmeprüfung: Server bietet {targetVersion} wieder ohne Rollback an — badVersion-Sperre aufgehoben.");
            }
        }

        if (!changed)
        {
            return null;
        }

        // Entries are sorted newest first by ordinal comparison of the round-trip strings and
        // capped at MaxEntries. Older entries beyond the cap are dropped, badVersion entries
        // included.
        return new FailedSlots(entries.OrderByDescending(e => e.LastFailureAt, StringComparer.Ordinal).Take(FailedSlots.MaxEntries).ToList());
    }

    /// <summary>
    /// Meldet, ob die Versorgung mit Manifesten stockt: das zuletzt akzeptierte Manifest ist älter als
    /// <paramref name="maxManifestAgeDays"/> Tage oder sein <c>publishedAt</c> ist unlesbar.
    /// Ohne zuletzt akzeptiertes Manifest <c>false</c>.
    /// </summary>
    public static bool IsSupplyStalled(LastManifest? last, int maxManifestAgeDays, DateTimeOffset now)
    {
        if (last is null)
        {
            return false;
        }

        if (!DateTimeOffset.TryParse(last.PublishedAt, out var publishedAt))
        {
            // An unreadable timestamp counts as stalled, not as fresh.
            return true;
        }

        // The comparison is strict: with 30 days, a manifest exactly 30 days old is not yet
        // stalled.
        return now - publishedAt > TimeSpan.FromDays(maxManifestAgeDays);
    }

    /// <summary>
    /// Sucht in der Manifest-JSON nach verbotenen Feldnamen auf oberster Ebene (§3.2); parst das
    /// Dokument, weil Feldnamen im rohen Text auch in Strings vorkommen können.
    /// </summary>
    /// <returns>
    /// <c>null</c> — wenn kein verbotenes Feld vorkommt (oder das Dokument gar kein Objekt ist);
    /// sonst der im Manifest verwendete Originalfeldname (Vergleich ohne Groß-/Kleinschreibung).
    /// </returns>
    private static string? ForbiddenFieldIn(string manifestJson)
    {
        using var document = JsonDocument.Parse(manifestJson);
        if (document.RootElement.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        foreach (var property in document.RootElement.EnumerateObject())
        {
            foreach (var field in ForbiddenFields)
            {
                if (string.Equals(property.Name, field, StringComparison.OrdinalIgnoreCase))
                {
                    // The name is returned in the manifest's own spelling. "SHA256" is therefore
                    // reported as "SHA256".
                    return property.Name;
                }
            }
        }

        return null;
    }

    private GateResult Accept(UpdateManifest manifest, bool rollback, FailedSlots? update)
    {
        var reason = rollback
            ? $"Rollback auf Version {manifest.Version} akzeptiert " +
              $"(veröffentlicht {manifest.PublishedAt})."
            : $"Version {manifest.Version} akzeptiert " +
              $"(veröffentlicht {manifest.PublishedAt}).";

        _log($"Manifest-Annahmeprüfung: {reason}");
        return new GateResult(GateOutcome.Accept, manifest, reason, update);
    }

    private GateResult Reject(string reason, FailedSlots? update = null)
    {
        _log($"Manifest-Annahmeprüfung: verworfen — {reason}");
        return new GateResult(GateOutcome.Reject, null, reason, update);
    }

    private GateResult RejectAndWarn(string reason, FailedSlots? update = null)
    {
        // The log text is the same as for Reject. The two differ only in the Outcome.
        _log($"Manifest-Annahmeprüfung: verworfen — {reason}");
        return new GateResult(GateOutcome.RejectAndWarn, null, reason, update);
    }
}
