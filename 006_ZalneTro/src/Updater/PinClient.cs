using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Evralin.Runtime.Common.Contracts;
using Evralin.Runtime.Common.Files;
using Evralin.Runtime.Common.Net;

namespace Updater;

/// <summary>
/// Ergebnis eines Festlegungsantrags-Versands (§15). <c>State</c> ist gesetzt bei
/// <see cref="PinSendOutcome.Applied"/> (der Server hat die Festlegung übernommen) und
/// <see cref="PinSendOutcome.Superseded"/> (der Server hat einen anderen, überholten oder gleichen Stand —
/// seinen Stand (§7.3, §13a), nicht den des Antrags). <c>Reason</c> ist gesetzt bei
/// <see cref="PinSendOutcome.Rejected"/> (der Serverwortlaut, für die Meldung).
/// </summary>
public sealed record PinSendResult(PinSendOutcome Outcome, PinState? State, string? Reason);

public enum PinSendOutcome
{
    Applied,
    Superseded,
    Rejected,
    Failed,
}

/// <summary>
/// Festlegungsantrag-HTTP-Client: sendet <c>POST /api/update/pin</c> mit den Headern
/// <c>X-License-Key</c> + <c>X-Machine-Id</c> und Content-Type application/json.
/// Eigener HttpClient statt ManifestClient — Festlegung ist kontextneutral.
/// </summary>
public sealed class PinClient : IDisposable
{
    /// <summary>Obergrenze für die Antwortgröße (die Serverantwort ist klein; ~2×16 KiB).</summary>
    private const int MaxAnswerBytes = 65536;
    private readonly HttpClient _http;
    private readonly string _url;
    private readonly bool _httpAllowed;
    private readonly IActivationIdentity _identity;
    private readonly Action<string> _log;

    /// <param name="licenseServerUrl">Lizenzserver-URL (ohne abschließenden Schrägstrich).</param>
    public PinClient(string licenseServerUrl, IActivationIdentity identity, UpdaterOptions options, Action<string> log)
    {
        _identity = identity;
        _log = log;
        _url = licenseServerUrl.TrimEnd('/') + "/api/update/pin";
        // The scheme check runs once here; if it fails, every SendAsync call returns Failed
        // without any network access.
        _httpAllowed = HttpsPolicy.IsHttpsOrLoopback(_url);
        // Redirects are not followed, so a 3xx answer reaches the default branch and counts as
        // Failed; the license headers are never re-sent to a redirect target.
        _http = new HttpClient(new SocketsHttpHandler { AllowAutoRedirect = false })
        {
            // An answer larger than MaxAnswerBytes throws while it is buffered, lands in one of
            // the catch blocks and ends as Failed.
            Timeout = options.ManifestTimeout,
            MaxResponseContentBufferSize = MaxAnswerBytes,
        };
    }

    public async Task<PinSendResult> SendAsync(PinRequest req, string hostname, CancellationToken ct)
    {
        if (!_httpAllowed)
        {
            // §10.1: Schlüssel + MachineGuid dürfen nicht im Klartext in Protokoll/Meldung landen.
            _log($"Festlegungsantrag verweigert ({_url}): nur HTTPS erlaubt (außer Loopback-Testserver), §10.1.");
            return Failed();
        }

        var identity = _identity.Read();
        if (identity is null)
        {
            _log("WARNUNG: Lizenzschlüssel oder MachineGuid fehlen — Festlegungsantrag bleibt offen.");
            return Failed();
        }

        // For a release only RequestId, Action, Reason, BasedOnSeq and Hostname go out; the
        // pin-only fields are nulled so WhenWritingNull drops them.
        var isPin = req.Action == PinRequest.Pin;
        var body = new Body(
            RequestId: req.RequestId,
            Action: req.Action,
            Version: isPin ? req.Version : null,
            ExpiresAt: isPin ? req.ExpiresAt : null,
            Reason: req.Reason,
            Immediate: isPin ? req.Immediate : null,
            BasedOnSeq: req.BasedOnSeq,
            Hostname: string.IsNullOrEmpty(hostname) ? null : hostname);

        try
        {
            using var message = new HttpRequestMessage(HttpMethod.Post, _url)
            {
                Content = new StringContent(JsonSerializer.Serialize(body, JsonDefaults.OptionsCompact),
                    Encoding.UTF8, "application/json"),
            };
            identity.ApplyTo(message);

            using var response = await _http.SendAsync(message, ct).ConfigureAwait(false);
            // The body is read before the status switch because the 400 branch needs the server's
            // reason text.
            var json = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            switch (response.StatusCode)
            {
                case HttpStatusCode.OK:
                // A 409 is parsed exactly like a 200; only the outcome differs, and State is then
                // the server's current state.
                case HttpStatusCode.Conflict:
                    // Beide tragen den Serverstand (§7.3, §13a); 409 heißt: der Antrag war überholt — an den
                    // Aufrufer, nicht hier verdreht.
                    if (!PinWire.TryParse(json, out var state, out var error))
                    {
                        _log($"WARNUNG: Antwort auf den Festlegungsantrag ist ungültig ({error}) — Antrag bleibt offen.");
                        return Failed();
                    }
                    return new PinSendResult(
                        response.StatusCode == HttpStatusCode.OK ? PinSendOutcome.Applied : PinSendOutcome.Superseded,
                        state, null);
                // Rejected never carries a State; callers must not dereference it.
                case HttpStatusCode.BadRequest:
                    // Der Server lehnt den Antrag selbst ab: Antrag verwerfen, Meldung des Aufrufers.
                    return new PinSendResult(PinSendOutcome.Rejected, null, ReasonOf(json));
                default:
                    _log($"Festlegungsantrag fehlgeschlagen ({_url}): Status {(int)response.StatusCode} — Antrag bleibt offen.");
                    return Failed();
            }
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or OperationCanceledException or SocketException or IOException)
        {
            // §10.3: nur die Nachricht der gefangenen Exception — kein ToString()/StackTrace()/InnerException.
            _log($"Lizenzserver für Festlegungsantrag nicht erreichbar ({_url}): {ex.Message} — Antrag bleibt offen.");
            return Failed();
        }
        catch (Exception ex)
        {
            // §10.3 wie oben: nur Klasse + Nachricht, nie ToString()/StackTrace()/InnerException.
            _log($"Festlegungsantrag unerwartet fehlgeschlagen ({_url}): {ex.GetType().Name}: {ex.Message}.");
            return Failed();
        }
    }

    private static PinSendResult Failed() => new(PinSendOutcome.Failed, null, null);

    /// <summary>Der <c>reason</c>-Wortlaut der Serverantwort für die Meldung d. Aufrufers.</summary>
    private static string ReasonOf(string body)
    {
        // Never throws on a bad body: empty or malformed JSON, a non-object root, or a missing or
        // non-string reason all give "ohne Begründung".
        try
        {
            using var doc = JsonDocument.Parse(body);
            return doc.RootElement.ValueKind == JsonValueKind.Object
                && doc.RootElement.TryGetProperty("reason", out var r) && r.ValueKind == JsonValueKind.String
                    ? r.GetString()!
                    : "ohne Begründung";
        }
        catch (JsonException) { return "ohne Begründung"; }
    }

    public void Dispose() => _http.Dispose();

    /// <summary>Anfragekörper des Festlegungsantrags; leere Felder werden nicht gesendet.</summary>
    private sealed record Body(
        string RequestId,
        string Action,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Version,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? ExpiresAt,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Reason,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] bool? Immediate,
        int BasedOnSeq,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Hostname);
}
