using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using NSec.Cryptography;

namespace Evralin.Runtime.Crypto;

/// <summary>
/// Fest eingepinnte öffentliche Ed25519-Schlüssel für Update-Manifeste (keyId → Hex).
/// Rotation erfolgt ausschließlich über eine neue Programmversion.
/// </summary>
public static class PinnedKeys
{
    /// <summary>
    /// Präfix, an dem Platzhalter-Schlüssel erkannt werden.
    /// </summary>
    public const string DevKeyIdPrefix = "dev-";

    /// <summary>
    /// Each value is 64 hex characters, which decode to the 32-byte raw Ed25519 public key that
    /// Verify imports.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> ProductionHex =
        new Dictionary<string, string>
        {
            ["evralin-2026-a"] = "af91f4f01389814ac825c3b52dfd08d4401ce99fcae53679f36d217e2ad05698",
            ["evralin-2026-b"] = "a861652ff42472f75bbbcbaf6066eef2daa66136bfd5d6b24f401832b573bed5",
        };

    /// <summary>
    /// <c>true</c> = mindestens ein Platzhalter ist eingepinnt (<see cref="SignatureKeySet.CreatePinned"/>
    /// warnt dann).
    /// </summary>
    public static bool ContainsDevPlaceholders => ProductionHex.Keys.Any(
        keyId => keyId.StartsWith(DevKeyIdPrefix, StringComparison.Ordinal));
}

/// <summary>
/// Eigener Schlüsselsatz für Lizenzdokumente, getrennt von <see cref="PinnedKeys"/>: ein
/// Update-Manifest-Schlüssel ist NICHT zugleich Lizenz-Schlüssel.
/// </summary>
public static class PinnedLicenseKeys
{
    public static readonly IReadOnlyDictionary<string, string> ProductionHex =
        new Dictionary<string, string>
        {
            ["evralin-lic-2026-a"] = "2ca9daf6999f978b1b70e133f66dbbb6d764f42df566c5856153e7ab091ffe14",
            ["evralin-lic-2026-b"] = "97866458f95e1bddff658b18c4cde4b0628186694d1c75670d4f0a83b908f871",
        };

    /// <summary>Schlüsselstufe — siehe <see cref="PinnedKeys.ContainsDevPlaceholders"/>,
    /// hier für die Lizenz-Schlüssel.</summary>
    public static bool ContainsDevPlaceholders => ProductionHex.Keys.Any(
        keyId => keyId.StartsWith(PinnedKeys.DevKeyIdPrefix, StringComparison.Ordinal));
}

/// <summary>
/// Signaturprüfung über eine fest eingepinnte Menge öffentlicher Schlüssel.
/// Gepinnte Schlüssel sind nicht online tauschbar — aktualisierte Schlüssel kommen ausschließlich
/// über eine normale Programmaktualisierung.
/// </summary>
public sealed partial class SignatureKeySet
{
    private static readonly SignatureAlgorithm Alg = SignatureAlgorithm.Ed25519;

    private readonly IReadOnlyDictionary<string, byte[]> _keys;

    /// <summary>
    /// The dictionary is stored by reference, not copied, so the caller must not change it
    /// afterwards.
    /// </summary>
    public SignatureKeySet(IReadOnlyDictionary<string, byte[]> publicKeysByKeyId) => _keys = publicKeysByKeyId;

    public bool Verify(string keyId, ReadOnlySpan<byte> payload, ReadOnlySpan<byte> signature)
    {
        // An unknown keyId counts as an invalid signature and never throws.
        if (!_keys.TryGetValue(keyId, out var publicKey))
        {
            return false;
        }

        try
        {
            // The key is imported again on every call; nothing is cached between verifications.
            var pk = PublicKey.Import(Alg, publicKey, KeyBlobFormat.RawPublicKey);
            return Alg.Verify(pk, payload, signature);
        }
        catch (FormatException)
        {
            return false; // verhunztes Keyblob nie als "gültig" werten
        }
    }

    /// <summary>
    /// Kanonischer Inhalt: UTF-8-Bytes des Manifests mit geleertem "signature"-Wert. Signiert wird
    /// genau diese Ableitung des gelesenen Textes, ohne Neu-Serialisierung.
    /// </summary>
    public static byte[] PayloadWithEmptySignature(string manifestJson)
    {
        // Only the first "signature" match is blanked, so an earlier nested "signature" property
        // would be the one replaced. The whitespace around the colon stays as received. For
        // example, {"signature" : "abc"} becomes {"signature" : ""}.
        return Encoding.UTF8.GetBytes(SignatureValue().Replace(manifestJson, m => $"{m.Groups[1].Value}\"\"", 1));
    }

    /// <summary>
    /// This uses the same pattern and the same single replacement as the payload derivation, so
    /// signing fills exactly the spot that verification blanks.
    /// </summary>
    internal static string InsertSignature(string json, string signatureBase64)
        => SignatureValue().Replace(json, m => $"{m.Groups[1].Value}\"{signatureBase64}\"", 1);

    /// <summary>
    /// The value pattern excludes quote characters. This is enough for Base64 but does not match a
    /// value that contains escaped quotes.
    /// </summary>
    [GeneratedRegex(@"(""signature""\s*:\s*)""[^""]*""")]
    private static partial Regex SignatureValue();

    // --- Testpfade ---

