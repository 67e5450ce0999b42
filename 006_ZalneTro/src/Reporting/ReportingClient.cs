using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using Evralin.Runtime.Common.Contracts;
using Evralin.Runtime.Common.Files;
using Evralin.Runtime.Common.Net;

namespace Reporting
{
    /// <summary>
    /// Meldungen an den Lizenzserver (§7.6.1): jede Meldung kommt als <see cref="Report"/> in die
    /// <see cref="Outbox"/>, die Outbox geht in Reihenfolge per <c>POST</c> an <c>site.json reporting.url</c>
    /// (JSON, <c>Authorization: Bearer &lt;psk&gt;</c>). Was nicht ankommt, bleibt für den nächsten Versuch liegen.
    /// Wirft nie.
    /// </summary>
    public sealed class ReportingClient : IReporter, IDisposable
    {
        private readonly SiteReporting reporting;
        private readonly string siteId;
        private readonly string activeSlot;
        private readonly Outbox outbox;
        private readonly Action<string> log;
        private readonly HttpClient http;
        private readonly bool allowed;
        private readonly SemaphoreSlim sending = new(1, 1);
        private readonly TimeSpan heartbeatInterval;

        public ReportingClient(SiteReporting reporting, string siteId, string activeSlot, Outbox outbox,
            Host.HostOptions options, Action<string> log)
        {
            this.reporting = reporting;
            this.siteId = siteId;
            this.activeSlot = activeSlot;
            this.outbox = outbox;
            this.log = log;
            heartbeatInterval = options.HeartbeatInterval;
            // reporting may be null. Without a non-empty URL that passes HttpsPolicy nothing is
            // ever sent, and reports only accumulate in the outbox.
            allowed = reporting?.Url is { Length: > 0 } url && HttpsPolicy.IsHttpsOrLoopback(url);
            // Redirects are not followed. A 3xx response is not a success status, so the report
            // stays in the outbox.
            http = new HttpClient(new SocketsHttpHandler { AllowAutoRedirect = false }) { Timeout = options.ReportSendTimeout };
        }

        public void Report(string @event, Dictionary<string, string> details)
        {
            try
            {
                // The report is enqueued before sending, so it is kept even if the flush fails.
                // The caller blocks until the flush ends, up to ReportSendTimeout per pending
                // report.
                outbox.Enqueue(new Report(1, siteId, @event, DateTimeOffset.UtcNow.ToString("O"), activeSlot, details));
                FlushAsync(CancellationToken.None).GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                log($"WARNUNG: Meldung {@event} nicht abgelegt ({ex.GetType().Name}: {ex.Message}).");
            }
        }

        /// <summary>Sendet die Outbox in Reihenfolge; hält beim ersten Fehlschlag an.</summary>
        public async Task FlushAsync(CancellationToken ct)
        {
            if (!allowed)
            {
                return;
            }
            // The semaphore serializes flushes so concurrent callers cannot post the same pending
            // report twice.
            await sending.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                // Stopping at the first failure keeps the order. A later report is never delivered
                // before an earlier one.
                foreach (var (path, report) in outbox.Pending())
                {
                    using var request = new HttpRequestMessage(HttpMethod.Post, reporting.Url)
                    {
                        Content = new StringContent(JsonSerializer.Serialize(report, JsonDefaults.OptionsCompact),
                            Encoding.UTF8, "application/json"),
                    };
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", reporting.Psk);
                    try
                    {
                        using var response = await http.SendAsync(request, ct).ConfigureAwait(false);
                        if (!response.IsSuccessStatusCode)
                        {
                            log($"Meldung {report.Event} nicht angenommen (Status {(int)response.StatusCode}) — bleibt in der Outbox.");
                            return;
                        }
                    }
                    catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException)
                    {
                        log($"Meldeziel nicht erreichbar ({ex.Message}) — Meldungen bleiben in der Outbox.");
                        return;
                    }
                    // Removed only after a 2xx response. A failure between the POST and this
                    // removal sends the report again on the next flush.
                    outbox.Remove(path);
                }
            }
            finally
            {
                sending.Release();
            }
        }

        /// <summary>Meldet alle <see cref="Host.HostOptions.HeartbeatInterval"/> <c>heartbeat</c> mit frisch gesammelten Details.</summary>
        public async Task RunHeartbeatAsync(Func<Dictionary<string, string>> collect, CancellationToken ct)
        {
            // The first heartbeat goes out immediately; later ones follow after each interval.
            // collect runs anew every time.
            while (!ct.IsCancellationRequested)
            {
                Report(ReportEvents.Heartbeat, collect());
                try { await Task.Delay(heartbeatInterval, ct).ConfigureAwait(false); }
                catch (OperationCanceledException) { return; }
            }
        }

        public void Dispose()
        {
            http.Dispose();
            sending.Dispose();
        }
    }
}
