namespace ObbeNia.Core.Docker;

/// <summary>Der vorgeplante Übernahmeplan: genommene Secrets, Laufzustand, Datengröße und die Dienst-Ports der Docker-Installation.</summary>
public sealed record DockerMigrationPlan(DockerSecrets Secrets, bool DbWasRunning, bool ServerWasRunning, long DataSizeBytes, IReadOnlySet<int> DockerOwnedPorts);

/// <summary>Ergebnis der Vorbedingungsprüfung: ein Fehlschlag mit Meldung oder der Plan.</summary>
public sealed record DockerPreconditionResult(DockerMigrationResult? Failure, string? Message, DockerMigrationPlan? Plan);
