namespace Host;

/// <summary>Start und Stopp der Daemon-Kette (mongod → node).</summary>
public interface IChain
{
    Task StartAsync(CancellationToken ct);
    Task StopAsync(CancellationToken ct);

    /// <summary>Spec §14.3: Stopp mit Callback nach dem Stopp des Servers;
    /// die Standardimplementierung stoppt ohne Callback.</summary>
    Task StopAsync(CancellationToken ct, Action? onServerStopped) => StopAsync(ct);
}
