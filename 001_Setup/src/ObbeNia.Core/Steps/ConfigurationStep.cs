using System.Text.Json;
using Evralin.Runtime.Common.Contracts;
using Evralin.Runtime.Common.Files;
using ObbeNia.Core.Docker;

namespace ObbeNia.Core.Steps;

/// <summary>
/// §13.3/5 Konfiguration: <c>config\site.json</c> und <c>config\mongo.json</c>, ohne die Host und Updater nicht starten,
/// aus den Eingaben und der Aktivierung, dazu <c>config\license.json</c> aus dem Lizenzdokument der Aktivierung.
/// Was die Eingaben nicht kennen, bleibt aus einer vorhandenen site.json erhalten. Wird mongo.json angelegt oder
/// geändert, muss der Launcher neu starten.
/// </summary>
public sealed class ConfigurationStep : ISetupStep
{
    public string Name => "Konfiguration schreiben (§13.3/5)";

    /// <summary>
    /// The step always reports Pending, so the files are rewritten on every run.
    /// </summary>
    public Task<StepStatus> CheckAsync(SetupContext ctx, CancellationToken ct) => Task.FromResult(StepStatus.Pending);

    public Task ApplyAsync(SetupContext ctx, CancellationToken ct)
    {
        var inputs = ctx.Inputs;
        // Without an activation token, the reporting PSK comes from the old site.json, or is
        // empty.
        var token = ctx.ActivationToken is { } raw
            ? JsonSerializer.Deserialize<LicenseActivationToken>(raw, JsonDefaults.Options)
            : null;
        AtomicFile.TryReadJson<SiteConfig>(ctx.Paths.SiteConfigFile, out var old);
        Directory.CreateDirectory(ctx.Paths.ConfigDir);
        // Inputs set the port, backup root, reporting URL, data root, site name and license
        // server. The admin token, updates and other backup settings are kept from the old file.
        // The machine GUID takes precedence over the old site id.
        AtomicFile.WriteJson(ctx.Paths.SiteConfigFile, new SiteConfig(
            new SiteApp(inputs.AppPort, old?.App.AdminToken ?? ""),
            new SiteMongo(inputs.MongoPort),
            old?.Updates ?? new SiteUpdates(),
            (old?.Backup ?? new SiteBackup()) with { BackupRoot = inputs.BackupRoot },
            new SiteReporting(inputs.ReportingUrl, token?.ReportingPsk ?? old?.Reporting.Psk ?? ""),
            new SitePaths(inputs.DataRoot),
            new SiteIdentity(ctx.Machine.GetMachineGuid() ?? old?.Site.Id ?? "", inputs.SiteName),
            new SiteLicense(inputs.LicenseServerUrl)));

        var mongoFile = Path.Combine(ctx.Paths.ConfigDir, "mongo.json");
        var uri = $"mongodb://127.0.0.1:{inputs.MongoPort}/{DockerNames.TargetDb}";
        if (!AtomicFile.TryReadJson<MongoAccess>(mongoFile, out var mongo) || mongo.Uri != uri)
        {
            // Other fields of an existing file are kept; a new file starts with 1.
            AtomicFile.WriteJson(mongoFile, (mongo ?? new MongoAccess(1, uri)) with { Uri = uri });
            ctx.LauncherRestartRequired = true;
        }

        // Without a license document, an existing license.json is left as it is.
        if (ctx.LicenseDocument is { } document)
        {
            AtomicFile.WriteAllText(ctx.Paths.LicenseDocumentFile, document);
        }
        ctx.Log($"Konfiguration geschrieben: site.json, mongo.json{(ctx.LicenseDocument is null ? "" : ", license.json")}.");
        return Task.CompletedTask;
    }
}
