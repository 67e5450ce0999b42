using System.IO;
using System.Security;
using Microsoft.Win32;
using ObbeNia.Core.License;
using ObbeNia.Core.Windows;
using Updater;

namespace ObbeNia.Windows;

/// <summary>
/// Der Aktivierungsnachweis unter <c>HKLM\SOFTWARE\Evralin</c> — dort, wo der Updater
/// (<see cref="RegistryActivationIdentity"/>) Schlüssel und MachineGuid liest.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class RegistryLicenseStore : ILicenseStore
{
    private static readonly string[] Names = ["LicenseKey", "ActivationToken", "ActivatedAt", "MachineGuid"];

    public StoredLicense? Read()
    {
        try
        {
            using var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var key = hklm.OpenSubKey(RegistryActivationIdentity.KeyPath);
            var values = Names.Select(name => key?.GetValue(name) as string).ToArray();
            return values.All(value => !string.IsNullOrEmpty(value))
                ? new StoredLicense(values[0]!, values[1]!, values[2]!, values[3]!)
                : null;
        }
        catch (Exception exception) when (exception is SecurityException or UnauthorizedAccessException or IOException)
        {
            return null;
        }
    }

    public void Write(StoredLicense license)
    {
        using var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        using var key = hklm.CreateSubKey(RegistryActivationIdentity.KeyPath);
        key.SetValue("LicenseKey", license.LicenseKey);
        key.SetValue("ActivationToken", license.ActivationToken);
        key.SetValue("ActivatedAt", license.ActivatedAt);
        key.SetValue("MachineGuid", license.MachineGuid);
    }

    public void Purge()
    {
        using var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        using var key = hklm.OpenSubKey(RegistryActivationIdentity.KeyPath, writable: true);
        foreach (var name in Names)
        {
            key?.DeleteValue(name, throwOnMissingValue: false);
        }
    }
}
