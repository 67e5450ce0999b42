using System.IO;
using System.Net.NetworkInformation;
using System.Security.Principal;
using ObbeNia.Core.Windows;

namespace ObbeNia.Windows;

[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class WindowsPreflightProbes : IPreflightProbes
{
    public bool IsWindowsVersionSupported(out string detail)
    {
        // Untergrenze ist die der .NET-10-Laufzeit: 64-Bit-Windows 10 1607 / Server 2016 (Build 14393).
        detail = $"Windows {Environment.OSVersion.Version}, {(Environment.Is64BitOperatingSystem ? "64" : "32")} Bit; "
            + "nötig ist 64-Bit-Windows 10 1607 / Server 2016 oder neuer";
        return Environment.Is64BitOperatingSystem && OperatingSystem.IsWindowsVersionAtLeast(10, 0, 14393);
    }

    public bool IsAdministrator()
    {
        using var identity = WindowsIdentity.GetCurrent();
        return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
    }

    public bool IsPortFree(int port, out string conflictHint)
    {
        conflictHint = "";
        if (!IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners().Any(listener => listener.Port == port))
        {
            return true;
        }

        // Wer lauscht dort? Nur für die Meldung; scheitert die Abfrage, bleibt der Eigentümer unbekannt.
        var exit = WindowsTool.PowerShell(
            $"Get-NetTCPConnection -State Listen -LocalPort {port} -ErrorAction SilentlyContinue | Select-Object -First 1 | "
            + "ForEach-Object { $p = Get-Process -Id $_.OwningProcess; \"$($p.ProcessName), PID $($p.Id)\" }", out var owner);
        conflictHint = exit == 0 && owner.Length > 0 ? owner : "Eigentümer unbekannt";
        return false;
    }

    public long GetFreeBytes(string root)
    {
        try
        {
            // Das Verzeichnis muss noch nicht bestehen — gemessen wird sein Laufwerk.
            return new DriveInfo(Path.GetPathRoot(Path.GetFullPath(root))!).AvailableFreeSpace;
        }
        catch (Exception exception) when (exception is IOException or ArgumentException or UnauthorizedAccessException)
        {
            return 0;
        }
    }

    public bool ServiceExists(string name) => new WindowsServiceManager().Exists(name);
}
