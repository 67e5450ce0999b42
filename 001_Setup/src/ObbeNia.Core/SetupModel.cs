using ObbeNia.Core.Docker;

namespace ObbeNia.Core;

/// <summary>Die Eingaben des Installers — aus dem Assistenten (<see cref="WizardFlow.BuildInputs"/>) oder dem Stillmodus.</summary>
/// <param name="BackupRoot"><c>null</c> = <c>&lt;DataRoot&gt;\backup</c>.</param>
public sealed record SetupInputs(
    string LicenseKey,
    string InstallRoot,
    string DataRoot,
    string? BackupRoot,
    string LicenseServerUrl,
    string ReportingUrl,
    int AppPort,
    int MongoPort,
    string SiteName,
    DockerMigrationMode? DockerMigration);

/// <summary>Zeitschranken und Grenzwerte des Installers.</summary>
public sealed record SetupOptions
{
    public TimeSpan LicenseTimeout { get; init; } = TimeSpan.FromSeconds(30);
    public long PreflightMinFreeBytes { get; init; } = 4L * 1024 * 1024 * 1024;
    public TimeSpan PreflightProbeTimeout { get; init; } = TimeSpan.FromSeconds(15);
    public TimeSpan VcRuntimeInstallTimeout { get; init; } = TimeSpan.FromMinutes(10);
    public TimeSpan ServiceStartTimeout { get; init; } = TimeSpan.FromSeconds(60);
    public TimeSpan LauncherStopTimeout { get; init; } = TimeSpan.FromMinutes(3);
    public TimeSpan HealthyTimeout { get; init; } = TimeSpan.FromMinutes(10);
    public TimeSpan HealthyPollInterval { get; init; } = TimeSpan.FromSeconds(2);
    public TimeSpan DockerRestoreWaitLimit { get; init; } = TimeSpan.FromHours(4);
    public TimeSpan InitialAccountReachTimeout { get; init; } = TimeSpan.FromMinutes(2);
    public TimeSpan InitialAccountRetryInterval { get; init; } = TimeSpan.FromSeconds(2);
}

/// <summary>Ergebnis eines Installer-Laufs: bei einem Fehlschlag der Schritt, die Meldung und der Exitcode.</summary>
public sealed record SetupResult(bool Success, int ExitCode, string? FailedStep, string? Message);

/// <summary>Die Exitcodes des Setups, die der Code benennt; die übrigen setzen die Schritte als Zahl.</summary>
public enum SetupExitCode
{
    Success = 0,
    Failed = 1,
    LicenseRejected = 3,
}

public static class ExitCodes
{
    public const int Success = (int)SetupExitCode.Success;
}

/// <summary>Eine bestehende Installation: der Launcher-Dienst und seine Bootstrap-Datei.</summary>
public static class ExistingInstallation
{
    public static bool IsPresent(Windows.IPreflightProbes probes, string installRoot) =>
        probes.ServiceExists(Steps.ServiceDefinitions.LauncherName)
        && File.Exists(Path.Combine(installRoot, "launcher", "launcher-config.json"));
}
