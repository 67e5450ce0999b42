using System.Net;
using System.Net.Http.Json;
using System.Net.Security;
using System.Text.Json;

namespace ObbeNia.Core.InitialAccount;

/// <summary>
/// <see cref="IInitialAccountApi"/> gegen den app-internen Verwaltungsendpunkt (FORMAT-012 §1), immer über HTTPS auf
/// <c>localhost</c>.
/// </summary>
public sealed class HttpInitialAccountApi : IInitialAccountApi
{
    /// <summary>
    /// Both paths are relative with no leading slash, so they are appended to the base URI's
    /// trailing "/" rather than replacing its path.
    /// </summary>
    private const string AvailablePath = "api/account-registrations/available";
    private const string RegisterPath = "api/account-registrations";

    /// <summary>Einzelanruf-Timeout („ca. 15 s“, FORMAT-012 §1).</summary>
    private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(15);

    private HttpClient _http;
    private Uri _baseUri;
    private TimeSpan _reachTimeout;
    private TimeSpan _retryInterval;
    private Action<string> _log;

    public HttpInitialAccountApi(HttpClient http, Uri baseUri, TimeSpan reachTimeout, TimeSpan retryInterval, Action<string> log)
    {
        _http = http;
        _baseUri = baseUri;
        _reachTimeout = reachTimeout;
        _retryInterval = retryInterval;
        _log = log;
    }

    /// <summary>
    /// HttpClient für den Verwaltungsendpunkt. Zertifikatsfehler werden nur hingenommen, wenn das Ziel der Verbindung
    /// <c>localhost</c> ist (das lokal erzeugte Zertifikat der Anwendung); für jedes andere Ziel gilt die normale Prüfung.
    /// </summary>
    public static HttpClient CreateLocalhostClient()
    {
        // Any certificate error is accepted only when the TLS target host name is exactly
        // "localhost"; BaseUriFor always builds that host name, and an IP-based URI would get
        // normal validation.
        var handler = new SocketsHttpHandler
        {
            SslOptions =
            {
                RemoteCertificateValidationCallback = (sender, certificate, chain, errors) =>
                    errors == SslPolicyErrors.None
                    || sender is SslStream { TargetHostName: "localhost" },
            },
        };
        // This timeout limits each single request; the total wait in IsAvailableAsync is bounded
        // separately by reachTimeout.
        return new HttpClient(handler)
        {
            Timeout = RequestTimeout,
        };
    }

    /// <summary>Basis-URI für den Zielport — immer <c>localhost</c>, nie 127.0.0.1/0.0.0.0 (§3).</summary>
    public static Uri BaseUriFor(int appPort) => new($"https://localhost{(appPort == 443 ? "/" : $":{appPort}/")}");

    public async Task<bool> IsAvailableAsync(CancellationToken ct)
    {
        // The deadline is checked only after a failed attempt, so at least one request is always
        // sent, even with a zero reachTimeout.
        var deadline = DateTimeOffset.UtcNow + _reachTimeout;
        var url = new Uri(_baseUri, AvailablePath);
        while (true)
        {
            string reason;
            try
            {
                using var response = await _http.GetAsync(url, ct);
                // 502/503 heißt „Reverse-Proxy ist da, die App selbst noch nicht" — für diesen Aufruf gleichwertig
                // zum normalen Verbindungsfehler.
                if (response.StatusCode is HttpStatusCode.BadGateway or HttpStatusCode.ServiceUnavailable)
                {
                    reason = $"HTTP {(int)response.StatusCode}";
                }
                else
                {
                    response.EnsureSuccessStatusCode();
                    var body = (await response.Content.ReadAsStringAsync(ct)).Trim();
                    // bool.Parse accepts only "true"/"false" (any case); other bodies throw
                    // FormatException, which is not caught and ends the retry loop.
                    return bool.Parse(body);
                }
            }
            catch (HttpRequestException ex)
            {
                reason = ex.Message;
            }
            catch (TaskCanceledException) when (!ct.IsCancellationRequested)
            {
                // An HttpClient timeout surfaces as TaskCanceledException; caller cancellation is
                // not caught here and propagates.
                reason = "Zeitüberschreitung";
            }

            if (DateTimeOffset.UtcNow >= deadline)
            {
                throw new Steps.SetupStepException($"Die Anwendung ist unter {_baseUri} nicht erreichbar ({reason}) — Erstkonto nicht eingerichtet.", 1, null);
            }
            _log($"Erstkonto: Anwendung antwortet noch nicht ({reason}) — neuer Versuch.");
            // Throws on cancellation instead of waiting out the interval.
            await Task.Delay(_retryInterval, ct);
        }
    }

    public async Task<InitialAccountRegistration> RegisterAsync(string user, string password, CancellationToken ct)
    {
        // The initial account is always registered without admin rights.
        using var response = await _http.PostAsJsonAsync(new Uri(_baseUri, RegisterPath), new { user, password, isAdmin = false }, ct);
        // Any 2xx status counts as success; the response body is not read.
        if (response.IsSuccessStatusCode)
        {
            return new InitialAccountRegistration(true, null);
        }
        var body = await response.Content.ReadAsStringAsync(ct);
        var message = MessageOf(body) ?? $"HTTP {(int)response.StatusCode}";
        return new InitialAccountRegistration(false, message);
    }

    /// <summary>
    /// Serverseitige Fehlermeldung: das Feld <c>message</c> eines JSON-Objekts, sonst der (auf 300 Zeichen gekürzte)
    /// Rohkörper. Ist auch dieser leer, bleibt <c>null</c> — der Aufrufer fällt dann auf „HTTP {code}" zurück.
    /// </summary>
    private static string? MessageOf(string body)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            if (doc.RootElement.ValueKind == JsonValueKind.Object
                && doc.RootElement.TryGetProperty("message", out var message))
            {
                return message.ValueKind == JsonValueKind.String ? message.GetString() : message.GetRawText();
            }
        }
        catch (JsonException)
        {
            // kein JSON — der Klartext bleibt der (möglicherweise leere) Rohkörper
        }

        var trimmed = body.Trim();
        return trimmed.Length == 0 ? null : trimmed.Length <= 300 ? trimmed : trimmed[..300];
    }
}
