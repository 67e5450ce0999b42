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
    RevocationDenied,
    /// <summary>Kein Update für diese Maschine (HTTP 204).</summary>
    NoUpdate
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
        // The policy is decided once here. Every later fetch then returns TlsRejected without
        // touching the network.
        _httpAllowed = HttpsPolicy.IsHttpsOrLoopback(_url);
        // Redirects are not followed, so a request cannot leave the URL checked above. A 3xx lands
        // in the default branch as Unreachable. Bodies over MaxAnswerBytes (1,048,576) make the
        // read fail, which also ends as Unreachable.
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
    /// Fragt das Angebot ab (<c>?version=&lt;channel&gt;</c>: die aktive Version, für Sprungpakete). Der ETag geht nur
    /// mit, wenn er für denselben <paramref name="channel"/> gilt und <paramref name="knownOffer"/> noch gültige
    /// Links hat — sonst kämen abgelaufene Links nie neu.
    /// </summary>
    public async Task<ManifestFetchResult> FetchAsync(string? channel, UpdateOffer? knownOffer, DateTimeOffset now,
                                                      CancellationToken ct)
    {
        if (!_httpAllowed)
        {
            _log($"Manifest-Abruf verweigert ({_url}): nur HTTPS erlaubt (außer Loopback-Testserver), §10.1.");
            return new ManifestFetchResult(ManifestFetchStatus.TlsRejected, null);
        }

        var identity = _identity.Read();
        if (identity is null)
        {
            if (!_identityMissingLogged)
            {
                _identityMissingLogged = true;
                _log("WARNUNG: Lizenzschlüssel oder MachineGuid fehlen — kein Manifest-Abruf.");
            }
            // A missing identity is reported as Unreachable so the caller simply tries again next
            // cycle. The warning is logged only once per stretch without an identity.
            return new ManifestFetchResult(ManifestFetchStatus.Unreachable, null);
        }
        // Reset so that a later loss of the identity is logged again.
        _identityMissingLogged = false;

        try
        {
            var url = channel is null ? _url : _url + "?version=" + Uri.EscapeDataString(channel);
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            identity.ApplyTo(request);
            // The scope check also matches when both the scope and the channel are null. Without a
            // known offer or with expired links, the full body is requested.
            if (_etag is not null && _etagScope == channel && knownOffer is not null && !knownOffer.LinksExpired(now))
                request.Headers.TryAddWithoutValidation("If-None-Match", _etag);

            using var response = await _http.SendAsync(request, ct).ConfigureAwait(false);
            // Read before the status switch so every status, including 403 and 404, carries the
            // pin state.
            var pin = ReadPinHeader(response);
            switch (response.StatusCode)
            {
                case System.Net.HttpStatusCode.NotModified:
                    return new ManifestFetchResult(ManifestFetchStatus.NotModified, null, pin);
                case System.Net.HttpStatusCode.NoContent:
                    // With no offer for this machine, the ETag is dropped so the next offer comes
                    // in full.
                    ForgetETag();
                    return new ManifestFetchResult(ManifestFetchStatus.NoUpdate, null, pin);
                case System.Net.HttpStatusCode.Forbidden:
                    _log($"Manifest-Abruf vom Lizenzserver abgewiesen ({_url}): Status 403 (Lizenzsperre).");
                    return new ManifestFetchResult(ManifestFetchStatus.RevocationDenied, null, pin);
                case System.Net.HttpStatusCode.OK:
                    break;
                case System.Net.HttpStatusCode.NotFound:
                    _log($"Manifest-Abruf ({_url}): Status 404 — Manifest nicht auflösbar.");
                    ForgetETag();
                    return new ManifestFetchResult(ManifestFetchStatus.Unresolvable, null, pin);
                default:
                    _log($"Manifest-Abruf fehlgeschlagen ({_url}): Status {(int)response.StatusCode}.");
                    return new ManifestFetchResult(ManifestFetchStatus.Unreachable, null, pin);
            }

            var json = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            if (!UpdateOffer.TryParse(json, out var offer, out var error))
            {
                _log($"WARNUNG: Angebot des Lizenzservers verworfen: {error}.");
                ForgetETag();
                return new ManifestFetchResult(ManifestFetchStatus.Unresolvable, null, pin);
            }
            // Stored only after a successful parse. A response without an ETag clears it, so the
            // next request is unconditional.
            _etag = response.Headers.TryGetValues("ETag", out var etags) ? etags.FirstOrDefault() : null;
            _etagScope = channel;
            return new ManifestFetchResult(ManifestFetchStatus.Success, offer, pin);
        }
        catch (HttpRequestException ex) when (ex.InnerException is System.Security.Authentication.AuthenticationException)
        {
            _log($"TLS des Lizenzservers zurückgewiesen ({_url}): {ex.Message}.");
            return new ManifestFetchResult(ManifestFetchStatus.TlsRejected, null);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or OperationCanceledException or System.IO.IOException)
        {
            _log($"Lizenzserver für das Manifest nicht erreichbar ({_url}): {ex.Message}.");
            return new ManifestFetchResult(ManifestFetchStatus.Unreachable, null);
        }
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

        // Only the first header value is decoded. A header that is present but empty goes to the
        // decoder as "".
        if (PinWire.TryDecodeHeader(values.FirstOrDefault() ?? "", out var pin, out var decodeError))
            return pin;

        _log($"WARNUNG: Kopfzeile {PinWire.HeaderName} des Lizenzservers ist ungültig ({decodeError}) — "
             + "Festlegungsstand unverändert.");
        return null;
    }

    public void Dispose() => _http.Dispose();
}
