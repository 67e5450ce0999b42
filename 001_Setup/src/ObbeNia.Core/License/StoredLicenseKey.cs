using Evralin.Runtime.Common.Licensing;
using Evralin.Runtime.Crypto;
using ObbeNia.Core.Windows;

namespace ObbeNia.Core.License;

/// <summary>
/// Vorbelegung des Lizenzschlüssel-Feldes aus der schon vorhandenen Aktivierung: liegt im Lizenzspeicher ein gültiger
/// Aktivierungsnachweis für <em>diese</em> Maschine, schlägt das Setup-Fenster den dazu gespeicherten Lizenzschlüssel in
/// Anzeigeform vor — Neuinstallation auf demselben Rechner fragt den Schlüssel nicht erneut ab. Datei fehlt/unlesbar/
/// nicht prüfbar/anderer Rechner → <c>null</c> (leeres Feld, keine Blockade — reine Komfort-Vorbelegung).
/// </summary>
public static class StoredLicenseKey
{
    public static string? ForThisMachine(ILicenseStore store, IMachineIdentity machine, SignatureKeySet licenseKeys, Action<string> log)
    {
        try
        {
            var stored = store.Read();
            var machineGuid = machine.GetMachineGuid();
            // No readable machine GUID means no prefill, not an error.
            if (stored is null || machineGuid is null)
            {
                return null;
            }

            // Cheap rejection before signature verification; IsValid repeats this comparison on
            // the token itself.
            if (!string.Equals(stored.MachineGuid, machineGuid, StringComparison.OrdinalIgnoreCase))
            {
                return null; // anderer Rechner => nicht vorbelegen
            }

            // Der Nachweis muss selbst gültig sein (Signatur, Rechner, Fingerprint passen zum enthaltenen
            // Schlüssel) — sonst kein Vorschlag (defensiv: ungültig/abweichend => leeres Feld).
            if (!LicenseTokenValidator.IsValid(stored.ActivationToken, machineGuid, stored.LicenseKey, licenseKeys, log))
            {
                return null;
            }

            log("Lizenzschlüssel aus der vorhandenen Aktivierung dieses Rechners vorbelegt.");
            // Returned in display form, not the stored form.
            return LicenseKeyFormat.ToDisplay(stored.LicenseKey);
        }
        catch (Exception ex)
        {
            // Nicht stillschweigend — geloggt; das Feld bleibt leer.
            log("Vorhandene Aktivierung nicht lesbar, Schlüsselfeld bleibt leer: " + ex.Message);
            return null;
        }
    }
}
