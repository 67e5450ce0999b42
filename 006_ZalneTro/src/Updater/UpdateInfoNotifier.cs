using System.Net.Http.Json;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using Evralin.Runtime.Common.Contracts;
using Evralin.Runtime.Common.Files;

namespace Updater;

/// <summary>
/// Meldet die gerade aktiv gewordene Version an die App (§8.10) — <b>nice-to-have</b>: ein Fehlschlag wird
/// nur geloggt und aendert nichts an "Slot bereit".
/// </summary>
public sealed class UpdateInfoNotifier : IDisposable
{
    private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(5);

    private readonly HttpClient _http;
    private readonly string _baseUrl;
    private readonly Action<string> _log;

    public UpdateInfoNotifier(SiteApp app, string? testAppBaseUrl, Action<string> log)
    {
        // The trailing slash is trimmed so that appending "/api/update/info" yields a single
        // slash.
        _baseUrl = (testAppBaseUrl ?? $"https://127.0.0.1:{app.Port}").TrimEnd('/');
        _log = log;
        // An invalid testAppBaseUrl makes this throw in the constructor, outside the no-throw
        // promise of NotifyAsync.
        bool isLoopbackTarget = new Uri(_baseUrl, UriKind.Absolute).IsLoopback;

        // With redirects off, a 3xx reply arrives as a non-success status and NotifyAsync returns
        // false.
        var handler = new SocketsHttpHandler
        {
            AllowAutoRedirect = false,
        };
        handler.SslOptions.RemoteCertificateValidationCallback = (_, _, _, errors)
            => errors == SslPolicyErrors.None || isLoopbackTarget;

        // An expired client timeout surfaces as TaskCanceledException and is handled as a
        // transport failure.
        _http = new HttpClient(handler) { Timeout = RequestTimeout };
    }

    /// <returns>true bei Erfolg (2xx), sonst false — wirft nie (§8.10).</returns>
    public async Task<bool> NotifyAsync(string slotDir, SlotManifest slot, CancellationToken ct)
    {
        try
        {
            // `build-info.json` im eben aktivierten Slot ist die primaere Quelle — Fallback auf
            // `Slot.version`, wenn keine lesbare `build-info.json` da ist.
            var infoFile = new FileInfo(Path.Combine(slotDir, "app", "build-info.json"));
            string version;
            string? buildDate = null;
            string? buildCommit = null;
            // If build-info.json cannot be read, only the manifest version is sent; build date and
            // commit stay null.
            if (AtomicFile.TryReadJson<BuildInfo>(infoFile.FullName, out BuildInfo? info) && info is not null)
            {
                version = info.Version;
                buildDate = info.BuildDate;
                buildCommit = info.BuildCommit;
            }
            else
            {
                version = slot.Version;
            }

            var body = new UpdateInfoBody("evralin", version, buildDate, buildCommit);
            using HttpResponseMessage response = await _http.PostAsJsonAsync(_baseUrl + "/api/update/info", body, JsonDefaults.Options, ct).ConfigureAwait(false);
            // A non-2xx reply returns false without logging.
            return response.IsSuccessStatusCode;
        }
        catch (Exception ex) when (IsTransportFailure(ex))
        {
            // App nicht gestartet / Port nicht gebunden / Zertifikat-Mismatch / Timeout (5 s) — alles kein
            // Abbruchgrund.
            _log($"Update-Info-Meldung an die App fehlgeschlagen ({ex.Message}) — GUI-Sichtbarkeit ist nice-to-have, \"Slot bereit\" hängt nicht daran (§6.1.5/§8.10).");
            return false;
        }
        catch (Exception ex)
        {
            _log($"Update-Info-Meldung an die App unerwartet fehlgeschlagen ({ex.GetType().Name}: {ex.Message}) — GUI-Sichtbarkeit ist nice-to-have, \"Slot bereit\" hängt nicht daran (§6.1.5/§8.10).");
            return false;
        }
    }

    private static bool IsTransportFailure(Exception ex) => ex is HttpRequestException
        or TaskCanceledException
        or System.Net.Sockets.SocketException
        or IOException;

    public void Dispose() => _http.Dispose();
}
