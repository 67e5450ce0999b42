namespace ObbeNia.Core.Docker;

/// <summary>Fixe, von der Erzeugerversion belegte Container-/Datenbanknamen.</summary>
public static class DockerNames
{
    /// <summary>
    /// Name of the database container. Journal entries, start and exec calls, and the port lookup
    /// refer to it.
    /// </summary>
    public const string DbContainer = "hevos-db";
    public const string ServerContainer = "hevos-server";
    /// <summary>
    /// DataSizeScript and CountsScript in DockerOps spell "pvs-prod" literally, so changing this
    /// value alone does not move them.
    /// </summary>
    public const string SourceDb = "pvs-prod";
    /// <summary>Zieldatenbank.</summary>
    public const string TargetDb = "evralin";

    public const string ComposeRelative = @"docker\docker-compose.yml";
    /// <summary>Mongo-Passwörter wohnen NICHT in der Compose-Datei, sondern in .env.</summary>
    public const string EnvRelative = ".env";

    /// <summary>Standard-Configroot der Erzeugerversion.</summary>
    public const string DefaultConfigRoot = @"C:\PvsConfig";

    public const string ProtectedTask = "HevosExtraxJob";

    /// <summary>Von der Installation anzuhaltende Aufgaben: Docker-Desktop-Autostart, Logpflege
    /// und die Updater-Prüfaufgaben.</summary>
    public static readonly IReadOnlyList<string> TasksToDisable = new[]
    {
        "DockerDesktopAutostart", "DockerCleanLogs",
        "HevosPvsUpdate-CHECK", "HevosPvsUpdate-PERFORM",
        "EvralinUpdater-NIGHTLY", "EvralinUpdater-BOOT",
    };

    /// <summary>
    /// Gives the same path as ComposeRelative appended to configRoot. Path.Combine accepts a root
    /// with or without a trailing separator, e.g. C:\PvsConfig gives
    /// C:\PvsConfig\docker\docker-compose.yml.
    /// </summary>
    public static string ComposePath(string configRoot) => Path.Combine(configRoot, "docker", "docker-compose.yml");
    public static string EnvPath(string configRoot) => Path.Combine(configRoot, EnvRelative);
}
