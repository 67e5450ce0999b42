/*
 * Checks for the x64 Visual C++ runtime and installs it as a setup step. CheckAsync compares the
 * registered version with the version of the bundled installer. ApplyAsync stops when there is no
 * runtime probe or no bundled installer, and otherwise passes the work to Install. Install unpacks
 * the installer through Materialize and runs it with a timeout. It then turns the exit code into
 * success, a logged hint or a SetupStepException, and reads the registered version again to
 * confirm the result.
 */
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
        // With no runtime probe in the context the step reports Satisfied, so ApplyAsync never
        // runs in that case.
        if (ctx.VcRuntime is null)
            return Task.FromResult(StepStatus.Satisfied);

        Version? installed = ctx.VcRuntime.InstalledVersion();
        VcRuntimeInstaller? installer = ctx.VcRuntimeInstaller;
        // Without a bundled installer any registered version counts, because there is nothing to
        // compare it with.
        if (installer is null)
            return Task.FromResult(installed is null ? StepStatus.Pending : StepStatus.Satisfied);

        // For example, installed 14.38 against bundled 14.40 gives Pending, while an equal or
        // higher version gives Satisfied; this matches the condition in VcRuntimeGate.Decide.
        bool satisfied = installed is not null && installed >= installer.Version;
        return Task.FromResult(satisfied ? StepStatus.Satisfied : StepStatus.Pending);
    }

    public Task ApplyAsync(SetupContext ctx, CancellationToken ct)
    {
        if (ctx.VcRuntime is null)
            throw new InvalidOperationException("VcRuntime fehlt — CheckAsync hätte Satisfied gemeldet.");

        VcRuntimeInstaller? installer = ctx.VcRuntimeInstaller;
        if (installer is null)
        {
            throw new SetupStepException("Die Microsoft Visual C++ Runtime (x64) fehlt, und dieses Setup bringt keinen Installer " +
                                         "mit. Bitte „VC_redist.x64.exe“ von Microsoft installieren und das Setup erneut starten.");
        }

        Install(ctx.VcRuntime, installer, ctx.Options.VcRuntimeInstallTimeout, ctx.Log);
        return Task.CompletedTask;
    }

    /// <summary>Installiert die mitgebrachte Runtime; Rückgabe: der Installerpfad (Protokoll).</summary>
    public static string Install(IVcRuntime vc, VcRuntimeInstaller installer, TimeSpan timeout, Action<string> log)
    {
        // This is read before the installer runs and is used only in the log line.
        Version? installed = vc.InstalledVersion();
        string exe;
        // Only IO and access errors are wrapped with exit code 1; any other exception from
        // Materialize propagates unchanged.
        try { exe = installer.Materialize(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            throw new SetupStepException($"Der Installer der Visual C++ Runtime ließ sich nicht auspacken ({ex.Message}).", 1, ex);
        }

        log($"Microsoft Visual C++ Runtime (x64): installiert {installed?.ToString() ?? "keine"}, " +
            $"mitgebracht {installer.Version} — installiere aus {exe}.");

        int? exitCode = vc.RunInstaller(exe, timeout);
        // A null exit code is taken to mean the timeout elapsed and the process was ended.
        if (exitCode is null)
        {
            throw new SetupStepException(
                $"Der Installer der Visual C++ Runtime ({exe}) wurde nicht innerhalb von {timeout.TotalMinutes:0} Minuten fertig " +
                "und wurde beendet.");
        }

        switch (exitCode)
        {
            // 1638 counts as success because a newer runtime is already present; the registration
            // check below still runs.
            case 0 or ExitNewerVersionInstalled:
                break;
            case ExitRebootRequired:
                log("HINWEIS: Die Visual C++ Runtime ist installiert; Windows empfiehlt einen Neustart. Die Installation läuft trotzdem weiter.");
                break;
            // Rejected rather than retried, so the user must restart the setup after the other
            // installation finishes.
            case ExitAnotherInstallInProgress:
                throw new SetupStepException($"Der Installer der Visual C++ Runtime ({exe}) endete mit {exitCode}: Es läuft gerade eine andere Installation " +
                    "(z. B. Windows Update). Bitte warten, bis sie fertig ist, und das Setup erneut starten.");
            default:
                throw new SetupStepException($"Der Installer der Visual C++ Runtime ({exe}) endete mit Exitcode {exitCode}.");
        }

        // A success code alone is not enough: the runtime must be registered afterwards, otherwise
        // the step fails.
        Version registered = vc.InstalledVersion() ??
            throw new SetupStepException("Der Installer der Visual C++ Runtime (" + exe + ") meldete Erfolg, " +
                "die Runtime ist danach nicht registriert.");
        log($"Microsoft Visual C++ Runtime (x64) {registered} ist installiert.");
        // ApplyAsync discards this path; it only serves callers that log it.
        return exe;
    }
}
