namespace Updater;

/// <summary>
/// All values are defaults that callers can override with a with-expression. Byte sizes use long
/// arithmetic (2L …), because 2 × 1024³ = 2,147,483,648 already exceeds int.MaxValue.
/// </summary>
public sealed record UpdaterOptions
{
    // §7.2 leichte Streuung des Standardtakts
    public TimeSpan PollJitterMax { get; init; } = TimeSpan.FromSeconds(60);
    // §7.2 Zeitschranke der ganzen Manifestabfrage
    public TimeSpan ManifestTimeout { get; init; } = TimeSpan.FromSeconds(30);
    // §9.3 Zeitschranke eines Download-Schritts ohne Fortschritt
    public TimeSpan DownloadStepTimeout { get; init; } = TimeSpan.FromSeconds(100);
    // §10.1 spaceReserveBytes, Standard 2 GiB
    public long SpaceReserveBytes { get; init; } = 2L * 1024 * 1024 * 1024;
    // §7.4 Warnschwelle für knappen Plattenplatz
    public long DiskWarnThresholdBytes { get; init; } = 20L * 1024 * 1024 * 1024;
    // §7.4 Takt der Plattenprüfung
    public TimeSpan DiskCheckInterval { get; init; } = TimeSpan.FromHours(24);
    // §7.4 Alter, bis zu dem ein .partial geschützt bleibt (§10.3)
    public TimeSpan PartialProtectionAge { get; init; } = TimeSpan.FromDays(7);
    // §7.7.2 Takt der erneuten Warnung bei stockender Versorgung (supply-stalled)
    public TimeSpan SupplyStalledRewarnInterval { get; init; } = TimeSpan.FromHours(24);
    // §13.2 Mindesttakt der license-document-Abfrage (60 min) — längstens so lange bleibt eine Neusignierung unbemerkt
    public TimeSpan LicenseDocumentInterval { get; init; } = TimeSpan.FromMinutes(60);
    // §7.7.2 Takt der erneuten Warnung bei Ablehnung ohne Ablauf (license-rejected)
    public TimeSpan LicenseRejectedRewarnInterval { get; init; } = TimeSpan.FromHours(24);
    // §7.7.2 Takt der erneuten Warnung bei nahem Ablauf (license-expiring)
    public TimeSpan LicenseExpiringRewarnInterval { get; init; } = TimeSpan.FromHours(24);
    /// <summary>
    /// Counted in whole days, unlike the TimeSpan intervals.
    /// </summary>
    public int LicenseValidUntilWarnDays { get; init; } = 14; // §7.7.2(7일→14일)
    // §10 Abfragetakt der Request-Datei — holt nach, was der Ereignis-Watcher zeitweise verpasst (§7.2)
    public TimeSpan PollRequestCheckSlice { get; init; } = TimeSpan.FromSeconds(2);
    // Höchstverzögerung, mit der selten verlorene Dateisystem-Ereignisse zusätzlich nachgeholt werden
    public TimeSpan PollRequestMaxAge { get; init; } = TimeSpan.FromMinutes(10);
    // Mindestabstand zwischen Abfrageanforderungen aus dem Betrieb
    public TimeSpan PollRequestMinInterval { get; init; } = TimeSpan.FromSeconds(30);
    // §13.3 download-progress alle 2 s aktualisieren
    public TimeSpan ProgressWriteInterval { get; init; } = TimeSpan.FromSeconds(2);
    /// <summary>
    /// Counted in whole days.
    /// </summary>
    public int LicenseDocumentExpiresWarnDays { get; init; } = 7; // §13.4
    // §7.7.2 Warnung bei Abweichung vom Zeitplan (etwa nicht unterstütztes propagationMode) — ohne Ablauf einmal täglich je ID (§13.4)
    public TimeSpan DeviationRewarnInterval { get; init; } = TimeSpan.FromHours(24);
    // Voraussetzungen der Engine (.NET-Runtime): Prüftakt, Wiederholtakt bei Fehlen, Takt der erneuten Warnung
    public TimeSpan PrerequisiteCheckInterval { get; init; } = TimeSpan.FromHours(24);
    /// <summary>
    /// With the defaults, a missing prerequisite is rechecked hourly instead of every 24 hours.
    /// </summary>
    public TimeSpan PrerequisiteRetryInterval { get; init; } = TimeSpan.FromHours(1);
    /// <summary>
    /// The repeated warning keeps its own 24-hour spacing, independent of the hourly retry.
    /// </summary>
    public TimeSpan PrerequisiteRewarnInterval { get; init; } = TimeSpan.FromHours(24);
    // §7.3 Mutex gegen einen zweiten Updater
    public string MutexName { get; init; } = @"Global\EvralinUpdater";
}
