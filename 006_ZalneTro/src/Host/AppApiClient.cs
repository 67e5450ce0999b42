/*
 * Talks to the app's HTTP API with a bearer admin token, a configured timeout and no redirect
 * following. Each call turns transport, timeout and JSON errors into null, false or a log line.
 * The update config and schedule are written to JSON cache files on every successful answer. Those
 * caches are read back when the app gives no usable answer, so update decisions still work while
 * the app is down.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.Security;
using Evralin.Runtime.Common.Contracts;
using Evralin.Runtime.Common.Files;

namespace Host;

/// <summary>
/// Die HTTP-API der App auf 127.0.0.1 (Zertifikat auf Loopback nicht geprüft, <c>Authorization: Bearer</c> mit dem
/// Admin-Token): Update-Einstellungen und Termin (mit Cache in <c>state\</c>, damit sie auch ohne laufende App
/// gelten), Health, Abschluss eines Updates und Shutdown. Wirft nie.
/// </summary>
public sealed class AppApiClient : IDisposable
{
    public const string UpdateConfigPath = "/api/update/config";
    public const string ScheduledPath = "/api/update/scheduled";
    public const string ApplyPath = "/api/update/apply";

    private readonly HttpClient _http;
    private readonly string _configCacheFile;
    private readonly string _scheduleCacheFile;
    private readonly string? _healthPath;
    private readonly Action<string> _log;

    public AppApiClient(string baseUrl, string adminToken, HostOptions options, string updateConfigCacheFile,
        Action<string> log, string updateScheduleCacheFile, string? healthPath = null)
    {
        _configCacheFile = updateConfigCacheFile;
        _scheduleCacheFile = updateScheduleCacheFile;
        _healthPath = healthPath;
        _log = log;
        // Certificate errors are tolerated only when the base URL's host is a loopback address;
        // any other host requires a clean chain.
        bool isLoopbackTarget = new Uri(baseUrl, UriKind.Absolute).IsLoopback;
        // Redirects are not followed, so a 3xx answer fails IsSuccessStatusCode like any other
        // non-2xx status.
        var handler = new SocketsHttpHandler { AllowAutoRedirect = false };
        handler.SslOptions.RemoteCertificateValidationCallback = (_, _, _, errors) => errors == SslPolicyErrors.None || isLoopbackTarget;
        _http = new HttpClient(handler)
        {
            BaseAddress = new Uri(baseUrl.TrimEnd('/') + "/"),
            Timeout = options.AppRequestTimeout,
        };
        _http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", adminToken);
    }

    /// <summary>Update-Modus und Fenster; ohne Antwort der Cache, ohne Cache <c>manual</c>.</summary>
    public async Task<UpdateWindowConfig> GetUpdateConfigAsync(CancellationToken ct)
    {
        var config = await GetAsync<UpdateWindowConfig>(UpdateConfigPath, ct).ConfigureAwait(false);
        // An answer without Mode counts as no answer, so it is neither cached nor returned.
        if (config is { Mode: not null })
        {
            TryWrite(_configCacheFile, config);
            return config;
        }
        // Fallback order is live answer, then cache, then manual mode with no window.
        return AtomicFile.TryReadJson<UpdateWindowConfig>(_configCacheFile, out var cached)
            ? cached
            : new UpdateWindowConfig("manual", null);
    }

    /// <summary>Der geplante Update-Termin der App; ohne Antwort aus dem Cache (ohne Id).</summary>
    public async Task<AppUpdateInfo?> GetScheduledAsync(CancellationToken ct)
    {
        var info = await GetAsync<AppUpdateInfo>(ScheduledPath, ct).ConfigureAwait(false);
        if (info is not null)
        {
            // Only the scheduled time and the caching time are stored; the update id is not
            // cached.
            TryWrite(_scheduleCacheFile, new UpdateScheduleCache(info.Scheduled, DateTimeOffset.UtcNow.ToString("O")));
            return info;
        }
        // The cached fallback carries null for the id and the third field, so callers must not
        // post it to the apply endpoint.
        return AtomicFile.TryReadJson<UpdateScheduleCache>(_scheduleCacheFile, out var cached)
            ? new AppUpdateInfo(null!, cached.Scheduled, null)
            : null;
    }

    public async Task<bool> IsHealthyAsync(CancellationToken ct)
    {
        // Without a configured health path the app always reports unhealthy.
        if (_healthPath is null) return false;
        try
        {
            using var response = await _http.GetAsync(_healthPath.TrimStart('/'), ct).ConfigureAwait(false);
            return response.IsSuccessStatusCode;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or OperationCanceledException)
        {
            return false;
        }
    }

    public async Task<bool> PostApplyAsync(string updateInfoId, CancellationToken ct)
    {
        try
        {
            using var response = await _http.PostAsJsonAsync(ApplyPath.TrimStart('/'), new ApplyUpdateBody(updateInfoId, true),
                JsonDefaults.OptionsCompact, ct).ConfigureAwait(false);
            // Only a 2xx status counts as applied; transport failures are logged and return false.
            return response.IsSuccessStatusCode;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or OperationCanceledException)
        {
            _log($"App: {ApplyPath} nicht erreichbar ({ex.Message}).");
            return false;
        }
    }

    public async Task PostShutdownAsync(string? shutdownPath, CancellationToken ct)
    {
        if (shutdownPath is null) return;
        try
        {
            // The response status is not examined; only delivery failures are logged.
            using var response = await _http.PostAsync(shutdownPath.TrimStart('/'), null, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or OperationCanceledException)
        {
            _log($"App: Shutdown-Anfrage {shutdownPath} nicht zugestellt ({ex.Message}).");
        }
    }

    private async Task<T?> GetAsync<T>(string path, CancellationToken ct) where T : class
    {
        try
        {
            using var response = await _http.GetAsync(path.TrimStart('/'), ct).ConfigureAwait(false);
            // A non-2xx status and unparsable JSON both yield null. A literal JSON null body also
            // ends as null.
            return response.IsSuccessStatusCode
                ? await response.Content.ReadFromJsonAsync<T>(JsonDefaults.Options, ct).ConfigureAwait(false)
                : null;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or OperationCanceledException
                                       or System.Text.Json.JsonException or NotSupportedException)
        {
            return null;
        }
    }

    private void TryWrite<T>(string file, T value)
    {
        // Cache failures are logged and swallowed, so a live answer is still returned when the
        // cache is not writable.
        try { AtomicFile.WriteJson(file, value); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _log($"App: Cache {Path.GetFileName(file)} nicht schreibbar ({ex.Message}).");
        }
    }

    public void Dispose() => _http.Dispose();
}
