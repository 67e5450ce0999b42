using System.Text.Json;
using System.Text.Json.Serialization;
using Evralin.Runtime.Common.Files;

namespace ObbeNia.Core.Docker;

/// <summary>
/// Inhalt der Statusdatei der Docker-Übernahme.
/// </summary>
public sealed record DockerMigrationStatus(
    int SchemaVersion,
    DockerMigrationResult Result,
    int ExitCode,
    string Timestamp,
    string SetupVersion,
    string ComputerName,
    string Mode,
    string? DockerMigration,
    string? FailedStep,
    string? Message,
    string? DumpPath,
    IReadOnlyDictionary<string, long>? CountsBefore,
    IReadOnlyDictionary<string, long>? CountsAfter);

/// <summary>
/// Liest und schreibt die Statusdatei der Docker-Übernahme.
/// </summary>
public static class DockerMigrationStatusFile
{
    public const string DefaultPath = @"C:\ProgramData\Evralin\docker-migration.json";

    /// <summary>
    /// Statusdatei atomar schreiben.
    /// </summary>
    public static void Write(string path, DockerMigrationStatus status)
        => AtomicFile.WriteJson(path, status);

    /// <summary>
    /// Statusdatei einlesen; <c>null</c>, wenn sie fehlt oder nicht lesbar ist.
    /// </summary>
    public static DockerMigrationStatus? Read(string path)
        => AtomicFile.TryReadJson<DockerMigrationStatus>(path, out var status) ? status : null;
}
