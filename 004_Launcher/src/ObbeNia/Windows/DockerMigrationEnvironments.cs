using ObbeNia.Core.Docker;

namespace ObbeNia.Windows;

/// <summary>Die Docker-Umgebung eines Laufs auf diesem Rechner: docker.exe, die Aufgabenplanung, die festen Pfade.</summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public static class DockerMigrationEnvironments
{
    /// <param name="mode">"wizard", "silent" oder "repair".</param>
    public static DockerMigrationEnvironment Create(string mode, Action<string> log) => new(
        new DockerCli(log), new WindowsScheduledTasks(), DockerNames.DefaultConfigRoot, DockerMigrationStatusFile.DefaultPath,
        mode, typeof(DockerMigrationEnvironments).Assembly.GetName().Version?.ToString(3) ?? "0.0.0", Environment.MachineName);
}

/// <summary>Aufgaben der Windows-Aufgabenplanung über die ScheduledTasks-Cmdlets; der Name wird in allen Ordnern gesucht.</summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class WindowsScheduledTasks : IScheduledTasks
{
    /// <summary><c>null</c> = die Aufgabe gibt es nicht.</summary>
    public bool? IsEnabled(string name) => ScheduledTaskState.Parse(Run(
        $"$t = Get-ScheduledTask -TaskName {WindowsTool.Quote(name)} -ErrorAction SilentlyContinue | Select-Object -First 1; "
        + "if ($t) { [string]$t.State } else { 'MISSING' }", name));

    public void Disable(string name)
        => Run($"Get-ScheduledTask -TaskName {WindowsTool.Quote(name)} -ErrorAction Stop | Disable-ScheduledTask | Out-Null", name);

    public void Enable(string name)
        => Run($"Get-ScheduledTask -TaskName {WindowsTool.Quote(name)} -ErrorAction Stop | Enable-ScheduledTask | Out-Null", name);

    private static string Run(string script, string name)
    {
        var exit = WindowsTool.PowerShell(script, out var output);
        return exit == 0 ? output : throw new InvalidOperationException($"Aufgabe {name}: PowerShell-Exitcode {exit}: {output}");
    }
}
