/*
 * Fetches the license server's release catalog with a conditional GET and keeps it as a JSON file.
 * VersionsCatalogSync.Run drives one round: it drops the client's ETag when no stored file exists,
 * waits for FetchAsync, stamps FetchedAt on new or re-read content and writes the file atomically.
 * The remembered ETag links the two classes. FetchAsync sets it only after a validated 200 answer,
 * and Run clears it when the stored file is missing, unreadable or unwritable, so a later 304
 * never leaves it without a catalog to reuse.
 */
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;
using Evralin.Runtime.Common.Contracts;
using Evralin.Runtime.Common.Files;
using Evralin.Runtime.Common.Net;

namespace Updater;

/// <summary>
/// NewContent comes with a validated catalog, while NotModified and Failed come with none.
/// </summary>
public enum CatalogFetchStatus
{
    NewContent,
    NotModified,
    Failed,
}

public sealed record CatalogFetchResult(CatalogFetchStatus Status, VersionsAvailable? Catalog);

/// <summary>
/// Lädt den Release-Katalog des Lizenzservers (<c>GET /api/update/versions</c>) mit der
/// zuletzt gemerkten ETag. Jede andere Antwort als 200 oder 304 gilt als fehlgeschlagener Abruf.
/// </summary>
public sealed class VersionsCatalogClient : IDisposable
{
    /// <summary>
    /// Responses are buffered, so a body over 1 MiB makes the send throw, and the catch blocks log
    /// that as a failed fetch.
    /// </summary>
    private const int MaxAnswerBytes = 1024 * 1024; // die Antwort ist ein kleines JSON

    private readonly HttpClient _http;
    private readonly string _url;
    private readonly bool _httpAllowed;
    private readonly IActivationIdentity _identity;
    private readonly Action<string> _log;
    /// <summary>
    /// Null means the next request carries no If-None-Match and gets a full answer.
    /// </summary>
    private string? _etag;

    public VersionsCatalogClient(string licenseServerUrl, IActivationIdentity identity, UpdaterOptions options, Action<string> log)
    {
        _identity = identity;
        _log = log;
        _url = licenseServerUrl.TrimEnd('/') + "/api/update/versions";
        // The policy is checked once per client, so a refused URL fails every FetchAsync before
        // any request is built.
        _httpAllowed = HttpsPolicy.IsHttpsOrLoopback(_url);
        // Redirects are not followed, so a 3xx answer falls through to the non-OK branch and
        // counts as a failure.
        _http = new HttpClient(new SocketsHttpHandler { AllowAutoRedirect = false })
        {
            Timeout = options.ManifestTimeout, // der Katalog ist klein; dasselbe Zeitbudget genügt
            MaxResponseContentBufferSize = MaxAnswerBytes,
        };
    }

    /// <summary>Vergisst die gemerkte ETag — wenn kein gespeicherter Katalog vorliegt oder er nicht
    /// geschrieben werden konnte (kein Hängenbleiben bei <c>NotModified</c>).</summary>
    public void ForgetETag() => _etag = null;

    public async Task<CatalogFetchResult> FetchAsync(CancellationToken ct)
    {
        if (!_httpAllowed)
        {
            _log($"Katalog-Abruf verweigert ({_url}): nur HTTPS erlaubt (außer Loopback-Testserver), §10.1.");
            return Failed();
        }

        // The identity is read on every call, and when it is missing the method returns Failed
        // without touching the network.
        var identity = _identity.Read();
        if (identity is null)
        {
            _log("WARNUNG: Lizenzschlüssel oder MachineGuid fehlen — kein Katalog-Abruf.");
            return Failed();
        }

        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, _url);
            identity.ApplyTo(request);
            if (_etag is not null)
                request.Headers.TryAddWithoutValidation("If-None-Match", _etag);

