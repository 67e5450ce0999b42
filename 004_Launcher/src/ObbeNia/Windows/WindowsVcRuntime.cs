using System.Diagnostics;
using Microsoft.Win32;
using ObbeNia.Core.Windows;

namespace ObbeNia.Windows;

/// <summary>
/// Die Microsoft Visual C++ Runtime (x64): ihre Registrierung unter <c>…\VisualStudio\14.0\VC\Runtimes\x64</c>
/// (der Installer schreibt in die 32-Bit-Sicht) und ihr stiller Installer.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class WindowsVcRuntime : IVcRuntime
{
    private const string RuntimeKey = @"SOFTWARE\Microsoft\VisualStudio\14.0\VC\Runtimes\x64";

    public Version? InstalledVersion()
    {
        foreach (var view in new[] { RegistryView.Registry32, RegistryView.Registry64 })
        {
            using var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view);
            using var key = hklm.OpenSubKey(RuntimeKey);
            if (key?.GetValue("Installed") is 1 && key.GetValue("Major") is int major && key.GetValue("Minor") is int minor
                && key.GetValue("Bld") is int build)
            {
                return new Version(major, minor, build, key.GetValue("Rbld") as int? ?? 0);
            }
        }

        return null;
    }

    public int? RunInstaller(string path, TimeSpan timeout)
    {
        using var process = Process.Start(new ProcessStartInfo(path, ["/install", "/quiet", "/norestart"])
        {
            UseShellExecute = false, CreateNoWindow = true,
        })!;
        if (!process.WaitForExit(timeout))
        {
            process.Kill(entireProcessTree: true);
            return null;
        }

        return process.ExitCode;
    }
}
