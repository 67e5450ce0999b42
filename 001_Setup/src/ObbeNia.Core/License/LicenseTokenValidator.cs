using System.Text.Json;
using Evralin.Runtime.Common.Contracts;
using Evralin.Runtime.Common.Files;
using Evralin.Runtime.Common.Licensing;
using Evralin.Runtime.Crypto;

namespace ObbeNia.Core.License;

/// <summary>
/// Prüft einen Aktivierungsnachweis (<c>activationToken</c>-JSON): <c>schemaVersion == 1</c>, die Signatur über den
/// <em>exakt empfangenen</em> Token-JSON, den Maschinenabgleich und den Lizenz-Fingerprint gegen den eingegebenen Key.
/// </summary>
public static class LicenseTokenValidator
{
    /// <returns>true genau dann, wenn der Token gültig ist.</returns>
    public static bool IsValid(string tokenJson, string expectedMachineGuid, string expectedLicenseKey, SignatureKeySet licenseKeys, Action<string> log)
    {
        LicenseActivationToken? token;
        try
        {
            // The literal "null" deserializes to null without throwing; the check below covers it.
            token = JsonSerializer.Deserialize<LicenseActivationToken>(tokenJson, JsonDefaults.Options);
        }
        catch (JsonException ex)
        {
            log($"Aktivierungsnachweis nicht lesbar: {ex.Message}");
            return false;
        }

        if (token is null || token.SchemaVersion != 1)
        {
            log($"Aktivierungsnachweis: unbekannte oder fehlende schemaVersion ({token?.SchemaVersion.ToString() ?? "null"}).");
            return false;
        }

        if (string.IsNullOrEmpty(token.KeyId) || string.IsNullOrEmpty(token.Signature))
        {
            log("Aktivierungsnachweis: keyId/signature fehlt.");
            return false;
        }

        // The signature is checked over the raw received JSON, not a re-serialization, so
        // whitespace and field order must stay untouched. It runs before MachineGuid and
        // fingerprint are trusted.
        if (!licenseKeys.VerifyManifest(tokenJson, token.KeyId, token.Signature!))
        {
            log("Aktivierungsnachweis: Signatur ungültig (möglicher Fremd- oder Dev-Platzhalter-Schlüssel).");
            return false;
        }

        // Case-insensitive, so the same GUID in upper or lower case matches.
        if (!string.Equals(token.MachineGuid, expectedMachineGuid, StringComparison.OrdinalIgnoreCase))
        {
            log("Aktivierungsnachweis: MachineGuid gehört zu einer anderen Maschine.");
            return false;
        }

        // Compared case-insensitively, so hex case differences in the fingerprint do not reject a
        // token.
        var expectedFingerprint = Fingerprint(expectedLicenseKey);
        if (!string.Equals(token.LicenseKeyFingerprint, expectedFingerprint, StringComparison.OrdinalIgnoreCase))
        {
            log("Aktivierungsnachweis: Fingerprint passt nicht zum eingegebenen Lizenzschlüssel.");
            return false;
        }

        return true;
    }

    // Delegiert an die kanonische Fingerabdruck-Berechnung in Evralin.Runtime.Common (LicenseFingerprint.Of),
    // damit Setup und LicenseServer (Erzeugung) dieselbe Berechnung teilen statt zweier Duplikate.
    public static string Fingerprint(string licenseKey) => LicenseFingerprint.Of(licenseKey);
}
