using System.IO;
using System.Security;
using Microsoft.Win32;
using ObbeNia.Core.Windows;

namespace ObbeNia.Windows;

/// <summary>Die MachineGuid aus der 64-Bit-Registry; ist sie nicht lesbar, <c>null</c> — es wird nie geraten.</summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class WindowsMachineIdentity : IMachineIdentity
{
    public string? GetMachineGuid()
    {
        try
        {
            using var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var key = hklm.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            return key?.GetValue("MachineGuid") is string { Length: > 0 } guid ? guid : null;
        }
        catch (Exception exception) when (exception is SecurityException or UnauthorizedAccessException or IOException)
        {
            return null;
        }
    }

    public string GetHostname() => System.Net.Dns.GetHostName();
}
