namespace Host;

/// <summary>Zeiten und Grenzen des Hosts (und der Meldungen, die auch der Updater nutzt).</summary>
public sealed record HostOptions
{
    /// <summary>Höchstzahl der Dateien in der Outbox; darüber fallen die ältesten weg.</summary>
    public int OutboxMaxFiles { get; init; } = 500;

    /// <summary>Zeitgrenze für das Senden einer Meldung.</summary>
    public TimeSpan ReportSendTimeout { get; init; } = TimeSpan.FromSeconds(10);
}
