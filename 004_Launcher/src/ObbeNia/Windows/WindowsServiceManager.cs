using System.Diagnostics;
using System.ServiceProcess;
using Evralin.Runtime.Common.Processes;
using Microsoft.Win32;
using ObbeNia.Core.Windows;

namespace ObbeNia.Windows;

/// <summary>
/// Dienste über den SCM (<c>sc.exe</c> legt an, ändert und löscht; <see cref="ServiceController"/> startet und stoppt),
/// die Ereignisquelle und der Eintrag in „Apps &amp; Features“.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class WindowsServiceManager : IServiceManager
{
    private const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\EvralinServer";

    public bool Exists(string name)
    {
        try
        {
            using var service = new ServiceController(name);
            _ = service.Status;
            return true;
        }
        catch (InvalidOperationException)
        {
            return false;
        }
    }

    public void Install(ServiceDefinition def)
    {
        // Idempotent: ein vorhandener Dienst bekommt dieselbe Konfiguration per „sc config“.
        List<string> args = [Exists(def.Name) ? "config" : "create", def.Name, "binPath=", def.BinPath,
            "start=", def.Start == ServiceStart.Automatic ? "delayed-auto" : "demand", "DisplayName=", def.DisplayName];
        if (def.ObjectName != null)
        {
            args.AddRange(["obj=", def.ObjectName]);
        }

        Sc(args);
        if (def.RestartOnFailure)
        {
            Sc(["failure", def.Name, "reset=", "86400", "actions=", "restart/60000/restart/60000/restart/60000"]);
        }
    }

    public void Start(string name, TimeSpan timeout)
    {
        using var service = new ServiceController(name);
        if (service.Status is not (ServiceControllerStatus.Running or ServiceControllerStatus.StartPending))
        {
            service.Start();
        }

        Wait(service, ServiceControllerStatus.Running, timeout);
    }

    public void Stop(string name, TimeSpan timeout)
    {
        using var service = new ServiceController(name);
        if (service.Status is not (ServiceControllerStatus.Stopped or ServiceControllerStatus.StopPending))
        {
            service.Stop();
        }

        Wait(service, ServiceControllerStatus.Stopped, timeout);
    }

    public void Delete(string name) => Sc(["delete", name]);

    public void EnsureEventLogSource(string source)
    {
        if (!EventLog.SourceExists(source))
        {
            EventLog.CreateEventSource(source, "Application");
        }
    }

    public void WriteUninstallEntry(string displayName, string displayVersion, string uninstallString, string publisher)
    {
        using var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        using var key = hklm.CreateSubKey(UninstallKey);
        key.SetValue("DisplayName", displayName);
        key.SetValue("DisplayVersion", displayVersion);
        key.SetValue("UninstallString", uninstallString);
        key.SetValue("Publisher", publisher);
        key.SetValue("NoModify", 1, RegistryValueKind.DWord);
        key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
    }

    public void RemoveUninstallEntry()
    {
        using var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        hklm.DeleteSubKeyTree(UninstallKey, throwOnMissingSubKey: false);
    }

    private static void Wait(ServiceController service, ServiceControllerStatus status, TimeSpan timeout)
    {
        try
        {
            service.WaitForStatus(status, timeout);
        }
        catch (System.ServiceProcess.TimeoutException)
        {
            throw new InvalidOperationException(
                $"Dienst {service.ServiceName} ist nach {timeout.TotalSeconds:0} s nicht {status} (Stand: {service.Status}).");
        }
    }

    private static void Sc(List<string> args)
    {
        var exit = WindowsTool.Run("sc.exe", args, out var output);
        if (exit != 0)
        {
            throw new InvalidOperationException($"sc {args[0]} {args[1]} scheiterte (Exitcode {exit}): {output}");
        }
    }
}
