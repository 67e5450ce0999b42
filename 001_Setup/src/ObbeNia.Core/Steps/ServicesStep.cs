/*
 * Registers the Windows services and the files they need. CheckAsync is satisfied when all three
 * services exist and the bootstrap file reads back with schema version 1. ApplyAsync first cancels
 * any removals still scheduled under the install root. It then copies the launcher and seed
 * executables from the active slot, copies the setup executable into the install root, and writes
 * the bootstrap JSON. After that it installs the services and adds the event log source and
 * uninstall entry. The active slot must already exist behind the current junction.
 */
using System.Security;
using Evralin.Runtime.Common.Contracts;
using Evralin.Runtime.Common.Files;

namespace ObbeNia.Core.Steps;

public sealed class ServicesStep : ISetupStep
{
    public string Name => "Dienste registrieren (§13.3/6)";

    public Task<StepStatus> CheckAsync(SetupContext ctx, CancellationToken ct)
    {
        var satisfied = ctx.Services.Exists(ServiceDefinitions.LauncherName)
            && ctx.Services.Exists(ServiceDefinitions.DbSeedName)
            && ctx.Services.Exists(ServiceDefinitions.AppSeedName)
            && AtomicFile.TryReadJson<LauncherBootstrap>(BootstrapFile(ctx), out var bootstrap)
            && bootstrap.SchemaVersion == 1;
        return Task.FromResult(satisfied ? StepStatus.Satisfied : StepStatus.Pending);
    }

    public Task ApplyAsync(SetupContext ctx, CancellationToken ct)
    {
        var installRoot = ctx.Inputs.InstallRoot;
        var launcherDir = Path.Combine(installRoot, "launcher");
        Directory.CreateDirectory(launcherDir);

        try
        {
            // A null DelayedRemoval counts as zero cancelled entries.
            var cancelled = ctx.DelayedRemoval?.CancelScheduledUnder(installRoot) ?? 0;
            if (cancelled > 0)
            {
                ctx.Log($"{cancelled} Löschvormerkung(en) unter \"{installRoot}\" aus einer früheren "
                    + "Deinstallation aufgehoben — sonst entfernte der nächste Neustart diese Installation teilweise.");
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or SecurityException)
        {
            ctx.Log($"WARNUNG: Löschvormerkungen unter \"{installRoot}\" nicht prüfbar ({ex.Message}). "
                + "Wurde zuvor ohne Neustart deinstalliert, bitte vor der Neuinstallation neu starten.");
        }

        // Resolving the slot first makes a missing or broken junction fail before any service is
        // installed.
        var slotDir = ResolveActiveSlot(ctx);
        CopyFromSlot(slotDir, launcherDir, "EvralinLauncher.exe", ctx.Log);
        CopyFromSlot(slotDir, launcherDir, "EvralinSeed.exe", ctx.Log);

        var setupDir = Path.Combine(installRoot, "setup");
        var setupExe = Path.Combine(setupDir, "EvralinServerSetup.exe");
        var setupSource = ctx.SetupExeSourcePath;
        // The self-copy is what the uninstall entry's command line points at. Without a source,
        // that command refers to a file that was not copied here.
        if (setupSource is not null && File.Exists(setupSource))
        {
            Directory.CreateDirectory(setupDir);
            File.Copy(setupSource, setupExe, true);
        }
        else
        {
            ctx.Log("WARNUNG: Setup-Exe-Quelle unbekannt — keine Selbstkopie (nur in Testläufen erwartbar).");
        }

        // The bootstrap is written before the services are installed.
        AtomicFile.WriteJson(BootstrapFile(ctx), new LauncherBootstrap(1, installRoot, ctx.Inputs.DataRoot));

        ctx.Services.Install(ServiceDefinitions.DbSeed(installRoot));
        ctx.Services.Install(ServiceDefinitions.AppSeed(installRoot));
        ctx.Services.Install(ServiceDefinitions.Launcher(installRoot));
        ctx.Services.EnsureEventLogSource("Evralin");
        ctx.Services.WriteUninstallEntry("Evralin Server", ActiveVersion(ctx), "\"" + setupExe + "\" uninstall", "Sytato");

        ctx.Log("Dienste registriert (2 Seeds + Launcher), Bootstrap geschrieben, Event-Log-Quelle und ARP-Eintrag angelegt.");
        return Task.CompletedTask;
    }

    private static string BootstrapFile(SetupContext ctx)
        => Path.Combine(ctx.Inputs.InstallRoot, "launcher", "launcher-config.json");

    /// <summary>
    /// Follows the junction to its final target. A null result (not a link) or a missing directory
    /// aborts the step.
    /// </summary>
    private static string ResolveActiveSlot(SetupContext ctx)
    {
        var slotDir = Directory.ResolveLinkTarget(ctx.Paths.CurrentJunction, true)?.FullName;
        if (slotDir is null || !Directory.Exists(slotDir))
        {
            throw new SetupStepException(
                "Die current-Junction zeigt auf keinen gültigen Slot — Schritt 4 (Erst-Slot) muss zuerst gelingen (Reihenfolge §13.3).");
        }

        return slotDir;
    }

    private static void CopyFromSlot(string slotDir, string launcherDir, string fileName, Action<string> log)
    {
        // The executables come from the slot's launcher subfolder. A missing file aborts, because
        // the services would reference a binary that does not exist.
        var source = Path.Combine(slotDir, "launcher", fileName);
        if (!File.Exists(source))
        {
            throw new SetupStepException(
                $"\"launcher\\{fileName}\" fehlt im Slot \"{slotDir}\" — Paketierungsfehler "
                + "(build-slot-Pflichtliste, §8.3/§8.6).");
        }

        FileOps.WithRetries(() => File.Copy(source, Path.Combine(launcherDir, fileName), true), null, null);
        log("\"" + fileName + "\" aus dem Slot nach launcher\\ übernommen.");
    }

    /// <summary>
    /// The uninstall entry's version is the active slot name from the launcher state, or "0.0.0"
    /// when that file cannot be read.
    /// </summary>
    private static string ActiveVersion(SetupContext ctx)
        => AtomicFile.TryReadJson<LauncherState>(ctx.Paths.LauncherStateFile, out var state)
            ? state.ActiveSlot
            : "0.0.0";
}
