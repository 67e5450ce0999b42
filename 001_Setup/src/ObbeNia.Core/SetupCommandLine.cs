using Evralin.Runtime.Common.Contracts;
using Evralin.Runtime.Common.Files;
using Evralin.Runtime.Common.Slots;
using ObbeNia.Core.Docker;
using ObbeNia.Core.InitialAccount;
using ObbeNia.Core.Repair;
using ObbeNia.Core.Steps;
using ObbeNia.Core.Uninstall;
using ObbeNia.Core.Windows;

namespace ObbeNia.Core;

/// <summary>Was der Rechner dem Setup gibt: die Windows-Nahtstellen (unter Windows die echten, sonst Stand-ins).</summary>
/// <param name="VcRedist">Sucht den mitgebrachten VC-Installer in den genannten Verzeichnissen.</param>
/// <param name="Docker">Die Docker-Umgebung zum Modus ("silent", "wizard").</param>
public sealed record SetupPlatform(
    ILicenseStore LicenseStore,
    IMachineIdentity Machine,
    IPreflightProbes Probes,
    IHardeningApplier Hardening,
    IServiceManager Services,
    IDelayedRemoval? DelayedRemoval = null,
    IShortcutManager? Shortcuts = null,
    IVcRuntime? VcRuntime = null,
    Func<string[], VcRuntimeInstaller?>? VcRedist = null,
    Func<string, DockerMigrationEnvironment?>? Docker = null);

/// <summary>
/// Die Kommandozeile des Setups: <c>/SILENT &lt;config.json&gt;</c>, <c>repair</c> und <c>uninstall</c> (behält die Lizenz).
/// Jeder Lauf schreibt ein Setup-Log; die Ausgabe geht zusätzlich auf die Konsole. STRG+C bricht ab.
/// </summary>
public static class SetupCommandLine
{
    public const string Usage = "Aufruf: EvralinServerSetup.exe [/SILENT <config.json> | repair | uninstall]";

    /// <param name="platform">Baut die Nahtstellen mit dem Log des Laufs.</param>
    /// <param name="installRoot">Sonst aus dem Ort der Exe (<c>&lt;I&gt;\setup\EvralinServerSetup.exe</c>).</param>
    /// <param name="dataRoot">Sonst aus <c>launcher\launcher-config.json</c>.</param>
    public static async Task<int> RunAsync(IReadOnlyList<string> args, string exePath, Func<Action<string>, SetupPlatform> platform,
        string? installRoot = null, string? dataRoot = null)
    {
        // Only the first argument picks the command, compared case-insensitively. No arguments
        // gives an empty command, which fails the check below.
        var command = args.Count > 0 ? args[0].ToLowerInvariant() : "";
        // /silent also needs the config path as its second argument. Any other input prints the
        // usage and returns 2 before a log file exists.
        if (command is not ("/silent" or "repair" or "uninstall") || (command == "/silent" && args.Count < 2))
        {
            Console.Error.WriteLine(Usage);
            return 2;
        }

        using var setupLog = SetupLog.Open(Console.Out);
        setupLog.Write("Setup-Log: " + setupLog.Path);
        using var cts = new CancellationTokenSource();
        ConsoleCancelEventHandler cancel = (_, e) =>
        {
            // Cancelling the event keeps the process alive. The run then stops through the token,
            // and the finally block still unhooks the handler.
            e.Cancel = true;
            setupLog.Write("STRG+C — der Lauf wird abgebrochen.");
            cts.Cancel();
        };
        Console.CancelKeyPress += cancel;
        try
        {
            // The seams get this run's log writer, so their lines land in the same file as the
            // setup's own.
            var seams = platform(setupLog.Write);
            if (command == "/silent") return await SilentAsync(args[1], exePath, seams, setupLog, cts.Token);

            // Only repair and uninstall derive the roots here; silent mode takes them from its
            // answer file.
            var roots = InstalledRoots(exePath, installRoot, dataRoot);
            setupLog.Write($"{command}: Installationsverzeichnis {roots.InstallRoot}, Datenverzeichnis {roots.DataRoot}.");
            return command == "repair"
                ? await RepairAsync(seams, exePath, roots.InstallRoot, roots.DataRoot, setupLog.Write, cts.Token)
                : await UninstallAsync(seams, exePath, roots.InstallRoot, roots.DataRoot, false, setupLog.Write, cts.Token);
        }
        finally
        {
            // The handler is removed before cts is disposed at the end of the method, so a later
            // STRG+C cannot reach a disposed source.
            Console.CancelKeyPress -= cancel;
        }
    }

