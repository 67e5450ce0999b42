/*
 * Applies Windows hardening during setup: protected directory ACLs under the data and install
 * roots that grant the two service accounts only the rights listed per directory, an inbound
 * firewall rule created with netsh, best-effort Defender exclusions set through PowerShell, and
 * locked-down secret files. ACL and firewall failures surface as InvalidOperationException and
 * abort the installation, while a failed Defender call only logs a warning. Both external tools
 * run through RunTool, which waits at most ToolTimeout and returns -1 on a timeout or a start
 * failure.
 */
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using ObbeNia.Core;
using ObbeNia.Core.Windows;
using Evralin.Runtime.Common.Hardening;
using Evralin.Runtime.Common.Security;

namespace ObbeNia.Windows;

[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class AclApplier : IHardeningApplier
{
    // Zeitschranke (§3.3.6): Defender- und netsh-Aufrufe blockieren nicht
    // unbegrenzt.
    private static readonly TimeSpan ToolTimeout = TimeSpan.FromSeconds(60);

    /// <summary>
    /// The same name is used both to look the rule up and to create it, so changing it means a rule
    /// created under the old name is no longer found and a second rule is added.
    /// </summary>
    private const string FirewallRuleName = "Evralin HTTPS eingehend";

    public void ApplyAcls(SetupContext ctx)
    {
        // Je Verzeichnis eine geschützte ACL, ergänzt um die Rechte der Dienstkonten
        // evralin-app und evralin-db; das mongo-Datenverzeichnis hat eine eigene Regel.
        var evralinApp = DirectoryAcl.ServiceSid("evralin-app");
        var evralinDb = DirectoryAcl.ServiceSid("evralin-db");
        var data = ctx.Inputs.DataRoot;
        // The data root is the only grant that passes false as the third tuple element; every
        // subdirectory grant passes true.
        Apply(data,
            (evralinApp, FileSystemRights.ReadAndExecute, false), (evralinDb, FileSystemRights.ReadAndExecute, false));
        // The mongo directory has its own ACL routine but still goes through Harden, so its
        // failure gets the same abort wrapping.
        Harden(() => DirectoryAcl.ApplyMongoDataDir(Path.Combine(data, "data", "mongo")));
        Apply(Path.Combine(data, "data", "app"), (evralinApp, FileSystemRights.Modify, true));
        Apply(Path.Combine(data, "work"), (evralinApp, FileSystemRights.Modify, true));
        Apply(Path.Combine(data, "config"),
            (evralinApp, FileSystemRights.ReadAndExecute, true), (evralinDb, FileSystemRights.ReadAndExecute, true));
        // The state, logs and backup directories get no extra grants, only what ApplyProtected
        // sets itself.
        Apply(Path.Combine(data, "state"));
        Apply(Path.Combine(data, "logs"));
        Apply(Path.Combine(data, "logs", "mongo"), (evralinDb, FileSystemRights.Modify, true));
        // A null BackupRoot falls back to data\backup; TryAddDefenderExclusions repeats this
        // fallback, so both places must stay in step.
        var backup = ctx.Inputs.BackupRoot ?? Path.Combine(data, "backup");
        Apply(backup);
        Apply(Path.Combine(ctx.Inputs.InstallRoot, "versions"),
            (evralinApp, FileSystemRights.ReadAndExecute, true), (evralinDb, FileSystemRights.ReadAndExecute, true));
        Apply(Path.Combine(ctx.Inputs.InstallRoot, "launcher"),
            (evralinApp, FileSystemRights.ReadAndExecute, true), (evralinDb, FileSystemRights.ReadAndExecute, true));
    }

    /// <summary>
    /// Called without extras, the params array is empty and only the protected base ACL is applied.
    /// </summary>
    private static void Apply(string dir, params (SecurityIdentifier, FileSystemRights, bool)[] extra)
        => Harden(() => DirectoryAcl.ApplyProtected(dir, extra));

    /// <summary>
    /// Only InvalidOperationException is wrapped, keeping the original as the inner exception; any
    /// other exception type propagates unchanged.
    /// </summary>
    private static void Harden(Action apply)
    {
        try
        {
            apply();
        }
        catch (InvalidOperationException exception)
        {
            // Eine fehlgeschlagene Härtung bricht die Installation ab (§10.2).
            throw new InvalidOperationException(exception.Message
                + " — die Härtung ist Sicherheitsfundament, Abbruch (§10.2).", exception);
        }
    }

    /// <summary>
    /// The lookup matches by name only, so an existing rule with that name is left as it is,
    /// whatever port it covers.
    /// </summary>
    public void AddFirewallRule(int port, Action<string> log)
    {
        // Eine bestehende Regel wird nicht doppelt angelegt; scheitert das Anlegen,
        // bricht die Installation ab.
        if (RunTool("netsh", $"advfirewall firewall show rule name=\"{FirewallRuleName}\"", log) == 0)
        {
            log("Firewall-Regel \"" + FirewallRuleName + "\" existiert bereits.");
            return;
        }

        var exit = RunTool("netsh",
            $"advfirewall firewall add rule name=\"{FirewallRuleName}\" dir=in action=allow " +
            $"protocol=TCP localport={port}", log);
        // A timeout also yields -1 here, so it aborts the installation just like a real netsh
        // error.
        if (exit != 0)
        {
            throw new InvalidOperationException(
                $"Firewall-Regel für Port {port} konnte nicht angelegt werden (netsh-Exitcode {exit}, §13.3/3).");
        }

        log($"Firewall-Regel \"{FirewallRuleName}\" (TCP {port} eingehend) angelegt.");
    }

    public void TryAddDefenderExclusions(SetupContext ctx, Action<string> log)
    {
        // Best effort (§13.3/3): ein Fehlschlag wird nur als Warnung protokolliert.
        var data = ctx.Inputs.DataRoot;
        var backupForExclusion = ctx.Inputs.BackupRoot ?? Path.Combine(data, "backup");
        var script = DefenderScripts.AddExclusions(
            [Path.Combine(data, "data", "mongo"), Path.Combine(data, "work"),
                backupForExclusion, Path.Combine(ctx.Inputs.InstallRoot, "versions")], "mongod.exe");
        // The script is embedded in double quotes on the command line, so any double quote it
        // contains would end the -Command argument early.
        var exit = RunTool("powershell", "-NoProfile -NonInteractive -Command \"" + script + "\"", log);

        log(exit == 0
            ? "Defender-Ausnahmen gesetzt (data\\mongo, work\\, backup\\, versions\\, mongod.exe)."
            : $"WARNUNG: Defender-Ausnahmen nicht gesetzt (Exitcode {exit}) — bei Dritt-AV " +
              "die dokumentierten Ausnahmen manuell pflegen (§13.3/3).");
    }

    public void RestrictSecretFile(string path, string? ntServiceReader, Action<string> log)
    {
        // Secrets (§13.2): geschützte Datei-ACL, lesbar nur für SYSTEM, Administratoren
        // und optional ein Dienstkonto.
        var security = new FileSecurity();
        // Inheritance is switched off and inherited rules are discarded, so only the rules added
        // below apply to the file.
        security.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
        foreach (var sid in new[] { DirectoryAcl.LocalSystem, DirectoryAcl.Administrators })
        {
            security.AddAccessRule(new FileSystemAccessRule(
                sid,
                FileSystemRights.FullControl, InheritanceFlags.None, PropagationFlags.None, AccessControlType.Allow));
        }

        // Without a reader account, only SYSTEM and Administrators keep access.
        if (ntServiceReader != null)
        {
            security.AddAccessRule(new FileSystemAccessRule(
                DirectoryAcl.ServiceSid(ntServiceReader),
                FileSystemRights.Read, InheritanceFlags.None, PropagationFlags.None, AccessControlType.Allow));
        }

        try
        {
            new FileInfo(path).SetAccessControl(security);
        }
        catch (Exception exception) when (exception is UnauthorizedAccessException or IOException)
        {
            // Der ACL-Fehlschlag landet im selben Fehlerpfad wie die übrige Härtung
            // (InvalidOperationException), nicht als rohe BCL-Ausnahme.
            throw new InvalidOperationException(
                $"Datei-ACL auf \"{path}\" konnte nicht gesetzt werden ({exception.GetType().Name}: " +
                exception.Message + ").", exception);
        }

        log($"Secret-Datei geschützt: \"{Path.GetFileName(path)}\" lesbar nur SYSTEM/Admins" +
            (ntServiceReader == null ? "." : $"/NT SERVICE\\{ntServiceReader}."));
    }

    /// <summary>
    /// The result is the tool's exit code, or -1 on a timeout or a start failure; a tool that
    /// itself exits with -1 cannot be told apart from these cases.
    /// </summary>
    private static int RunTool(string exe, string args, Action<string> log)
    {
        try
        {
            var psi = new System.Diagnostics.ProcessStartInfo(exe, args)
            {
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true,
                CreateNoWindow = true,
            };
            // Liefert Process.Start null, endet der Aufruf im catch unten als Warnung.
            using var process = System.Diagnostics.Process.Start(psi);

            if (!process!.WaitForExit(ToolTimeout))
            {
                // The whole process tree is killed so that child processes started by the tool do
                // not outlive the timeout.
                process.Kill(entireProcessTree: true);
                log($"WARNUNG: {exe} hat {ToolTimeout.TotalSeconds:0} s überschritten und wurde beendet.");
                return -1;
            }

            return process.ExitCode;
        }
        catch (Exception exception)
        {
            log($"WARNUNG: {exe} konnte nicht gestartet werden ({exception.GetType().Name}: {exception.Message}).");
            return -1;
        }
    }

    public IDefenderExclusions DefenderExclusions { get; } = new PowerShellDefenderExclusions();
}
