using Evralin.Runtime.Common.Licensing;
using Evralin.Runtime.Common.Net;
using ObbeNia.Core.Docker;

namespace ObbeNia.Core;

/// <summary>
/// Der Wizard als reine Zustandsmaschine + Prüfungen — die GUI (ObbeNia.Wizard, Windows) rendert sie nur, damit die
/// Sieben-Schritte-Reihenfolge, Validierung und "Weiter"-Regeln mit xUnit ohne Fenster getestet werden können.
/// </summary>
public sealed class WizardFlow
{
    // Vom Lizenzserver gemeldeter Grund — zeigt die Maske LIZENZ nach einer Ablehnung, bis der Nutzer den Schlüssel anfasst.
    private string? _licenseRejectionHint;
    public string LicenseKey { get; set; } = "";
    public string InstallRoot { get; set; } = @"C:\Program Files\Evralin";
    public string DataRoot { get; set; } = @"C:\ProgramData\Evralin";
    public string BackupRoot { get; set; } = "";

    public string LicenseServerUrl { get; set; } = "https://lizenzen.example";
    public string ReportingUrl { get; set; } = "https://lizenzen.example/api/report";
    public int AppPort { get; set; } = 443;
    public int MongoPort { get; set; } = 27017;
    public string SiteName { get; set; } = "";

    public WizardPage Current { get; private set; } = WizardPage.Welcome;

    /// <summary>Setup-Exe auf einer schon installierten Maschine — kein Install-Assistent, der durchlaeuft, als waere nichts.</summary>
    public bool ExistingInstallation { get; set; }

    public string AppUrl => AppPort == 443 ? "https://localhost/" : $"https://localhost:{AppPort}/";

    /// <summary>Die gefundene Docker-Installation, oder null wenn keine ermittelt wurde.</summary>
    public WizardDockerInfo? Docker { get; set; }

    /// <summary>Der Nutzer hat die Migration bestaetigt — der Installer übernimmt den Docker-Bestand.</summary>
    public bool DockerMigrationAccepted { get; private set; }

    private bool DockerFound => Docker is { Found: true };

    /// <summary>
    /// Warum "Weiter" auf der aktuellen Seite nicht möglich ist — oder null.
    /// </summary>
    public string? ValidationHint => Current switch
    {
        WizardPage.Welcome => ExistingInstallation ? "Evralin ist auf diesem Rechner bereits installiert." : null,
        WizardPage.License => ValidateLicensePage(),
        WizardPage.Settings => ValidateSettingsPage(),
        // Kein toter Weiter-Knopf: der Grund steht auf der Seite.
        WizardPage.DockerMigration => Docker?.BlockingReason,
        _ => null
    };

    /// <summary>
    /// Progress and Result never advance through Next; Result is reached only through ShowResult.
    /// </summary>
    public bool CanNext => Current is not (WizardPage.Progress or WizardPage.Result) && ValidationHint is null;

    public bool CanBack => Current is WizardPage.License or WizardPage.Settings or WizardPage.DockerMigration or WizardPage.Summary;

    public void Next()
    {
        // Unlike Back, which silently ignores an illegal step, Next throws, with the blocking hint
        // as the message.
        if (!CanNext) throw new InvalidOperationException(ValidationHint ?? "Kein Weiter möglich.");

        Current = Current switch
        {
            WizardPage.Welcome => WizardPage.License,
            WizardPage.License => WizardPage.Settings,

            // Keine Docker-Spur -> die Migrations-Maske gar nicht zeigen (kein Nutzerschritt "nichts tun").
            WizardPage.Settings => DockerFound ? WizardPage.DockerMigration : WizardPage.Summary,

            WizardPage.DockerMigration => AcceptDocker(),
            WizardPage.Summary => WizardPage.Progress,
            _ => Current
        };
    }

    /// <summary>Der Nutzer bestätigt die Docker-Migration.</summary>
    private WizardPage AcceptDocker()
    {
        DockerMigrationAccepted = true;
        return WizardPage.Summary;
    }

