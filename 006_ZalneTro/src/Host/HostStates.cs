namespace Host;

/// <summary>Zustand der Kette mongod → node.</summary>
public enum ChainStatus
{
    NotStarted,
    Starting,
    Running,
    Degraded,
    Stopped,
}

/// <summary>Ergebnis von <see cref="RestoreEngine.RunAtStart"/>.</summary>
public enum RestoreResult
{
    Nothing,
    Restored,
    RestoredWithoutData,
    DegradedEmptyDbPath,
}

/// <summary>Ergebnis eines Update-Laufs des <see cref="UpdateOrchestrator"/>.</summary>
public enum UpdateOutcome
{
    NotRun,
    FlipRequested,
    Failed,
}

/// <summary>mongorestore und mongosh für die Übernahme einer Docker-Sicherung.</summary>
public interface IMongoRestoreTools
{
    int Restore(string archive, string nsFrom, string nsTo, CancellationToken ct);

    IReadOnlyDictionary<string, long>? CountCollections(string db, CancellationToken ct);
}