    /// <summary>Antwortdatei laden, Warnungen, Lauf; scheitert der Lauf, ein Support-Bundle neben der Exe.</summary>
    public static async Task<int> SilentAsync(string configPath, string exePath, SetupPlatform platform, SetupLog log, CancellationToken ct)
    {
        // The full path is resolved first, so a relative exePath still yields a directory for the
        // support bundle.
        var besideExe = Path.GetDirectoryName(Path.GetFullPath(exePath))!;
        var (config, error) = SilentConfig.Load(configPath);
        if (config is null)
        {
            log.Write("FEHLER: " + error);
            return (int)SetupExitCode.Failed;
        }
        // Warnings are logged before the run, so they appear even if a step fails.
        foreach (var warning in config.IgnoredFieldWarnings())
        {
            log.Write(warning);
        }

        var inputs = config.ToInputs();
        var (engine, ctx) = Compose(platform, inputs, exePath, "silent", log.Write);
        var result = await engine.RunAsync(ctx, ct);
        if (result.Success)
        {
            log.Write("Installation abgeschlossen." + (ctx.InitialAccount is { } account ? " " + InitialAccountText.Silent(account) : ""));
            return (int)SetupExitCode.Success;
        }
        SupportBundle.TryCreate(besideExe, log.Path, inputs.DataRoot, "Schritt: " + result.FailedStep + "\n" + result.Message, log.Write, inputs);
        // A failed run returns the engine's exit code from the failing step, not the generic
        // Failed code.
        return result.ExitCode;
    }

    /// <summary>Jeden Befund ausgeben; 0 = alles in Ordnung oder repariert, 1 = Unreparierbares.</summary>
    public static async Task<int> RepairAsync(SetupPlatform platform, string exePath, string installRoot, string dataRoot,
        Action<string> log, CancellationToken ct)
    {
        var ctx = ComposeInstalled(platform, exePath, installRoot, dataRoot, log);
        var (findings, exitCode) = await new RepairEngine(ctx, JunctionManager.PointTo).RunAsync(ct);
        foreach (var finding in findings)
        {
            log($"{finding.Bereich}: {finding.Befund}{(finding.Repariert ? " [repariert]" : "")}");
        }
        return exitCode;
    }

    /// <summary>Die Deinstallation; 0 = sauber, sonst blieben Reste.</summary>
    public static Task<int> UninstallAsync(SetupPlatform platform, string exePath, string installRoot, string dataRoot, bool purgeLicense,
        Action<string> log, CancellationToken ct) =>
        new UninstallEngine(ComposeInstalled(platform, exePath, installRoot, dataRoot, log)).RunAsync(purgeLicense, ct);

    /// <summary>
    /// Die Wurzeln einer Installation: aus dem Ort der Exe (<c>&lt;I&gt;\setup</c>) und der Bootstrap-Datei, sonst die Vorgaben
    /// des Assistenten — liegt die Exe in keiner Installation (etwa im Download), nie der Ordner über ihr, den uninstall löschte.
    /// </summary>
    public static (string InstallRoot, string DataRoot) InstalledRoots(string exePath, string? installRoot = null, string? dataRoot = null)
    {
        var defaults = new WizardFlow();
        // Two levels above the exe: <I>\setup\EvralinServerSetup.exe gives <I>.
        var aboveExe = Path.GetDirectoryName(Path.GetDirectoryName(Path.GetFullPath(exePath)))!;
        // The folder counts as an installation only if it has the bootstrap file or a versions
        // folder. Otherwise the wizard default applies, so uninstall never targets the folder
        // above a downloaded exe.
        installRoot ??= File.Exists(Path.Combine(aboveExe, "launcher", "launcher-config.json"))
                        || Directory.Exists(Path.Combine(aboveExe, "versions")) ? aboveExe : defaults.InstallRoot;
        // The data root is read from the chosen install root, even when installRoot was passed in.
        // An unreadable file falls back to the wizard default.
        dataRoot ??= AtomicFile.TryReadJson<LauncherBootstrap>(Path.Combine(installRoot, "launcher", "launcher-config.json"), out var bootstrap)
            ? bootstrap.DataRoot
            : defaults.DataRoot;
        return (installRoot, dataRoot);
    }

