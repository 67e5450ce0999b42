namespace ObbeNia.Core.Steps;

/// <summary>
/// §13.3/3 Härtung: die Verzeichnisse anlegen, ihre ACLs setzen (§10.2), die Firewall-Regel für den App-Port anlegen und
/// die Defender-Ausnahmen versuchen (nur Warnung, wenn das scheitert).
/// </summary>
public sealed class HardeningStep : ISetupStep
{
    public string Name => "System härten (§13.3/3)";

    /// <summary>
    /// CheckAsync always reports Pending, so this step runs on every setup run.
    /// Directory.CreateDirectory does nothing for a directory that already exists.
    /// </summary>
    public Task<StepStatus> CheckAsync(SetupContext ctx, CancellationToken ct) => Task.FromResult(StepStatus.Pending);

    public Task ApplyAsync(SetupContext ctx, CancellationToken ct)
    {
        var data = ctx.Inputs.DataRoot;
        // A null BackupRoot falls back to "backup" under the data root.
        foreach (var dir in new[]
                 {
                     ctx.Paths.DataMongoDir, Path.Combine(data, "data", "app"), Path.Combine(data, "work"), ctx.Paths.ConfigDir,
                     ctx.Paths.StateDir, Path.Combine(ctx.Paths.LogsDir, "mongo"), ctx.Inputs.BackupRoot ?? Path.Combine(data, "backup"),
                     ctx.Paths.VersionsDir, ctx.Paths.LauncherDir,
                 })
        {
            Directory.CreateDirectory(dir);
        }

        // This runs after the loop, so every directory listed above exists when the ACLs are
        // applied.
        ctx.Hardening.ApplyAcls(ctx);
        ctx.Hardening.AddFirewallRule(ctx.Inputs.AppPort, ctx.Log);
        ctx.Hardening.TryAddDefenderExclusions(ctx, ctx.Log);
        ctx.Log("Verzeichnisse angelegt und gehärtet (ACLs §10.2, Firewall-Regel für Port " + ctx.Inputs.AppPort + ").");
        return Task.CompletedTask;
    }
}