    public void Back()
    {
        if (!CanBack) return;

        Current = Current switch
        {
            WizardPage.License => WizardPage.Welcome,
            WizardPage.Settings => WizardPage.License,
            WizardPage.DockerMigration => WizardPage.Settings,
            WizardPage.Summary => DockerFound ? WizardPage.DockerMigration : WizardPage.Settings,
            _ => Current
        };

        // Every step back clears the confirmation, including Summary back to the migration page,
        // so the user must press Next on the migration page again before it counts.
        DockerMigrationAccepted = false;
    }

    public void ShowResult() => Current = WizardPage.Result;

    /// <summary>
    /// Der Lizenzserver hat den Schlüssel abgelehnt — Grund als verständlicher Text zurück auf die Maske LIZENZ.
    /// </summary>
    public void OnLicenseRejected(string reason)
    {
        _licenseRejectionHint = $"Lizenz abgelehnt: {reason}";
        // Jumps to the license page from any page, including Progress, so the user can correct the
        // key there.
        Current = WizardPage.License;
    }

    /// <summary>Vom Nutzer eben angefasst → die alte Ablehnung ist hinfällig (nicht verewigt auf der Seite stehen lassen).</summary>
    public void ClearLicenseRejection() => _licenseRejectionHint = null;

    /// <summary>
    /// Wizard-Eingaben → die Eingaben des Installers — dasselbe Datenmodell wie im Stillmodus.
    /// </summary>
    public SetupInputs BuildInputs()
    {
        string key        = LicenseKeyFormat.Normalize(LicenseKey);
        string install    = InstallRoot.Trim();
        string data       = DataRoot.Trim();
        // A blank backup field becomes null, not an empty path.
        string? backup    = string.IsNullOrWhiteSpace(BackupRoot) ? null : BackupRoot.Trim();
        string licenseUrl = LicenseServerUrl.Trim();
        string report     = ReportingUrl.Trim();
        string site       = SiteName.Trim();

        // Null means no migration; Migrate is set only after the user passed the migration page
        // with Next.
        DockerMigrationMode? docker = DockerMigrationAccepted ? DockerMigrationMode.Migrate : null;

        return new SetupInputs(key, install, data, backup, licenseUrl, report, AppPort, MongoPort, site, docker);
    }

    private string? ValidateLicensePage()
    {
        // A server rejection outranks the format checks and keeps Next blocked until
        // ClearLicenseRejection runs, even if the key is now well-formed.
        if (_licenseRejectionHint is { } rejected) return rejected;

        if (LicenseKey.Trim().Length == 0) return "Bitte den Lizenzschlüssel aus Ihren Unterlagen eingeben.";

        // The length reported in the hint is that of the normalized key, not of the raw input.
        return LicenseKeyFormat.Hint(LicenseKeyFormat.Check(LicenseKey, out string norm), norm.Length);
    }

    private string? ValidateSettingsPage()
    {
        if (!Path.IsPathRooted(InstallRoot.Trim())) return "Das Installationsverzeichnis muss ein absoluter Pfad sein.";

        if (!Path.IsPathRooted(DataRoot.Trim())) return "Das Datenverzeichnis muss ein absoluter Pfad sein.";

        // Trailing separators are trimmed and case is ignored, so "C:\Evralin\" and "c:\evralin"
        // count as the same directory.
        if (string.Equals(Path.TrimEndingDirectorySeparator(InstallRoot.Trim()),
                          Path.TrimEndingDirectorySeparator(DataRoot.Trim()),
                          StringComparison.OrdinalIgnoreCase))
        {
            return "Installations- und Datenverzeichnis müssen verschieden sein.";
        }

        if (!string.IsNullOrWhiteSpace(BackupRoot) && !Path.IsPathRooted(BackupRoot.Trim()))
        {
            return "Das Backup-Verzeichnis muss (wenn gesetzt) ein absoluter Pfad sein.";
        }

        // Checks run in order and only the first failure is returned, so the user sees one hint at
        // a time.
        if (AppPort is < 1 or > 65535 || MongoPort is < 1 or > 65535) return "Ports müssen zwischen 1 und 65535 liegen.";

        foreach ((string url, string field) in new[] { (LicenseServerUrl, "Lizenzserver"), (ReportingUrl, "Reporting") })
        {
            if (!HttpsPolicy.IsHttpsOrLoopback(url.Trim()))
            {
                return $"Die {field}-URL erfordert HTTPS (http nur für lokale Testserver).";
            }
        }

        return null;
    }
}
