using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using Evralin.Runtime.Common.Contracts;
using Evralin.Runtime.Common.Files;
using Evralin.Runtime.Common.Time;
using Evralin.Runtime.Crypto;

namespace Updater;

/// <summary>
/// Lizenzdokument-Abruf im Updater-Takt: ruft das signierte Dokument ab, prüft
/// es (Signatur + Identitätsbindung), legt es atomar ab und hält <c>server.env</c>
/// aktuell. Erreichbar <c>GET /api/license/current</c>;
/// ausgeschlossene Maschine (<c>403</c>) → kein Dokument, kein Sonderpfad; nicht erreichbar
/// oder schlechte Antwort → das über Neustarts persistierte Dokument bleibt die Autorität.
/// </summary>
public sealed class LicenseDocumentSync
{
    private readonly UpdaterPaths _paths;
    private readonly UpdaterOptions _options;
    private readonly LicenseDocumentClient? _client;
    private readonly IActivationIdentity _identity;
    private readonly SignatureKeySet _licenseKeys;
    private readonly Reporting.IReporter _reporter;
    private readonly Action<string> _log;
    private readonly Action<string> _critical;
    private readonly Action<string, string>? _writeServerEnv;
    private readonly IMonotonicClock _clock;
    private readonly Func<DateTimeOffset> _utcNow;

    /// <summary>Zeitpunkt des letzten Versuchs (Monotonuhr-Ticks).</summary>
    private long? _lastAttemptTicks;
    /// <summary>Zeitpunkt der letzten <c>403</c>-Meldung.</summary>
    private long? _lastRejectedReportTicks;
    /// <summary>Zeitpunkt der letzten Ablaufmeldung je Feld.</summary>
    private readonly Dictionary<string, long> _lastExpiringTicks; // key: Feldname
    /// <summary>ETag der zuletzt geladenen Fassung.</summary>
    private string? _etag;
    private bool _hintGiven;
    /// <summary>Zuletzt bekanntes, gültiges Dokument.</summary>
    private LicenseDocument? _current;
    private bool _loaded;
    /// <summary>Letzte Meldung der serverEnv-Spiegelung — identische Warnung nicht wiederholen.</summary>
    private string? _lastServerEnvWarning;

    public LicenseDocumentSync(UpdaterPaths paths, UpdaterOptions options, LicenseDocumentClient? client,
                               IActivationIdentity identity, SignatureKeySet licenseKeys, Reporting.IReporter reporter,
                               Action<string> log, Action<string> critical,
                               IMonotonicClock? clock = null, Func<DateTimeOffset>? utcNow = null,
                               Action<string, string>? writeServerEnv = null)
    {
        _paths = paths;
        _options = options;
        _client = client;
        _identity = identity;
        _licenseKeys = licenseKeys;
        _reporter = reporter;
        _log = log;
        _critical = critical;
        _writeServerEnv = writeServerEnv;
        _clock = clock ?? new TickClock();
        _utcNow = utcNow ?? (() => DateTimeOffset.UtcNow);
        _lastExpiringTicks = new Dictionary<string, long>(StringComparer.Ordinal);
    }

    /// <summary>Getragenes Lizenzdokument (oder <c>null</c>, solange keines vorliegt).</summary>
    public LicenseDocument? Current
    {
        get
        {
            // Any read of Current also triggers the one-time load, even before the first RunIfDue.
            EnsureLoaded();
            return _current;
        }
    }

    /// <summary>
    /// Zyklusaufruf: lädt beim ersten Mal das persistierte Dokument, fragt den Server im
    /// Abfrage-Takt, meldet absehbaren Ablauf.
    /// </summary>
    public void RunIfDue()
    {
        try
        {
            EnsureLoaded();

            if (IsDue())
            {
                Fetch();
                // Nach dem Abruf das serverEnv-Bündel nachziehen.
                if (_current is not null)
                    SyncServerEnv();
            }

            CheckExpiring();
        }
        catch (Exception ex)
        {
            // Fehler dringen nie nach außen; das reguläre Intervall bleibt der Takt.
            _log($"Lizenzdokument: unerwarteter Fehler ({ex.GetType().Name}: {ex.Message}) "
                 + "— nächster Versuch im regulären Takt.");
        }
    }

