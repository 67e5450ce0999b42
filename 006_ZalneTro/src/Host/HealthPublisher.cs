/*
 * Writes the host health to a file on a fixed interval until cancelled. Each round reads the chain
 * status and derives a state from it. Mongod and the app are probed only while the chain is
 * Running. Changes of state are logged, and the file is rewritten every round regardless.
 */
using Evralin.Runtime.Common.Contracts;
using Evralin.Runtime.Common.Files;

namespace Host;

/// <summary>
/// Schreibt alle <see cref="HostOptions.HealthInterval"/> <c>state\health.json</c>: <c>healthy</c>, wenn die Kette läuft
/// und mongod und die App antworten; <c>starting</c>, solange die Kette anläuft; sonst <c>unhealthy</c>.
/// </summary>
public sealed class HealthPublisher(HostPaths paths, HostOptions options, SiteConfig site, Func<Task<bool>> probeApp,
    Func<bool> probeDb, Func<ChainStatus> readStatus, Action<string> log)
{
    /// <summary>
    /// Volatile because other threads read it through EverHealthy while the loop sets it.
    /// </summary>
    private volatile bool _everHealthy;
    private HealthState? _last;

    /// <summary>War der Host seit seinem Start mindestens einmal healthy?</summary>
    public bool EverHealthy => _everHealthy;

    public async Task RunAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            var status = readStatus();
            // The probes short-circuit, so the app is only probed after mongod answers, and a
            // stopped or failed chain is reported unhealthy without probing.
            var state = status is ChainStatus.NotStarted or ChainStatus.Starting
                ? HealthState.Starting
                : status == ChainStatus.Running && probeDb() && await probeApp().ConfigureAwait(false)
                    ? HealthState.Healthy
                    : HealthState.Unhealthy;
            if (state == HealthState.Healthy) _everHealthy = true;
            // _last starts as null, so the first round is always logged.
            if (state != _last)
            {
                log($"Health: {state} (Kette {status}, Slot {paths.SlotName}, App-Port {site.App.Port}).");
                _last = state;
            }
            try
            {
                AtomicFile.WriteJson(paths.HealthFile,
                    new HealthStatus(state, paths.SlotName, Environment.ProcessId, DateTimeOffset.UtcNow.ToString("O")));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                log($"Health: health.json nicht schreibbar ({ex.Message}).");
            }
            // Cancellation during the delay ends the loop quietly instead of throwing.
            try { await Task.Delay(options.HealthInterval, ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { return; }
        }
    }
}
