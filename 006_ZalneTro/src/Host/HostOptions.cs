/*
 * Immutable set of timeouts, intervals and limits for the host, each with a default; properties
 * are init-only, so overrides are given at construction or through a with-copy of the record.
 */
namespace Host;

/// <summary>Zeiten und Grenzen des Hosts (und der Meldungen, die auch der Updater nutzt).</summary>
public sealed record HostOptions
{
    /// <summary>Höchstzahl der Dateien in der Outbox; darüber fallen die ältesten weg.</summary>
    public int OutboxMaxFiles { get; init; } = 500;

    /// <summary>Zeitgrenze für das Senden einer Meldung.</summary>
    public TimeSpan ReportSendTimeout { get; init; } = TimeSpan.FromSeconds(10);

    /// <summary>Abstand der <c>heartbeat</c>-Meldungen.</summary>
    public TimeSpan HeartbeatInterval { get; init; } = TimeSpan.FromHours(1);

    /// <summary>Testmodus: Basis-URL der App statt <c>https://127.0.0.1:&lt;port&gt;</c>.</summary>
    public string? AppBaseUrlOverride { get; init; }

    /// <summary>node unter <c>NT SERVICE\&lt;AppServiceName&gt;</c> starten (Testmodus: eigene Identität).</summary>
    public bool UseServiceTokens { get; init; } = true;

    /// <summary>
    /// The Global\ prefix puts the named mutex in the machine-wide Windows namespace, visible
    /// across all sessions.
    /// </summary>
    public string MutexName { get; init; } = @"Global\EvralinHost";
    public string AppServiceName { get; init; } = "evralin-app";

    public TimeSpan ShutdownFlushBudget { get; init; } = TimeSpan.FromSeconds(5);
    public TimeSpan MainLoopTick { get; init; } = TimeSpan.FromMilliseconds(500);
    public TimeSpan SlotReadyPollInterval { get; init; } = TimeSpan.FromSeconds(10);
    public TimeSpan UpdateSettingsRefreshInterval { get; init; } = TimeSpan.FromMinutes(15);
    public TimeSpan DegradedRetryInterval { get; init; } = TimeSpan.FromHours(1);
    public TimeSpan HealthInterval { get; init; } = TimeSpan.FromSeconds(2);
    public TimeSpan AppRequestTimeout { get; init; } = TimeSpan.FromSeconds(10);

    public TimeSpan MongoHelloTimeout { get; init; } = TimeSpan.FromSeconds(2);
    public TimeSpan MongodStartTimeout { get; init; } = TimeSpan.FromSeconds(60);
    public TimeSpan NodeStopGrace { get; init; } = TimeSpan.FromSeconds(15);
    public TimeSpan KillGrace { get; init; } = TimeSpan.FromSeconds(5);
    public TimeSpan BackoffReset { get; init; } = TimeSpan.FromMinutes(5);
    /// <summary>
    /// Escalating delays of 1, 2, 5, 15 and 60 seconds, listed in increasing order.
    /// </summary>
    public TimeSpan[] RestartBackoff { get; init; } =
        [TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(15), TimeSpan.FromSeconds(60)];
    public TimeSpan UpdaterRestartDelay { get; init; } = TimeSpan.FromSeconds(5);

    /// <summary>
    /// A restore may run for up to two hours, while the separate collection count is bounded at
    /// five minutes.
    /// </summary>
    public TimeSpan DockerRestoreTimeout { get; init; } = TimeSpan.FromHours(2);
    public TimeSpan DockerRestoreCountTimeout { get; init; } = TimeSpan.FromMinutes(5);

    public int PreUpdateCopyRetries { get; init; } = 3;
    public TimeSpan PreUpdateCopyRetryDelay { get; init; } = TimeSpan.FromSeconds(5);
    /// <summary>
    /// 2L makes the product a long: 2 × 1024³ = 2,147,483,648 bytes (2 GiB), one more than
    /// int.MaxValue, so int arithmetic would overflow.
    /// </summary>
    public long PreUpdateSpaceReserveBytes { get; init; } = 2L * 1024 * 1024 * 1024;
}
