using System.Text.Json;
using System.Text.Json.Serialization;
using Evralin.Runtime.Common.Files;
using Evralin.Runtime.Common.Licensing;
using Evralin.Runtime.Common.Net;
using ObbeNia.Core.Docker;

namespace ObbeNia.Core;

/// <summary>
/// Der Stillmodus (/SILENT + config.json), das Gegenstück zur Wizard-Maske: JSON laden und prüfen,
/// in <see cref="SetupInputs"/> (inkl. HTTPS-Prüfung),
/// plus ein Support-Bundle bei jedem Fehlschlag, damit unbeaufsichtigte Installationen kein stilles Loch sind.
/// </summary>
public sealed record SilentConfig(
    string LicenseKey,
    string InstallRoot,
    string DataRoot,
    string BackupRoot,
    string LicenseServerUrl,
    string ReportingUrl,
    int AppPort = 443,
    int MongoPort = 27017,
    string SiteName = "",
    string? UpdateServerUrl = null,
    string? Ring = null,
    string? DockerMigration = null)
{
    /// <summary>
    /// Ins Datenmodell des Installers; der Migrationsmodus wird aus dem Dateiwert übernommen.
    /// </summary>
    public SetupInputs ToInputs()
    {
        // The parse result is not checked here, because Load has already rejected any mode
        // TryParse cannot read.
        DockerMigrationModes.TryParse(DockerMigration, out var docker);

        // The key is normalized the same way Load checked it.
        return new(LicenseKeyFormat.Normalize(LicenseKey),
                   InstallRoot,
                   DataRoot,
                   string.IsNullOrWhiteSpace(BackupRoot) ? null : BackupRoot.Trim(),
                   LicenseServerUrl,
                   ReportingUrl,
                   AppPort,
                   MongoPort,
                   SiteName,
                   docker);
    }

    /// <summary>Ignorierte Felder — als Hinweis statt stillem Abschneiden.</summary>
    public IReadOnlyList<string> IgnoredFieldWarnings()
    {
        var warnings = new List<string>();

        // This warns only when the field has a value. An explicit JSON null looks the same as an
        // absent field.
        if (UpdateServerUrl is not null)
        {
            warnings.Add("HINWEIS: \"updateServerUrl\" in der Antwortdatei wird ignoriert — Updates kommen "
                       + "seit Teil C über den Lizenzserver (licenseServerUrl).");
        }

        if (Ring is not null)
        {
            warnings.Add("HINWEIS: \"ring\" in der Antwortdatei wird ignoriert — den Update-Kanal legt der "
                       + "Lizenzserver je Lizenz fest.");
        }

        return warnings;
    }

    /// <summary>
    /// Die Datei lesen und prüfen. Gelingt es nicht, kommt der Grund als Text — Aufrufer bauen daraus das
    /// Support-Bundle UND den Fehlercode.
    /// </summary>
    public static (SilentConfig? Config, string? Error) Load(string path)
    {
        // Every failure comes back as text with the path, never as an exception.
        if (!File.Exists(path)) return (null, $"Konfigurationsdatei \"{path}\" existiert nicht.");

        SilentConfig? cfg;
        try
        {
            // Die gemeinsamen JSON-Optionen des Laufzeit-Pakets.
            cfg = JsonSerializer.Deserialize<SilentConfig>(File.ReadAllText(path), JsonDefaults.Options);
        }
        catch (JsonException ex)
        {
            return (null, $"Konfigurationsdatei \"{path}\" ist kein gültiges JSON: {ex.Message}");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return (null, $"Konfigurationsdatei \"{path}\" ist nicht lesbar: {ex.Message}");
        }

        // Deserialize yields null when the file holds the JSON literal null.
        if (cfg is null) return (null, $"Konfigurationsdatei \"{path}\" ist leer.");

        // ALLE fehlenden Pflichtfelder sammeln, nicht nur das erste.
        var missing = new List<string>();
        // Require only collects names, so all missing fields are reported together.
        Require(cfg.LicenseKey, "licenseKey");
        Require(cfg.InstallRoot, "installRoot");
        Require(cfg.DataRoot, "dataRoot");
        Require(cfg.LicenseServerUrl, "licenseServerUrl");
        Require(cfg.ReportingUrl, "reportingUrl");

        if (missing.Count > 0)
        {
            return (null, $"Pflichtfelder fehlen in \"{path}\": {string.Join(", ", missing)}");
        }

        // Dieselbe Schlüsselprüfung wie der Wizard, BEVOR etwas installiert wird: ein Tippfehler fällt
        // hier mit Zeichenanzahl und Ursache auf, nicht erst später.
        var problems = new List<string>();
        // The raw key is checked; the hint gets the length after normalization.
        var keyCheck = LicenseKeyFormat.Check(cfg.LicenseKey, out var normalized);

        if (keyCheck != LicenseKeyCheck.Ok)
        {
            problems.Add("licenseKey: " + LicenseKeyFormat.Hint(keyCheck, normalized.Length));
        }

        if (!Path.IsPathRooted(cfg.InstallRoot)) problems.Add("installRoot muss ein absoluter Pfad sein");
        if (!Path.IsPathRooted(cfg.DataRoot)) problems.Add("dataRoot muss ein absoluter Pfad sein");

        // Only null or empty skips the check. A value of spaces fails here, even though ToInputs
        // would treat it as absent.
        if (!string.IsNullOrEmpty(cfg.BackupRoot) && !Path.IsPathRooted(cfg.BackupRoot))
        {
            problems.Add("backupRoot muss (wenn gesetzt) ein absoluter Pfad sein");
        }

        // Valid ports are 1 to 65535; 0 and negative values are rejected.
        if (cfg.AppPort is < 1 or > 65535) problems.Add("appPort muss zwischen 1 und 65535 liegen");
        if (cfg.MongoPort is < 1 or > 65535) problems.Add("mongoPort muss zwischen 1 und 65535 liegen");

        foreach ((string url, string field) in new[] { (cfg.LicenseServerUrl,
                                                        "licenseServerUrl"),
                                                      (cfg.ReportingUrl, "reportingUrl") })
        {
            if (!HttpsPolicy.IsHttpsOrLoopback(url)) problems.Add($"{field} erfordert HTTPS (http nur Loopback)");
        }

        if (!DockerMigrationModes.TryParse(cfg.DockerMigration, out _))
        {
            problems.Add("dockerMigration muss \"migrate\" oder \"migrateIfPresent\" sein "
               + $"(gefunden \"{cfg.DockerMigration}\")");
        }

        // Missing fields are joined with ", " above; value problems are joined with "; " here.
        return problems.Count > 0 ? (null, $"Ungültige Werte in \"{path}\": " + string.Join("; ", problems))
             : (cfg, null);

        void Require(string? value, string field)
        {
            if (string.IsNullOrWhiteSpace(value)) missing.Add(field);
        }
    }
}
