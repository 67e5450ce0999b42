using ObbeNia.Core.Windows;

namespace ObbeNia.Core.Steps;

/// <summary>§13.3/2 — installiert die Microsoft Visual C++ Runtime (x64) mit dem <b>mitgebrachten</b> Herstellerinstaller.</summary>
/// <remarks>
/// Als Erfolg gelten die Exitcodes <c>0</c>, <c>3010</c> (Neustart empfohlen, die Installation ist vollständig) und <c>1638</c>
/// (eine neuere Version ist bereits installiert); <c>1618</c> heißt dagegen, dass eine andere Installation gerade läuft, und wird abgewiesen.
/// </remarks>
public sealed class VcRuntimeStep : ISetupStep
{
    /// <summary>Exitcode „Installation erfolgreich, Neustart empfohlen".</summary>
    public const int ExitRebootRequired = 3010;

    /// <summary>Exitcode „eine neuere Version ist bereits installiert".</summary>
    public const int ExitNewerVersionInstalled = 1638;

    /// <summary>Exitcode „ERROR_INSTALL_ALREADY_IN_PROGRESS" — eine andere Installation läuft.</summary>
    public const int ExitAnotherInstallInProgress = 1618;

    public string Name => "§13.3/2 Microsoft Visual C++ Runtime (x64)";

    public Task<StepStatus> CheckAsync(SetupContext ctx, CancellationToken ct)
    {
        if (ctx.VcRuntime is null)
            return Task.FromResult(StepStatus.Satisfied);

        Version? Installed = ctx.VcRuntime.InstalledVersion();
        VcRuntimeInstaller? Installer = ctx.VcRuntimeInstaller;
        if (Installer is null)
            return Task.FromResult(Installed is null ? StepStatus.Pending : StepStatus.Satisfied);

        bool Satisfied = Installed is not null && Installed >= Installer.Version;
        return Task.FromResult(Satisfied ? StepStatus.Satisfied : StepStatus.Pending);
    }

    public Task ApplyAsync(SetupContext ctx, CancellationToken ct)
    {
        if (ctx.VcRuntime is null)
            throw new InvalidOperationException("VcRuntime fehlt — CheckAsync hätte Satisfied gemeldet.");

        VcRuntimeInstaller? Installer = ctx.VcRuntimeInstaller;
        if (Installer is null)
        {
            throw new SetupStepException("Die Microsoft Visual C++ Runtime (x64) fehlt, und dieses Setup bringt keinen Installer " +
                                         "mit. Bitte „VC_redist.x64.exe“ von Microsoft installieren und das Setup erneut starten.");
        }

        Install(ctx.VcRuntime, Installer, ctx.Options.VcRuntimeInstallTimeout, ctx.Log);
        return Task.CompletedTask;
    }

    /// <summary>Installiert die mitgebrachte Runtime; Rückgabe: der Installerpfad (Protokoll).</summary>
    public static string Install(IVcRuntime vc, VcRuntimeInstaller installer, TimeSpan timeout, Action<string> log)
    {
        Version? Installed = vc.InstalledVersion();
        string Exe;
        try { Exe = installer.Materialize(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            throw new SetupStepException($"Der Installer der Visual C++ Runtime ließ sich nicht auspacken ({ex.Message}).", 1, ex);
        }

        log($"Microsoft Visual C++ Runtime (x64): installiert {Installed?.ToString() ?? "keine"}, " +
            $"mitgebracht {installer.Version} — installiere aus {Exe}.");

        int? Exit = vc.RunInstaller(Exe, timeout);
        if (Exit is null)
        {
            throw new SetupStepException(
                $"Der Installer der Visual C++ Runtime ({Exe}) wurde nicht innerhalb von {timeout.TotalMinutes:0} Minuten fertig " +
                "und wurde beendet.");
        }

        switch (Exit)
        {
            case 0 or ExitNewerVersionInstalled:
                break;
            case ExitRebootRequired:
                log("HINWEIS: Die Visual C++ Runtime ist installiert; Windows empfiehlt einen Neustart. Die Installation läuft trotzdem weiter.");
                break;
            case ExitAnotherInstallInProgress:
                throw new SetupStepException($"Der Installer der Visual C++ Runtime ({Exe}) endete mit {Exit}: Es läuft gerade eine andere Installation " +
                    "(z. B. Windows Update). Bitte warten, bis sie fertig ist, und das Setup erneut starten.");
            default:
                throw new SetupStepException($"Der Installer der Visual C++ Runtime ({Exe}) endete mit Exitcode {Exit}.");
        }

        Version Registered = vc.InstalledVersion() ??
            throw new SetupStepException("Der Installer der Visual C++ Runtime (" + Exe + ") meldete Erfolg, " +
                "die Runtime ist danach nicht registriert.");
        log($"Microsoft Visual C++ Runtime (x64) {Registered} ist installiert.");
        return Exe;
    }
}