    /// <summary>
    /// VcRedist gets both directories in this order: beside the exe, then
    /// &lt;InstallRoot&gt;\setup.
    /// </summary>
    internal static (SetupEngine Engine, SetupContext Context) Compose(SetupPlatform platform, SetupInputs inputs, string exePath,
        string mode, Action<string> log) =>
        SetupComposition.Compose(inputs, new SetupOptions(), log, platform.LicenseStore, platform.Machine, platform.Probes,
            platform.Hardening, platform.Services, exePath, platform.DelayedRemoval, platform.Shortcuts, platform.Docker?.Invoke(mode),
            platform.VcRuntime,
            platform.VcRedist?.Invoke([Path.GetDirectoryName(Path.GetFullPath(exePath))!, Path.Combine(inputs.InstallRoot, "setup")]));

    /// <summary>Der Kontext einer bestehenden Installation: die Eingaben aus ihrer site.json und dem Lizenzspeicher.</summary>
    private static SetupContext ComposeInstalled(SetupPlatform platform, string exePath, string installRoot, string dataRoot,
        Action<string> log)
    {
        var defaults = new WizardFlow();
        // A missing or unreadable site.json leaves site null. Every field then takes the wizard
        // default or an empty value.
        AtomicFile.TryReadJson<SiteConfig>(Path.Combine(dataRoot, "config", "site.json"), out var site);
        // Without a stored license the key is empty. The final null leaves the Docker migration
        // mode unset for repair and uninstall.
        var inputs = new SetupInputs(platform.LicenseStore.Read()?.LicenseKey ?? "", installRoot, dataRoot, site?.Backup.BackupRoot,
            site?.License?.ServerUrl ?? defaults.LicenseServerUrl, site?.Reporting.Url ?? defaults.ReportingUrl,
            site?.App.Port ?? defaults.AppPort, site?.Mongo.Port ?? defaults.MongoPort, site?.Site.Name ?? "", null);
        // Repair and uninstall both compose with mode "repair", so the Docker factory gets the
        // same environment for both.
        return Compose(platform, inputs, exePath, "repair", log).Context;
    }
}

/// <summary>Das Setup-Log eines Laufs (<c>%TEMP%\EvralinSetup-&lt;Zeit&gt;.log</c>), geteilt lesbar für das Support-Bundle.</summary>
public sealed class SetupLog : IDisposable
{
    private readonly StreamWriter _writer;
    private readonly TextWriter? _echo;
    private readonly object _gate = new();

    private SetupLog(string path, TextWriter? echo)
    {
        Path = path;
        _echo = echo;
        // Appending, plus sharing ReadWrite and Delete, lets the support bundle read the file
        // while it is open. AutoFlush keeps that copy current.
        _writer = new StreamWriter(new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete))
        {
            AutoFlush = true,
        };
    }

    public string Path { get; }

    /// <param name="echo">Jede Zeile zusätzlich hierhin (die Konsole des Stillmodus).</param>
    public static SetupLog Open(TextWriter? echo = null) =>
        new(System.IO.Path.Combine(System.IO.Path.GetTempPath(), $"EvralinSetup-{DateTime.Now:yyyyMMdd-HHmmss-fff}.log"), echo);

    public void Write(string message)
    {
        // The lock keeps file and echo lines in the same order when several callers log at once.
        lock (_gate)
        {
            _writer.WriteLine($"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss} {message}");
            // The echo gets the bare message; only the file line carries the timestamp.
            _echo?.WriteLine(message);
        }
    }

    public void Dispose() => _writer.Dispose();
}
