using System.Text.Json;
using System.Text.RegularExpressions;

namespace Updater;

/// <summary>
/// Die genau <b>eine</b> Antwort des Update-Endpunkts
/// (<c>GET /api/update/manifest</c>, §9.3): entweder diese Datei oder eine strukturierte Fehlermeldung,
/// ohne Zwischenform — das ersetzt das alte
/// <c>"update_available": "true"</c>-als-Textfeld (§3.3 Punkt 3).
///
/// Übernommen wird <b>ausschließlich</b> das hier gelistete Schema; alles andere in der
/// Antwort ist unbedeutend (§10.5). Geparst und geprüft wird das so entgegengenommen —
/// bevor irgendetwas zur Installation führt (§9.3 Abschnitt C):
/// jede verlinkte Datei ist HTTPS (http nur für Loopback, §10.1), das Ablaufdatum ist
/// ein Zeitstempel.
///
/// Vertraut wird nur <c>ManifestRaw</c>, und erst nachdem <see cref="ManifestGate"/> genau diese Bytes
/// gegen die gepinnten Schlüssel geprüft hat (§10.2); jedes andere Feld dieser Antwort gilt als
/// nicht geprüfter Text (§10.2).
///
/// Der Antworttext kommt von <see cref="ManifestClient"/> (HTTPS); <see cref="TryParse"/> macht daraus
/// genau diese Gestalt.
/// </summary>
/// <remarks>
/// <c>record</c> (Datencontainer ohne Ganzheitsanspruch); sealed von der Konvention.
/// </remarks>
public sealed partial record UpdateOffer(
    [property: System.Text.Json.Serialization.JsonPropertyName("manifest")] string ManifestRaw,
    bool Rollback,
    string? BadVersion,
    OfferFile Index,
    OfferPackage? Package,
    OfferFile Full,
    string LinksExpireAt,
    bool Pinned = false)
{
    /// <summary>
    /// Sind die Download-Links bereits abgelaufen (§9.3)? Ein fehlender oder
    /// ungültiger Zeitstempel gilt als abgelaufen.
    /// </summary>
    public bool LinksExpired(DateTimeOffset now)
        => LinksExpireAt is null
           || !DateTimeOffset.TryParse(LinksExpireAt,
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AssumeUniversal,
                out var expires)
           || expires <= now;

    /// <summary>
    /// Liest die Antwort und stellt die Schemaregeln fest. Nur ein vollständig
    /// gültiges Objekt kommt heraus — alles andere ist ein Fehler mit Begründung
    /// (§9.3 Abschnitt C: keine Antwort → deterministischer Zustand, nie "kein Update").
    /// </summary>
    public static bool TryParse(string json, out UpdateOffer? offer, out string error)
    {
        // offer stays null on every failure path; only a fully valid response assigns it.
        offer = null;
        try
        {
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
                 return Fail("Antwort ist kein JSON-Objekt", out error);

            // The manifest string is kept exactly as received and is not parsed here; an empty
            // string is rejected.
            if (!TryString(root, "manifest", out var manifest) || manifest.Length == 0)
                 return Fail("manifest fehlt oder ist leer", out error);
            // Only JSON true/false is accepted; strings such as "true" fail.
            if (!root.TryGetProperty("rollback", out var rollbackElement)
                || rollbackElement.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
                 return Fail("rollback fehlt oder ist kein Wahrheitswert", out error);
            // badVersion must be present; an explicit null is allowed, but absence is an error.
            if (!TryNullableString(root, "badVersion", out var badVersion))
                 return Fail("badVersion fehlt oder ist weder Text noch null", out error);
            // TryFile sets error itself, so it is just passed through here.
            if (!TryFile(root, "index", out var index, out error)) return false;
            if (!TryFile(root, "full", out var full, out error)) return false;

            OfferPackage? package = null;
            // package must be present even when there is no jump package; only an explicit null
            // means none.
            if (!root.TryGetProperty("package", out var packageElement))
                 return Fail("package fehlt (null, wenn es kein Sprungpaket gibt)", out error);
            if (packageElement.ValueKind != JsonValueKind.Null)
            {
                if (packageElement.ValueKind != JsonValueKind.Object)
                     return Fail("package ist kein Objekt", out error);
                if (!TryString(packageElement, "kind", out var kind) || kind.Length == 0)
                     return Fail("package.kind fehlt", out error);
                if (!TryString(packageElement, "fromVersion", out var fromVersion) || fromVersion.Length == 0)
                     return Fail("package.fromVersion fehlt", out error);
                // Package fields go through the same URL, hash and size rules as index and full,
                // with "package" as the error prefix.
                if (!TryFileFields(packageElement, "package", out var packageUrl, out var packageSha,
                        out var packageSize, out error)) return false;
                package = new OfferPackage(kind, fromVersion, packageSha, packageSize, packageUrl);
            }

            // The expiry text is stored unchanged; parsing here only validates it. Under
            // AssumeUniversal, a timestamp without an offset counts as UTC.
            if (!TryString(root, "linksExpireAt", out var expire)
                || !DateTimeOffset.TryParse(expire, System.Globalization.CultureInfo.InvariantCulture,
                       System.Globalization.DateTimeStyles.AssumeUniversal, out _))
                 return Fail("linksExpireAt fehlt oder ist kein Zeitstempel", out error);

            // pinned is optional and defaults to false when absent; if present, it must be a JSON
            // boolean.
            bool pinned = false;
            if (root.TryGetProperty("pinned", out var pinnedElement))
            {
                if (pinnedElement.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
                    return Fail("pinned ist kein Wahrheitswert", out error);
                pinned = pinnedElement.GetBoolean();
            }

            offer = new UpdateOffer(manifest, rollbackElement.GetBoolean(), badVersion,
                index, package, full, expire, pinned);
            error = "";
            return true;
        }
        catch (JsonException problem)
        {
             return Fail($"kein gültiges JSON ({problem.Message})", out error);
        }
    }

    private static bool Fail(string message, out string error)
    {
        error = message;
        return false;
    }

    private static bool TryString(JsonElement obj, string name, out string value)
    {
        value = "";
        if (!obj.TryGetProperty(name, out var element) || element.ValueKind != JsonValueKind.String)
             return false;
        // GetString does not return null for an element whose ValueKind is String.
        value = element.GetString()!;
        return true;
    }

    /// <summary>Text oder null — alles andere (Zahl, Objekt …) fehlt als Schema.</summary>
    private static bool TryNullableString(JsonElement obj, string name, out string? value)
    {
        value = null;
        // A missing property fails; only an explicit null passes without a value.
        if (!obj.TryGetProperty(name, out var element)) return false;
        if (element.ValueKind == JsonValueKind.Null) return true;
        if (element.ValueKind != JsonValueKind.String) return false;
        value = element.GetString();
        return true;
    }

    private static bool TryFile(JsonElement root, string name, out OfferFile file, out string error)
    {
        // file is only meaningful when true is returned.
        file = null!;
        if (!root.TryGetProperty(name, out var element) || element.ValueKind != JsonValueKind.Object)
             return Fail($"{name} fehlt oder ist kein Objekt", out error);
        if (!TryFileFields(element, name, out var url, out var sha, out var size, out error))
             return false;
        file = new OfferFile(url, sha, size);
        return true;
    }

    private static bool TryFileFields(JsonElement el, string name,
                                      out string url, out string sha, out long size, out string error)
    {
        // The out values are assigned up front because every return path must set them.
        url = sha = ""; size = 0;
        // The URL must parse as absolute before the HTTPS-or-loopback rule is applied.
        if (!TryString(el, "url", out url) || !Uri.TryCreate(url, UriKind.Absolute, out _))
             return Fail($"{name}.url fehlt oder ist keine absolute URL", out error);
        if (!Evralin.Runtime.Common.Net.HttpsPolicy.IsHttpsOrLoopback(url))
             return Fail($"{name}.url ist nicht HTTPS (http nur für Loopback-Testserver), §10.1", out error);
        // Only lowercase hex is accepted, so an uppercase digest is rejected.
        if (!TryString(el, "sha256", out sha) || !Sha256Pattern().IsMatch(sha))
             return Fail($"{name}.sha256 ist kein SHA-256 (64 Hex, klein)", out error);
        // Zero is allowed; fractional values, negatives and values beyond Int64 are rejected.
        if (!el.TryGetProperty("size", out var sizeElement) || sizeElement.ValueKind != JsonValueKind.Number
            || !sizeElement.TryGetInt64(out size) || size < 0)
             return Fail($"{name}.size fehlt oder ist keine ganze Zahl ≥ 0", out error);
        error = "";
        return true;
    }

    /// <summary>
    /// \A and \z anchor the whole string; $ would also accept a trailing newline.
    /// </summary>
    [GeneratedRegex(@"\A[0-9a-f]{64}\z")]
    private static partial Regex Sha256Pattern();
}

/// <summary>Geprüfter Verweis aus der Antwort (§9.3) — nur gültig aus <see cref="UpdateOffer.TryParse"/>.</summary>
/// <remarks>
/// <c>record</c> (Datencontainer ohne Ganzheitsanspruch); sealed von der Konvention.
/// </remarks>
public sealed record OfferFile(string Url, string Sha256, long Size);

/// <summary>Sprungpaket (§9.3.1) — nur gültig aus <see cref="UpdateOffer.TryParse"/>.</summary>
/// <remarks>
/// <c>record</c> (Datencontainer ohne Ganzheitsanspruch); sealed von der Konvention.
/// </remarks>
public sealed record OfferPackage(string Kind, string FromVersion, string Sha256, long Size, string Url)
{
    /// <summary>Der einzige Sprungtyp (§9.3.1).</summary>
    public const string JumpKind = "jump";
}
