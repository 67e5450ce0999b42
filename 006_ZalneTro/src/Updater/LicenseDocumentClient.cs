/*
 * Fetches the current license document from the license server with a conditional GET and maps the
 * outcome onto four statuses. The constructor builds the endpoint URL once and records whether it
 * passes the HTTPS-or-loopback policy. It also configures an HttpClient that does not follow
 * redirects and uses the manifest timeout. FetchAsync adds the caller's identity and the previous
 * ETag, then returns the body and new ETag, "not modified", a rejection reason, or a failure. It
 * never throws, and it does not validate the returned JSON.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Evralin.Runtime.Common.Net;

namespace Updater;

/// <summary>
/// Ergebnis eines Lizenzdokument-Abrufs.
/// </summary>
public enum LicenseFetchStatus
{
    /// <summary>Server hat ein frisches Dokument geliefert (<c>200</c>) — wird geprüft und abgelegt.</summary>
    NewContent,
    /// <summary>Inhalt unverändert (<c>304</c>) — nichts zu tun.</summary>
    NotModified,
    /// <summary>Server hat die Identität abgelehnt (<c>403</c>) — kein Sonderpfad.</summary>
    Rejected,
    /// <summary>Nicht erreichbar oder anderer Fehler — nächster Taktschlag.</summary>
    Failed
}

/// <summary>
/// Json and ETag are set only for NewContent, Reason only for Rejected; all other statuses carry
/// nulls.
/// </summary>
public sealed record LicenseFetchResult(LicenseFetchStatus Status, string? Json, string? ETag, string? Reason);

/// <summary>
/// HTTP-Client für <c>GET /api/license/current</c>: liefert das signierte
/// Lizenzdokument oder meldet, dass der Inhalt unverändert ist (304). Nur HTTPS;
/// http ist allein für Loopback erlaubt.
/// </summary>
public sealed class LicenseDocumentClient : IDisposable
{
    private readonly HttpClient _http;
    private readonly string _url;
    private readonly bool _httpAllowed;
    private readonly Action<string> _log;

    public LicenseDocumentClient(string serverUrl, UpdaterOptions options, Action<string> log)
    {
        _log = log;
        _url = serverUrl.TrimEnd('/') + "/api/license/current";
        // Checked once here; FetchAsync then refuses without sending any request.
        _httpAllowed = HttpsPolicy.IsHttpsOrLoopback(_url);
        // With redirects disabled, a 3xx other than 304 is not followed and ends as Failed at the
        // IsSuccessStatusCode check.
        _http = new HttpClient(new SocketsHttpHandler { AllowAutoRedirect = false })
        {
            Timeout = options.ManifestTimeout
        };
    }

    public async Task<LicenseFetchResult> FetchAsync(ActivationIdentityValues identity, string? etag,
                                                     CancellationToken ct)
    {
        if (!_httpAllowed)
        {
            _log($"Lizenzdokument-Abruf verweigert ({_url}): nur HTTPS erlaubt (außer Loopback).");
            return new LicenseFetchResult(LicenseFetchStatus.Failed, null, null, null);
        }

        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, _url);
            identity.ApplyTo(request);
            // An empty or null ETag sends an unconditional request, so the server must answer with
            // full content.
            if (!string.IsNullOrEmpty(etag))
                request.Headers.TryAddWithoutValidation("If-None-Match", etag);

            using var response = await _http.SendAsync(request, ct).ConfigureAwait(false);
            // 304 and 403 are tested before IsSuccessStatusCode because both are non-success codes
            // and would otherwise fall into Failed.
            if (response.StatusCode == HttpStatusCode.NotModified)
                return new LicenseFetchResult(LicenseFetchStatus.NotModified, null, null, null);
            if (response.StatusCode == HttpStatusCode.Forbidden)
            {
                var body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
                return new LicenseFetchResult(LicenseFetchStatus.Rejected, null, null, ReasonOf(body));
            }
            if (!response.IsSuccessStatusCode)
            {
                _log($"Lizenzdokument-Abruf fehlgeschlagen ({_url}): Status {(int)response.StatusCode}.");
                return new LicenseFetchResult(LicenseFetchStatus.Failed, null, null, null);
            }

            var json = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            // The ETag is null when the response has no ETag header; Tag keeps the surrounding
            // quotes, ready to be sent back as If-None-Match.
            return new LicenseFetchResult(LicenseFetchStatus.NewContent, json, response.Headers.ETag?.Tag, null);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException
                                        or System.Net.Sockets.SocketException or System.IO.IOException)
        {
            _log($"Lizenzserver nicht erreichbar ({_url}): {ex.Message}.");
            return new LicenseFetchResult(LicenseFetchStatus.Failed, null, null, null);
        }
        catch (Exception ex)
        {
            _log($"Lizenzdokument-Abruf unerwartet fehlgeschlagen ({_url}): {ex.GetType().Name}: {ex.Message}.");
            return new LicenseFetchResult(LicenseFetchStatus.Failed, null, null, null);
        }
    }

    /// <summary>
    /// Unparseable JSON, including an empty body, and a missing or non-string "reason" property all
    /// produce the same fallback text.
    /// </summary>
    private static string ReasonOf(string body)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            return doc.RootElement.TryGetProperty("reason", out var r) && r.ValueKind == JsonValueKind.String
                ? r.GetString() ?? "ohne Begründung"
                : "ohne Begründung";
        }
        catch (JsonException) { return "ohne Begründung"; }
    }

    /// <summary>
    /// Disposing the client also disposes the handler created in the constructor.
    /// </summary>
    public void Dispose() => _http.Dispose();
}
