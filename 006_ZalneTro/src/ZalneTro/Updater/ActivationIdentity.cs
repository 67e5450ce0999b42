namespace Updater;

/// <summary>
/// Lizenzschlüssel und MachineGuid der Aktivierung; als Header <c>X-License-Key</c> und
/// <c>X-Machine-Id</c> an jeder Anfrage an den Lizenzserver.
/// </summary>
public sealed record ActivationIdentityValues(string LicenseKey, string MachineGuid)
{
    public void ApplyTo(HttpRequestMessage request)
    {
        request.Headers.Add("X-License-Key", LicenseKey);
        request.Headers.Add("X-Machine-Id", MachineGuid);
    }
}

/// <summary>Woher die Aktivierungsidentität kommt; null, solange Schlüssel oder MachineGuid fehlen.</summary>
public interface IActivationIdentity
{
    ActivationIdentityValues? Read();
}
