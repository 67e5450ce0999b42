using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading;
using Evralin.Runtime.Common.Contracts;
using Evralin.Runtime.Common.Files;
using Evralin.Runtime.Common.Net;

namespace Updater;

/// <summary>
/// Ergebnis eines Manifest-Abrufs.
/// </summary>
public enum ManifestFetchStatus
{
    /// <summary>Manifest geladen und geprüft.</summary>
    Success,
    /// <summary>Kein neuer Stand (HTTP 304) — der zwischengespeicherte Stand bleibt.</summary>
    NotModified,
    /// <summary>Lizenzserver nicht erreichbar oder HTTP-Fehler — kein Abbruch, nächster Takt.</summary>
    Unreachable,
    /// <summary>Keiner der vorhandenen Schlüssel hat die Signatur bestätigt.</summary>
    SignatureFailed,
    /// <summary>Manifest nicht auflösbar (404, leere Antwort oder ungültiges JSON).</summary>
    Unresolvable,
    /// <summary>TLS des Lizenzserverpfads zurückgewiesen.</summary>
    TlsRejected,
    /// <summary>Manifest wegen Lizenzsperre abgewiesen.</summary>
    RevocationDenied
}

public sealed record ManifestFetchResult(ManifestFetchStatus Status, UpdateOffer? Offer,
                                         PinState? Pin = null)
{
    /// <summary>Mit der Manifestantwort übermittelter Festlegungsstand; <c>null</c> =
    /// die Antwort trägt hier nichts.</summary>
    public PinState? Pin { get; init; } = Pin;
}

/// <summary>
/// HTTP-Client für <c>GET /api/update/manifest</c>: hält den ETag der zuletzt geladenen
/// Fassung; nur HTTPS, http allein für Loopback.
/// </summary>
public sealed class ManifestClient : IDisposable
{
    /// <summary>Obergrenze der akzeptierten Manifest-Antwort.</summary>
    private const int MaxAnswerBytes = 1024 * 1024;

    private readonly HttpClient _http;
    private readonly string _url;
    private readonly bool _httpAllowed;
    private readonly IActivationIdentity _identity;
    private readonly Action<string> _log;

    /// <summary>ETag der zuletzt geladenen Manifest-Fassung.</summary>
    private string? _etag;
    /// <summary>Geltungsbereich, in dem <see cref="_etag"/> gilt.</summary>
    private string? _etagScope;
    /// <summary>Einmaliger Hinweis-Log, wenn die Identität (noch) unvollständig ist.</summary>
    private bool _identityMissingLogged;

    public ManifestClient(string licenseServerUrl, IActivationIdentity identity,
                          UpdaterOptions options, Action<string> log)
    {
        _identity = identity;
        _log = log;
        _url = licenseServerUrl.TrimEnd('/') + "/api/update/manifest";
        _httpAllowed = HttpsPolicy.IsHttpsOrLoopback(_url);
        _http = new HttpClient(new SocketsHttpHandler { AllowAutoRedirect = false })
        {
            Timeout = options.ManifestTimeout,
            MaxResponseContentBufferSize = MaxAnswerBytes
        };
    }

    /// <summary>Verwirft den gehaltenen ETag samt Geltungsbereich.</summary>
    public void ForgetETag()
    {
        _etag = _etagScope = null;
    }

    /// <summary>
    /// Liest die Festlegungsstand-Kopfzeile aus einer Manifest-Antwort.
    /// Fehlende Kopfzeile = älterer Lizenzserver (kein Fehler); unlesbare Kopfzeile = Warnung
    /// im Protokoll, der gespeicherte Stand bleibt unverändert.
    /// </summary>
    private PinState? ReadPinHeader(HttpResponseMessage response)
    {
        if (!response.Headers.TryGetValues(PinWire.HeaderName, out var values))
            return null;

        if (PinWire.TryDecodeHeader(System.Linq.Enumerable.FirstOrDefault(values) ?? "", out var pin, out var decodeError))
            return pin;

        _log($"WARNUNG: Kopfzeile {PinWire.HeaderName} des Lizenzservers ist ungültig ({decodeError}) — "
             + "Festlegungsstand unverändert.");
        return null;
    }

    public void Dispose() => _http.Dispose();
}
