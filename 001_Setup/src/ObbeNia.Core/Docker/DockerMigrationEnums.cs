/*
 * Enumerations for the Docker migration: how far an existing Docker installation was detected,
 * whether migration was confirmed or only applies when Docker is present, and how the run ended.
 * Each result member carries a JsonStringEnumMemberName, so with a JsonStringEnumConverter it is
 * written as the kebab-case string, such as "rolled-back".
 */
using System.Text.Json.Serialization;

namespace ObbeNia.Core.Docker;

/// <summary>
/// WizardDockerProbe returns early for None and Incomplete, and only Found goes on to the
/// precondition check.
/// </summary>
public enum DockerDetectionKind
{
    None,
    Incomplete,
    Found,
}

public enum DockerMigrationMode
{
    /// <summary>Der Administrator hat bestätigt: jetzt umziehen.</summary>
    Migrate,

    MigrateIfPresent,
}

/// <summary>
/// The attribute strings form the serialized contract, so changing one changes the JSON while
/// renaming a member does not.
/// </summary>
public enum DockerMigrationResult
{
    /// <summary>Die Daten sind einsatzfähig im Zielordner.</summary>
    [JsonStringEnumMemberName("migrated")] Migrated,

    [JsonStringEnumMemberName("rolled-back")] RolledBack,

    [JsonStringEnumMemberName("rollback-failed")] RollbackFailed,

    [JsonStringEnumMemberName("declined")] Declined,

    [JsonStringEnumMemberName("no-docker-installation")] NoDockerInstallation,

    [JsonStringEnumMemberName("docker-incomplete")] DockerIncomplete,

    [JsonStringEnumMemberName("docker-unreachable")] DockerUnreachable,

    [JsonStringEnumMemberName("docker-db-not-ready")] DockerDbNotReady,

    [JsonStringEnumMemberName("docker-credentials-missing")] DockerCredentialsMissing,

    [JsonStringEnumMemberName("insufficient-disk-space")] InsufficientDiskSpace,

    [JsonStringEnumMemberName("docker-migration-required")] DockerMigrationRequired,

    [JsonStringEnumMemberName("docker-not-found")] DockerNotFound,

    [JsonStringEnumMemberName("aborted")] Aborted,
}
