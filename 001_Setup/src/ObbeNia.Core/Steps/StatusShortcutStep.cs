using ObbeNia.Core.Windows;

namespace ObbeNia.Core.Steps;

/// <summary>
/// §13.3/6 Startmenü-Verknüpfung „Evralin Status“ → <c>%LocalAppData%\Skymed\current\tools\status\EvralinStatus.exe</c> — das Status-Fenster legt sie beim ersten Start selbst an (§16.7).
/// </summary>
/// <remarks>
/// Scheitert das Anlegen, ist das kein Fehler des Setups: es wird nur eine Warnung protokolliert.
/// </remarks>
public sealed class StatusShortcutStep : ISetupStep
{
    public const string ShortcutName = "Evralin Status";
    public const string Description = "Zustand von Evralin-Updater und -Launcher, Umschalten zwischen Versionen";

    public string Name => $"§13.3/6 Startmenü-Verknüpfung „{ShortcutName}“";

    /// <summary>Ziel der Verknüpfung: <c>EvralinStatus.exe</c> unter <c>current\tools\status</c> der Installation.</summary>
    public static string Target(SetupContext ctx) => Path.Combine(ctx.Paths.InstallRoot, "current", "tools", "status", "EvralinStatus.exe");

    /// <summary>
    /// Without a shortcut service the step counts as Satisfied, and ApplyAsync does nothing.
    /// </summary>
    public Task<StepStatus> CheckAsync(SetupContext ctx, CancellationToken ct) =>
        Task.FromResult(ctx.Shortcuts is null || ctx.Shortcuts.Exists(ShortcutName) ? StepStatus.Satisfied : StepStatus.Pending);

    public Task ApplyAsync(SetupContext ctx, CancellationToken ct)
    {
        if (ctx.Shortcuts is null) return Task.CompletedTask;
        try
        {
            // Any failure is only logged as a warning, because the status window creates the
            // shortcut itself on first start.
            ctx.Shortcuts.Create(ShortcutName, Target(ctx), Description);
            ctx.Log($"Startmenü-Verknüpfung „{ShortcutName}“ zeigt auf {Target(ctx)}.");
        }
        catch (Exception ex)
        {
            ctx.Log($"WARNUNG: Startmenü-Verknüpfung „{ShortcutName}“ nicht angelegt ({ex.Message}) — " +
                    $"das Status-Fenster legt sie beim ersten Start selbst an.");
        }

        return Task.CompletedTask;
    }
}