            using var response = await _http.SendAsync(request, ct).ConfigureAwait(false);
            // A 304 returns no catalog and keeps the current ETag, so the caller must reuse its
            // stored copy.
            if (response.StatusCode == HttpStatusCode.NotModified)
                return new CatalogFetchResult(CatalogFetchStatus.NotModified, null);
            if (response.StatusCode != HttpStatusCode.OK)
            {
                _log($"Katalog-Abruf fehlgeschlagen ({_url}): Status {(int)response.StatusCode}.");
                return Failed();
            }

            var json = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            VersionsAvailable? catalog;
            try
            {
                // The JSON literal null deserializes to null without an exception, and the
                // validity check below rejects it.
                catalog = JsonSerializer.Deserialize<VersionsAvailable>(json, JsonDefaults.Options);
            }
            catch (JsonException ex)
            {
                _log($"WARNUNG: Katalog des Lizenzservers ist kein gültiges JSON ({ex.Message}) — verworfen.");
                return Failed();
            }

            // Eine unbekannte Schema-Form wird verworfen (§5.1).
            if (catalog is null || catalog.SchemaVersion != VersionsAvailable.CurrentSchemaVersion || catalog.Versions is null
                || catalog.Versions.Any(v => v is null || string.IsNullOrEmpty(v.Version)))
            {
                _log("WARNUNG: Katalog des Lizenzservers hat eine unbekannte schemaVersion oder fehlende Felder — verworfen.");
                return Failed();
            }

            // The ETag is taken only after validation, so a rejected body never becomes the basis
            // of a 304. A response without an ETag header clears it.
            _etag = response.Headers.TryGetValues("ETag", out var values) ? values.FirstOrDefault() : null;
            return new CatalogFetchResult(CatalogFetchStatus.NewContent, catalog);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or OperationCanceledException or SocketException or IOException)
        {
            _log($"Lizenzserver für den Katalog nicht erreichbar ({_url}): {ex.Message}.");
            return Failed();
        }
        catch (Exception ex)
        {
            // Any other exception also becomes Failed, so a failure during the request reaches the
            // caller as a result, not an exception.
            _log($"Katalog-Abruf unerwartet fehlgeschlagen ({_url}): {ex.GetType().Name}: {ex.Message}.");
            return Failed();
        }
    }

    private static CatalogFetchResult Failed() => new(CatalogFetchStatus.Failed, null);

    public void Dispose() => _http.Dispose();
}

/// <summary>
/// Der Katalog-Block des Manifest-Pfads: abrufen und als <c>versions-available.json</c> führen.
/// </summary>
public static class VersionsCatalogSync
{
    /// <summary>
    /// This method blocks on the fetch without a cancellation token, so only the HttpClient timeout
    /// bounds the wait.
    /// </summary>
    public static void Run(UpdaterPaths paths, VersionsCatalogClient client, Func<DateTimeOffset> now, Action<string> log)
    {
        var file = paths.VersionsAvailableFile;
        if (!File.Exists(file))
            client.ForgetETag(); // kein gespeicherter Katalog ⇒ kein If-None-Match — der Abruf holt ihn

        var fetched = client.FetchAsync(CancellationToken.None).GetAwaiter().GetResult();
        // A 200 stores the server's catalog with a new FetchedAt. A 304 rereads the file and only
        // refreshes FetchedAt. A failure yields null and leaves the file untouched.
        var catalog = fetched.Status switch
        {
            CatalogFetchStatus.NewContent => fetched.Catalog! with { FetchedAt = now().ToString("O") },
            CatalogFetchStatus.NotModified => AtomicFile.TryReadJson(file, out VersionsAvailable? current) && current is not null
                ? current with { FetchedAt = now().ToString("O") }
                : null,
            _ => null
        };
        if (catalog is null)
        {
            if (fetched.Status == CatalogFetchStatus.NotModified)
                client.ForgetETag(); // gespeicherter Katalog unlesbar ⇒ der nächste Abruf holt ihn neu
            return;
        }
        try
        {
            AtomicFile.WriteJson(file, catalog);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Dropping the ETag makes the next fetch unconditional, so the server resends the full
            // catalog that could not be saved.
            client.ForgetETag();
            log($"WARNUNG: versions-available.json nicht schreibbar: {ex.Message}.");
        }
    }
}
