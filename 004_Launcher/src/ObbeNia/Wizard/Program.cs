using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Windows;
using Evralin.Runtime.Common.Cli;
using ObbeNia.Core;
using ObbeNia.Core.Steps;
using ObbeNia.Windows;

namespace ObbeNia.Wizard;

/// <summary>
/// Der Start der Setup-Exe. Ohne Argument der Assistent (hinter der VC-Runtime-Prüfung), <c>uninstall</c> das
/// Abbau-Fenster; <c>/SILENT &lt;config.json&gt;</c> und <c>repair</c> laufen über <see cref="SetupCommandLine"/>
/// mit der Ausgabe auf der Konsole, aus der die Exe gestartet wurde.
/// </summary>
[SupportedOSPlatform("windows")]
public static class Program
{
    /// <summary>Marke des Selbstneustarts nach der Installation der VC-Runtime.</summary>
    private const string AfterVcRestart = "/vcrestarted";

    private const int AttachParentProcess = -1;

    [STAThread]
    public static int Main(string[] args)
    {
        var exePath = Environment.ProcessPath!;
        // Only the first argument selects the mode, compared case-insensitively.
        var command = args.Length > 0 ? args[0].ToLowerInvariant() : "";
        // No argument, or the restart marker, opens the wizard. The marker tells the gate that a
        // restart has already happened.
        if (command is "" or AfterVcRestart)
        {
            return Wizard(exePath, afterRestart: command == AfterVcRestart);
        }

        if (command == "uninstall")
        {
            return Uninstall(exePath);
        }

        // The output goes to the console the exe was started from. With no parent console, output
        // is not visible.
        AttachConsole(AttachParentProcess);
        using var utf8 = CliHelp.Utf8Output();
        return SetupCommandLine.RunAsync(args, exePath, Platform).GetAwaiter().GetResult();
    }

    /// <summary>Die Windows-Nahtstellen des Setups, mit dem Log des Laufs.</summary>
    private static SetupPlatform Platform(Action<string> log) => new(
        new RegistryLicenseStore(), new WindowsMachineIdentity(), new WindowsPreflightProbes(), new AclApplier(),
        new WindowsServiceManager(), new RebootDelayedRemoval(), new WindowsShortcutManager(log), new WindowsVcRuntime(),
        directories => VcRedistResource.Create(directories, log), mode => DockerMigrationEnvironments.Create(mode, log));

    private static int Wizard(string exePath, bool afterRestart)
    {
        using var setupLog = SetupLog.Open();
        var exeDirectory = Path.GetDirectoryName(exePath)!;
        var app = new App();
        // The App and its resources exist before the gate window, which uses them.
        app.InitializeComponent();

        // Erst die VC-Runtime: der Assistent prüft schon beim Aufbau den Aktivierungsnachweis mit NSec (libsodium).
        var vcRuntime = new WindowsVcRuntime();
        var installer = VcRedistResource.Create([exeDirectory], setupLog.Write);
        // The decision uses the installed runtime version, the bundled installer's version (null
        // without an installer), and whether this is the restarted process.
        var decision = VcRuntimeGate.Decide(vcRuntime.InstalledVersion(), installer?.Version, afterRestart);
        setupLog.Write($"VC-Runtime-Prüfung: {decision.Action}. {decision.Message}");
        if (decision.Action != VcRuntimeGateAction.Proceed)
        {
            var gate = new PrerequisiteWindow(decision,
                () => VcRuntimeStep.Install(vcRuntime, installer!, new SetupOptions().VcRuntimeInstallTimeout, setupLog.Write));
            gate.ShowDialog();
            if (!gate.RestartRequested)
            {
                return (int)SetupExitCode.Failed;
            }

            // A fresh child process loads the newly installed runtime. This process waits for it
            // and passes its exit code on as its own.
            using var restarted = Process.Start(new ProcessStartInfo(exePath, [AfterVcRestart]) { UseShellExecute = false })!;
            restarted.WaitForExit();
            return restarted.ExitCode;
        }

        // Closing the wizard ends Run. The code passed to Shutdown (e.g. from the Docker cancel)
        // becomes the return value.
        app.ShutdownMode = ShutdownMode.OnMainWindowClose;
        return app.Run(new MainWindow(new WizardViewModel(setupLog.Write, exeDirectory, setupLog.Path)));
    }

    private static int Uninstall(string exePath)
    {
        using var setupLog = SetupLog.Open();
        var (installRoot, dataRoot) = SetupCommandLine.InstalledRoots(exePath);
        var app = new App();
        app.InitializeComponent();
        var window = new UninstallWindow(installRoot, dataRoot, setupLog.Path, (purgeLicense, melden) =>
        {
            // Each line goes both to the setup log and to the window.
            Action<string> log = line =>
            {
                setupLog.Write(line);
                melden(line);
            };
            // The uninstall runs off the UI thread. The window marshals the reported lines itself.
            return Task.Run(() => SetupCommandLine.UninstallAsync(Platform(log), exePath, installRoot, dataRoot, purgeLicense, log,
                CancellationToken.None));
        });
        app.ShutdownMode = ShutdownMode.OnMainWindowClose;
        app.Run(window);
        // The window's ExitCode is returned, not app.Run's: 2 unless the run finished.
        return window.ExitCode;
    }

    [DllImport("kernel32")]
    private static extern bool AttachConsole(int processId);
}