    public static (byte[] Public, byte[] Private) GenerateKeyPairForTests()
    {
        // Plaintext export must be allowed, or the private key could not be returned as a raw
        // blob.
        using var key = Key.Create(Alg, new KeyCreationParameters { ExportPolicy = KeyExportPolicies.AllowPlaintextExport });
        return (key.PublicKey.Export(KeyBlobFormat.RawPublicKey), key.Export(KeyBlobFormat.RawPrivateKey));
    }

    public static byte[] SignForTests(byte[] privateKey, ReadOnlySpan<byte> payload)
    {
        using var key = Key.Import(Alg, privateKey, KeyBlobFormat.RawPrivateKey);
        return Alg.Sign(key, payload);
    }

    /// <summary>
    /// Gepinnte Update-Schlüssel. Ist <paramref name="overrideKeysFile"/> gesetzt (Testtür), ersetzen
    /// die Schlüssel aus dieser JSON-Datei die gepinnten — mit Warnung über <paramref name="warn"/>.
    /// </summary>
    public static SignatureKeySet CreatePinned(string? overrideKeysFile, Action<string> warn) =>
        CreatePinnedCore(PinnedKeys.ProductionHex, PinnedKeys.ContainsDevPlaceholders,
            "Update-Annahme ist bis zum Eintragen der echten Schlüssel faktisch unmöglich (O-Keys, Spec §17)",
            overrideKeysFile, "EVRALIN_TEST_UPDATE_KEYS", warn);

    /// <inheritdoc cref="CreatePinned(string?, Action{string})"/>
    public static SignatureKeySet CreatePinnedLicense(string? overrideKeysFile, Action<string> warn) =>
        CreatePinnedCore(PinnedLicenseKeys.ProductionHex, PinnedLicenseKeys.ContainsDevPlaceholders,
            "Lizenzaktivierungen sind bis zum Eintragen des echten Schlüssels faktisch unmöglich (O-Lizenzserver, Spec §17)",
            overrideKeysFile, "EVRALIN_TEST_LICENSE_KEYS", warn);

    private static SignatureKeySet CreatePinnedCore(
        IReadOnlyDictionary<string, string> productionHex,
        bool containsDevPlaceholders,
        string devConsequence,
        string? overrideKeysFile,
        string doorName,
        Action<string> warn)
    {
        // Any non-empty override path replaces the pinned keys completely, even when no
        // placeholders are pinned.
        if (!string.IsNullOrEmpty(overrideKeysFile))
        {
            warn($"WARNUNG: Testtür {doorName} aktiv — gepinnte Schlüssel ersetzt durch \"{overrideKeysFile}\".");
            return new SignatureKeySet(LoadOverride(overrideKeysFile, doorName));
        }

        // solange ein "dev-"-Platzhalter eingepinnt ist, verifiziert dieser Bau keine echte
        // Signaturkette — daher die Warnung
        if (containsDevPlaceholders)
        {
            // This only warns; the placeholder keys are still loaded and used.
            warn("WARNUNG: Die gepinnte Schlüsselmenge enthält DEV-Platzhalter (keyId-Präfix \"dev-\") — " + devConsequence + ".");
        }

        // Malformed pinned hex throws here when the set is created, not later during verification.
        return new SignatureKeySet(productionHex.ToDictionary(kv => kv.Key, kv => Convert.FromHexString(kv.Value)));
    }

    private static IReadOnlyDictionary<string, byte[]> LoadOverride(string overrideKeysFile, string doorName)
    {
        try
        {
            using var document = JsonDocument.Parse(File.ReadAllText(overrideKeysFile));
            var keys = new Dictionary<string, byte[]>();
            // A missing "keys" property throws KeyNotFoundException, and a non-object value throws
            // InvalidOperationException; both are wrapped below. If a name appears twice, the last
            // value wins.
            foreach (var property in document.RootElement.GetProperty("keys").EnumerateObject())
            {
                var value = property.Value.GetString()
                    ?? throw new InvalidOperationException(
                        $"{doorName}: Schlüssel \"{property.Name}\" in \"{overrideKeysFile}\" ist kein String.");
                byte[] bytes;
                try
                {
                    bytes = Convert.FromHexString(value);
                }
                catch (FormatException ex)
                {
                    throw new InvalidOperationException(
                        $"{doorName}: Schlüssel \"{property.Name}\" in \"{overrideKeysFile}\" " +
                        $"ist kein gültiges Hex: {ex.Message}", ex);
                }
                keys[property.Name] = bytes;
            }
            return keys;
        }
        // Ungültigkeit der Testtür → fehlkonfiguriert, KEIN Fallback auf die gepinnten Schlüssel
        catch (Exception ex) when (ex is JsonException or KeyNotFoundException or InvalidOperationException)
        {
            throw new InvalidOperationException(
                $"{doorName} verweist auf eine ungültige Datei \"{overrideKeysFile}\": {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Prüft die Signatur über <see cref="PayloadWithEmptySignature"/> des übergebenen Manifest-Textes.
    /// </summary>
    public bool VerifyManifest(string manifestJson, string keyId, string signatureBase64)
    {
        try
        {
            // Invalid Base64 throws FormatException and a null signature throws
            // ArgumentNullException; both are treated as a failed check.
            return Verify(keyId, PayloadWithEmptySignature(manifestJson), Convert.FromBase64String(signatureBase64));
        }
        // ungültiges Base64 = ungültige Signatur, kein Absturz
        catch (Exception ex) when (ex is FormatException or ArgumentNullException)
        {
            return false;
        }
    }
}
