namespace Updater;

/// <summary>
/// Lizenzschlüssel und MachineGuid der Aktivierung; als Header <c>X-License-Key</c> und
/// <c>X-Machine-Id</c> an jeder Anfrage an den Lizenzserver.
/// </summary>
public sealed record ActivationIdentityValues(string LicenseKey, string MachineGuid)
{
    public void ApplyTo(HttpRequestMessage request)
    {
        // Headers.Add throws if the header is already present, so apply this only once per request
        // message.
        request.Headers.Add("X-License-Key", LicenseKey);
        request.Headers.Add("X-Machine-Id", MachineGuid);
    }
}

/// <summary>Woher die Aktivierungsidentität kommt; null, solange Schlüssel oder MachineGuid fehlen.</summary>
public interface IActivationIdentity
{
    ActivationIdentityValues? Read();
}

/// <summary>Feste Identität (Testmodus, Setup nach der Aktivierung).</summary>
public sealed class FixedActivationIdentity(ActivationIdentityValues values) : IActivationIdentity
{
    public ActivationIdentityValues? Read() => values;
}

/// <summary>
/// Identität aus <c>HKLM\SOFTWARE\Evralin</c> (vom Setup geschrieben: <c>LicenseKey</c>, <c>MachineGuid</c>);
/// null, solange einer der Werte fehlt.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class RegistryActivationIdentity : IActivationIdentity
{
    public const string KeyPath = @"SOFTWARE\Evralin";

    public ActivationIdentityValues? Read()
    {
        try
        {
            using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(KeyPath);
            // Both values must be non-empty strings. A value of any other registry type counts as
            // missing, just like an absent key.
            return key?.GetValue("LicenseKey") is string licenseKey && key.GetValue("MachineGuid") is string machineGuid
                   && licenseKey.Length > 0 && machineGuid.Length > 0
                ? new ActivationIdentityValues(licenseKey, machineGuid)
                : null;
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or IOException)
        {
            // A denied or failing registry read yields "no identity", the same as a machine that
            // is not yet activated, instead of an exception.
            return null;
        }
    }
}