    private bool IsDue()
    {
        var now = _clock.Ticks;
        // Tick differences are read as milliseconds. The first call is always due. The attempt
        // time is stored before fetching, so a failed fetch also waits a full interval.
        if (_lastAttemptTicks is { } last &&
            TimeSpan.FromMilliseconds(now - last) < _options.LicenseDocumentInterval)
            return false;

        _lastAttemptTicks = now;
        return true;
    }

    private void Fetch()
    {
        var identity = _identity.Read();
        if (_client is null || identity is null)
        {
            if (!_hintGiven)
                _log(_client is null
                    ? "Lizenzdokument: license.serverUrl fehlt in site.json (ältere Installation) — kein Abruf."
                    : "Lizenzdokument: Lizenzschlüssel/MachineGuid nicht in HKLM\\SOFTWARE\\Evralin — kein Abruf.");
            _hintGiven = true;
            return;
        }

        // Blocks synchronously with no cancellation; only the client's own timeout bounds the
        // wait. _etag is never persisted, so after a restart the first request always fetches full
        // content.
        var result = _client.FetchAsync(identity, _etag, CancellationToken.None).GetAwaiter().GetResult();

        // NotModified and Failed need no action here; the client has already logged failures.
        switch (result.Status)
        {
            case LicenseFetchStatus.NewContent:
                {
                    var check = LicenseDocumentValidator.Check(result.Json!, identity.MachineGuid,
                                                               identity.LicenseKey, _licenseKeys, _current);
                    // On rejection _etag stays unchanged, so the next request again gets full
                    // content instead of a 304 for the rejected version.
                    if (!check.Ok)
                    {
                        _critical("Updater: Lizenzdokument verworfen: " + check.Reason
                                  + " — das vorhandene bleibt.");
                        _reporter.Report("degraded", new Dictionary<string, string?>
                        {
                            ["grund"] = "Lizenzdokument verworfen: " + check.Reason
                        });
                        return;
                    }

                    // The file is written before memory and ETag are updated. If the write throws,
                    // RunIfDue logs it and both keep their old values, so the next due cycle
                    // fetches in full.
                    AtomicFile.WriteAllText(_paths.LicenseDocumentFile, result.Json!);
                    _current = check.Document;
                    _etag = result.ETag;
                    _log($"Lizenzdokument erneuert (Dokument gültig bis {check.Document!.DocumentExpiresAt}, "
                         + $"Lizenz {(check.Document.ValidUntil is null ? "unbefristet" : "bis " + check.Document.ValidUntil)}).");
                    break;
                }
            case LicenseFetchStatus.Rejected:
                {
                    var now = _clock.Ticks;
                    // The first rejection is always reported; repeats stay quiet until the rewarn
                    // interval has passed.
                    if (_lastRejectedReportTicks is { } last &&
                        TimeSpan.FromMilliseconds(now - last) < _options.LicenseRejectedRewarnInterval)
                        break;
                    _lastRejectedReportTicks = now;
                    _log("WARNUNG: Lizenzserver lehnt ab: " + result.Reason + " — das vorhandene Lizenzdokument bleibt.");
                    _reporter.Report("degraded", new Dictionary<string, string?>
                    {
                        ["grund"] = "Lizenzserver lehnt ab: " + result.Reason
                    });
                    break;
                }
        }
    }

    /// <summary>
    /// Meldet, was in absehbarer Zeit abläuft — aus dem geprüften Dokument und dem
    /// lokalen Systemdatum. Schwellen aus der Konfiguration.
    /// </summary>
    private void CheckExpiring()
    {
        if (_current is null)
            return;

        var now = _utcNow();
        Warn("validUntil", _current.ValidUntil,
             _options.LicenseValidUntilWarnDays, now);
        Warn("documentExpiresAt", _current.DocumentExpiresAt,
             _options.LicenseDocumentExpiresWarnDays, now);
    }

