using System.Text.Json;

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
/// <c>{DATA}</c>/<c>{WORK}</c>/<c>{CONFIG}</c>/<c>{SLOT}</c>/<c>{PORT}</c>/
/// <c>{MONGO_URI}</c>/<c>{LOCAL_ENV_FILE}</c>/<c>{SERVER_ENV_FILE}</c>.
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
