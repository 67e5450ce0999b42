using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Evralin.Runtime.Common.Contracts;

/// <summary>Inhalt von <c>state\pin.json</c>.</summary>
/// <param name="NotApplicableReported">
/// Ein Knoten, der den angepinnten Ring versionsbedingt (noch) nicht
/// umsetzen kann, meldet hier <see cref="AppliedNotApplicable"/>.
/// Wird nur geschrieben, wenn gesetzt.
/// </param>
public sealed record PinState(
    int Seq,
    PinInfo? Pin,
    string? RingVersion,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    string? NotApplicableReported = null)
{
    /// <summary>
    /// <see cref="NotApplicableReported"/>-Wert für einen Knoten, der den
    /// angepinnten Ring versionsbedingt (noch) nicht umsetzen kann.
    /// </summary>
    public const string AppliedNotApplicable = "nicht-umsetzbar";
}

/// <summary>Inhalt von <c>state\poll-request.json</c>.</summary>
public sealed record PollRequest(
    int SchemaVersion,
    string RequestedAt,
    string? By)
{
    /// <summary>
    /// Schema version for PollRequest.SchemaVersion in poll-request.json. Because this is a const,
    /// its value is copied into each assembly that references it when that assembly is compiled. A
    /// change therefore reaches other assemblies only after they are rebuilt. Files already on disk
    /// keep the number they were written with.
    /// </summary>
    public const int CurrentSchemaVersion = 1;
}

/// <summary>Inhalt eines Berichts in <c>state\outbox</c>.</summary>
public sealed record Report(
    int SchemaVersion,
    string SiteId,
    string Event,
    string At,
    string? ActiveVersion,
    Dictionary<string, string>? Details = null);

/// <summary>Inhalt von <c>state\rollback.json</c>.</summary>
public sealed record RollbackInfo(
    string? FromSlot,
    string? ToSlot,
    bool EverHealthy,
    string At);

/// <summary>
/// Marker, den der Agent schreibt, bevor er das Datenverzeichnis für einen
/// Restore anfaßt: Herkunfts-Slot, Daten-, Fehler- und Backup-Verzeichnis
/// sowie Zeitpunkt.
/// </summary>
public sealed record RestoreInProgress(
    string? FromSlot,
    string? DataDir,
    string? FailedDir,
    string? BackupDir,
    string At);

/// <summary>
/// Konfiguration je Standort: Anwendung, MongoDB, Updates, Backup,
/// Reporting, Pfade, Standort-Identität und optional die Lizenz.
/// </summary>
public sealed record SiteConfig(
    SiteApp App,
    SiteMongo Mongo,
    SiteUpdates Updates,
    SiteBackup Backup,
    SiteReporting Reporting,
    SitePaths Paths,
    SiteIdentity Site,
    SiteLicense? License = null);
