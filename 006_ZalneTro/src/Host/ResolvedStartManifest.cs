namespace Host;

/// <summary>
/// Aufgelöste <c>start.json</c>: Entry, Argumente, Umgebung, Health- und
/// Shutdown-Pfad sowie optional das Arbeitsverzeichnis.
/// </summary>
public sealed record ResolvedStartManifest(
    string Entry,
    IReadOnlyList<string> NodeArgs,
    Dictionary<string, string> Env,
    string? HealthPath,
    string? ShutdownPath,
    string? WorkingDirectory = null);

/// <summary>
/// Platzhalter-Kontext für <c>start.json</c>: Werte für
/// <c>{slot}</c>/<c>{dataRoot}</c>/<c>{workDir}</c>/<c>{configDir}</c>/<c>{port}</c>,
/// dazu Mongo-URI und die Umgebungsdateien <c>local.env</c> und <c>server.env</c>.
/// </summary>
public sealed record PlaceholderContext(
    string Slot,
    string DataRoot,
    string WorkDir,
    string ConfigDir,
    int Port,
    string? MongoUri = null,
    string? LocalEnvFile = null,
    string? ServerEnvFile = null
);
