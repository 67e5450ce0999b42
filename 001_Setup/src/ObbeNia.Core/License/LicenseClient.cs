/*
 * Activates a license against a license server and turns every outcome into an ActivationResult
 * with one of three statuses, rather than throwing. The constructor builds the endpoint URL and
 * checks the scheme once. It also owns an HttpClient with automatic redirects turned off and the
 * configured timeout, which Dispose releases. ActivateAsync serializes the four request fields,
 * posts them and reads the body before it looks at the status code. A 200 with a token gives
 * Activated, a 403 gives Rejected with the reason from TryParseRejected, and any other status or
 * caught exception gives Unreachable.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using Evralin.Runtime.Common.Net;
using Evralin.Runtime.Common.Files;

namespace ObbeNia.Core.License;

/// <summary>
/// HTTPS-Client zum Lizenzserver: Aktivierung (UC‑2, §13.5.1). Sendet die FORMAT-008-Request-Felder
/// (<c>licenseKey</c>, <c>machineGuid</c>, <c>hostname</c>, <c>productVersion</c>) an <c>/api/license/activate</c>.
/// </summary>
public sealed class LicenseClient : IDisposable
{
    private readonly string _activateUrl;
    private readonly bool _httpAllowed;
    private readonly SetupOptions _options;
    private readonly Action<string> _log;
    private readonly HttpClient _http;

    public LicenseClient(string licenseServerUrl, SetupOptions options, Action<string> log)
    {
        _options = options;
        _log = log;
        _activateUrl = licenseServerUrl.TrimEnd('/') + "/api/license/activate";
        // The scheme is checked only here, so ActivateAsync can refuse before it sends anything.
        _httpAllowed = HttpsPolicy.IsHttpsOrLoopback(licenseServerUrl);
        // With redirects off, a 3xx answer comes back as it is and falls through to the
        // Unreachable branch.
        _http = new HttpClient(new SocketsHttpHandler { AllowAutoRedirect = false })
        {
            // When this timeout expires, the send throws TaskCanceledException, which the first
            // catch turns into Unreachable.
            Timeout = options.LicenseTimeout,
        };
    }

    /// <summary>
    /// Sendet die Aktivierung. Eindeutiger 200 → <see cref="ActivationStatus.Activated"/> mit Token; 403 → <see cref="ActivationStatus.Rejected"/>;
    /// jedes andere/Fehler/Timeout (Nicht-HTTPS, Verbindungsfehler, leerer/falscher Status, Token ohne <c>activationToken</c>)
    /// → <see cref="ActivationStatus.Unreachable"/> (kein <c>Rejected</c> raten, §7.7-Präzedenz).
    /// </summary>
    public async Task<ActivationResult> ActivateAsync(string licenseKey, string machineGuid, string hostname, string productVersion, CancellationToken ct)
    {
        // A URL that failed the check in the constructor is reported as Unreachable, not as
        // Rejected, and no request is sent.
        if (!_httpAllowed)
        {
            _log($"Lizenzserver-URL \"{_activateUrl}\" verweigert: nur HTTPS (http nur für Loopback-Testserver, §13.2).");
            return new ActivationResult(ActivationStatus.Unreachable, null, null, "Lizenzserver-URL erfordert HTTPS.", null);
        }

        try
        {
            var body = new ActivateRequest(licenseKey, machineGuid, hostname, productVersion);
            var json = JsonSerializer.Serialize(body, JsonDefaults.OptionsCompact);
            using var content = new StringContent(json, Encoding.UTF8, "application/json");

            using var response = await _http.PostAsync(_activateUrl, content, ct);
            // The body is read before the status is checked, so both the 200 branch and the 403
            // branch can parse it.
            var responseContent = await response.Content.ReadAsStringAsync(ct);

            if (response.StatusCode == HttpStatusCode.OK)
            {
                // A malformed 200 body throws JsonException here. That type is not in the first
                // catch filter, so it reaches the general catch and also yields Unreachable.
                var ok = JsonSerializer.Deserialize<ActivateOk>(responseContent, JsonDefaults.Options);
                if (ok is null || string.IsNullOrEmpty(ok.ActivationToken))
                {
                    _log("Lizenzserver antwortete 200, aber ohne activationToken — als nicht erreichbar behandelt.");
                    return new ActivationResult(ActivationStatus.Unreachable, null, null, "Antwort des Lizenzservers unvollständig (kein activationToken).", null);
                }
                _log("Lizenz aktiviert (Aktivierungsnachweis empfangen).");
                return new ActivationResult(ActivationStatus.Activated, ok.ActivationToken, ok.ActivatedAt, null, ok.LicenseDocument);
            }

            if (response.StatusCode == HttpStatusCode.Forbidden)
            {
                var reason = TryParseRejected(responseContent);
                _log("Lizenz abgelehnt: " + reason);
                return new ActivationResult(ActivationStatus.Rejected, null, null, reason, null);
            }

            // Alles andere (Nicht-Erfolg, andere Statuscodes) als nicht erreichbar bewerten — lieber nichts als falsch raten (§7.7),
            // aber nicht stillschweigend: die HTTP-Statuszahl steht im Installationsprotokoll.
            var code = (int)response.StatusCode;
            // A 404 gets its own message because the server was reached but the path was not. For
            // any other code, only the number and the URL are reported.
            var reachableReason = code == 404
                ? $"Der Lizenzserver antwortet, kennt aber \"{_activateUrl}\" nicht (HTTP 404). Meist steht in den Einstellungen die vollständige Endpunkt-Adresse statt der Basis-Adresse: eingetragen gehört nur der Teil bis zum Host, z. B. \"https://lizenzen.example\" — den Pfad \"/api/license/activate\" hängt das Setup selbst an."
                : $"Unerwartete Antwort des Lizenzservers (HTTP {code}) von \"{_activateUrl}\".";
            _log($"Lizenzserver antwortete mit HTTP {code} auf \"{_activateUrl}\" — {reachableReason}");
            return new ActivationResult(ActivationStatus.Unreachable, null, null, reachableReason, null);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or OperationCanceledException or IOException)
        {
            // Timeout oder alle Verbindungsfehler → nicht erreichbar (FORMAT-013 „Lizenzserver ist nicht erreichbar").
            _log($"Lizenzserver nicht erreichbar ({ex.GetType().Name}: {ex.Message}).");
            // A cancellation through ct also ends here, because the filter does not check the
            // token.
            return new ActivationResult(ActivationStatus.Unreachable, null, null, "Lizenzserver nicht erreichbar: " + ex.Message, null);
        }
        catch (Exception ex)
        {
            // Alle übrigen Fehler: geloggt und als nicht erreichbar bewertet (nicht raten).
            _log($"Unerwarteter Fehler bei der Aktivierung ({ex.GetType().Name}: {ex.Message}).");
            return new ActivationResult(ActivationStatus.Unreachable, null, null, "Unerwarteter Fehler bei der Aktivierung: " + ex.Message, null);
        }
    }

    private static string TryParseRejected(string content)
    {
        try
        {
            var parsed = JsonSerializer.Deserialize<ActivateRejected>(content, JsonDefaults.Options);
            // Both a null result and an empty or missing reason give the same fallback text.
            return string.IsNullOrEmpty(parsed?.Reason) ? "kein Grund genannt" : parsed.Reason!;
        }
        catch (JsonException)
        {
            return "kein Grund genannt (Antwort nicht lesbar)";
        }
    }

    public void Dispose() => _http.Dispose();

    // --- DTOs: die FORMAT-008-Request-/Response-Felder. Die Serialisierungsoptionen kommen vom Aufrufer
    // (JsonDefaults.OptionsCompact → Serialize, JsonDefaults.Options → Deserialize). ---
    private sealed record ActivateRequest(string LicenseKey, string MachineGuid, string Hostname, string ProductVersion);

    /// <summary>
    /// LicenseDocument may be absent in the response and is then passed on as null.
    /// </summary>
    private sealed record ActivateOk(string ActivationToken, string ActivatedAt, string? LicenseDocument = null);

    private sealed record ActivateRejected(string Reason);
}