    /// <summary>Meldet ein einzelnes Ablaufdatum, wenn es innerhalb der Schwelle liegt — mit
    /// je-Feld-Entprellung.</summary>
    private void Warn(string feld, string? wert, int schwelleTage, DateTimeOffset jetzt)
    {
        // A null or unparseable date is skipped silently, so a license without ValidUntil never
        // warns.
        if (wert is null || !LicenseDocumentValidator.TryParseUtc(wert, out var ablauf))
            return;
        var verbleibend = ablauf - jetzt;
        // Dates already past also pass this check, so warnings continue after expiry.
        if (verbleibend > TimeSpan.FromDays(schwelleTage))
            return;

        var now = _clock.Ticks;
        // The debounce is keyed per field, so the two dates rewarn independently.
        if (_lastExpiringTicks.TryGetValue(feld, out var last) &&
            TimeSpan.FromMilliseconds(now - last) < _options.LicenseExpiringRewarnInterval)
            return;
        _lastExpiringTicks[feld] = now;

        // Whole days rounded down and clamped at zero: 2.9 days remaining gives 2, and -1.5 gives
        // 0.
        var tage = Math.Max(0, (int)Math.Floor(verbleibend.TotalDays));
        _log($"WARNUNG: Lizenz läuft aus — {feld} {wert} (noch {tage} Tage).");
        _reporter.Report("license-expiring", new Dictionary<string, string?>
        {
            ["feld"] = feld,
            ["ablauf"] = ablauf.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture),
            ["tage"] = tage.ToString(CultureInfo.InvariantCulture)
        });
    }

    /// <summary>Einmalig beim ersten Zugriff: persistiertes Dokument laden und prüfen.</summary>
    private void EnsureLoaded()
    {
        if (_loaded)
            return;
        // The flag is set before reading, so a failed or invalid load is never retried; only a
        // later fetch can supply a document.
        _loaded = true;

        var raw = AtomicFile.TryReadRawWithRetry(_paths.LicenseDocumentFile);
        if (raw is null)
            return;

        ActivationIdentityValues? identity;
        try
        {
            identity = _identity.Read();
        }
        catch
        {
            // Identität nicht lesbar: wie eine fehlende behandeln (nur Signaturprüfung).
            identity = null;
        }

        // Without an identity only the signature is checked, so the document is accepted without
        // checking its binding to this machine.
        var check = identity is null
            ? LicenseDocumentValidator.CheckSignature(raw, _licenseKeys)
            : LicenseDocumentValidator.Check(raw, identity.MachineGuid, identity.LicenseKey,
                                             _licenseKeys, current: null);

        if (check.Ok)
            _current = check.Document;
        else
            _log("Abgelegtes Lizenzdokument ungültig (" + check.Reason + ") — wird ignoriert; der nächste Abruf ersetzt es.");

        if (_current is not null)
            SyncServerEnv();
    }

    /// <summary>
    /// Zieht die Vorgaben aus dem geprüften Dokument in <c>server.env</c> nach.
    /// Eine Warnung je Zustand einmal melden, nicht je Zyklus wiederholen.
    /// </summary>
    private void SyncServerEnv()
    {
        string? warning = null;
        // Non-warning lines are always logged. A warning is logged only if it differs from the
        // last one seen.
        ServerEnvFile.Sync(_paths, _current, line =>
        {
            if (!line.StartsWith("WARNUNG", StringComparison.Ordinal))
            {
                _log(line);
                return;
            }
            warning = line;
            if (line != _lastServerEnvWarning)
                _log(line);
        }, _writeServerEnv);
        // Only the last warning of this pass is kept. A pass without any warning resets it to
        // null, so a warning that returns later is logged again.
        _lastServerEnvWarning = warning;
    }
}
