using System.Text.Json;
using Evralin.Runtime.Common.Contracts;
using Evralin.Runtime.Common.Files;
using Evralin.Runtime.Common.Licensing;

namespace Evralin.Runtime.Crypto;

/// <summary>
/// Prüft die signierte Lizenz-Kurzfassung einer Aktivierung gegen den gepinnten
/// Lizenz-Schlüsselsatz. Liefert <see cref="LicenseDocumentCheck"/> statt Exceptions —
/// die Anwendung entscheidet über den Fallback.
/// </summary>
public static class LicenseDocumentValidator
{
    /// <summary>
    /// Signatur- <em>und</em> Identitätsprüfung: die Datei muss zur eigenen Maschine und zum
    /// gerade aktiven Lizenzschlüssel gehören und darf nicht älter sein als das vorhandene
    /// Dokument (<paramref name="current"/>). Ohne die Neuheitsprüfung könnte ein gültig
    /// signiertes <em>altes</em> Dokument eine Verlängerung zurückdrehen.
    /// </summary>
    public static LicenseDocumentCheck Check(
        string json, string expectedMachineGuid, string licenseKey, SignatureKeySet licenseKeys,
        LicenseDocument? current)
    {
        // The signature is checked first, so the machine, fingerprint and timestamp fields
        // compared below are only trusted once a pinned key covers them.
        var signed = CheckSignature(json, licenseKeys);
        if (!signed.Ok)
        {
            return signed;
        }

        var doc = signed.Document!;
        // The GUID comparison ignores case, so the same GUID written in upper or lower case hex
        // still matches.
        if (!string.Equals(doc.MachineGuid, expectedMachineGuid, StringComparison.OrdinalIgnoreCase))
        {
            return Fail("gehört zu einer anderen Maschine");
        }

        // The fingerprint is derived from the currently active license key, so a document bound to
        // an earlier key fails here even if its signature is valid.
        if (!string.Equals(doc.LicenseKeyFingerprint, LicenseFingerprint.Of(licenseKey),
                StringComparison.OrdinalIgnoreCase))
        {
            return Fail("gehört zu einem anderen Lizenzschlüssel");
        }

        // The expiry must be readable even when the issue timestamp decides the ordering; an
        // unparsable expiry rejects the document outright.
        if (!TryParseUtc(doc.DocumentExpiresAt, out var expiresAt))
        {
            return Fail("documentExpiresAt nicht lesbar (" + doc.DocumentExpiresAt + ")");
        }

        if (doc.DocumentIssuedAt is not null)
        {
            // Die Ausstellungsmarke ist die maßgebliche Reihenfolge; ein nicht lesbarer
            // Wert ist unprüfbar und wird abgelehnt.
            if (!TryParseUtc(doc.DocumentIssuedAt, out var issuedAt))
            {
                return Fail($"documentIssuedAt nicht lesbar ({doc.DocumentIssuedAt})");
            }

            // Ein Dokument, das älter ist als das vorhandene, wird abgelehnt.
            if (current?.DocumentIssuedAt is not null
                && TryParseUtc(current.DocumentIssuedAt, out var currentIssuedAt) && issuedAt < currentIssuedAt)
            {
                // The comparison is strictly less-than, so a document with the same issue
                // timestamp as the current one is accepted. If the current value cannot be parsed,
                // this check is skipped.
                return Fail($"älter als das vorhandene (documentIssuedAt {doc.DocumentIssuedAt} < {current.DocumentIssuedAt})");
            }
        }
        else if (current?.DocumentIssuedAt is not null)
        {
            // Das vorhandene Dokument trägt eine Ausstellungsmarke, das neue nicht.
            return Fail("älter als das vorhandene (documentIssuedAt fehlt)");
        }
        else if (current is not null && TryParseUtc(current.DocumentExpiresAt, out var current1) && expiresAt < current1)
        {
            // Fallback für Dokumente ohne Ausstellungsmarke: Rückschritt der Ablaufmarke.
            // Unlesbare Bestandswerte lassen den Vergleich aus.
            return Fail($"älter als das vorhandene (documentExpiresAt {doc.DocumentExpiresAt} < {current.DocumentExpiresAt})");
        }

        // With no current document there is nothing to compare against, so signature and identity
        // alone decide.
        return new LicenseDocumentCheck(doc, Reason: null);
    }

    /// <summary>
    /// Reine Signaturprüfung OHNE die maschinenbindende Zuordnung aus <see cref="Check"/> —
    /// dieser Prüfer liefert NUR den Signaturbefund.
    /// </summary>
    public static LicenseDocumentCheck CheckSignature(string json, SignatureKeySet licenseKeys)
    {
        LicenseDocument? doc;
        try
        {
            doc = JsonSerializer.Deserialize<LicenseDocument>(json, JsonDefaults.Options);
        }
        catch (JsonException ex)
        {
            return Fail($"nicht lesbar ({ex.Message})");
        }

        // A JSON literal null deserializes to a null document and is rejected here along with any
        // schema other than 1.
        if (doc is null || doc.SchemaVersion != 1)
        {
            return Fail($"unbekannte schemaVersion ({doc?.SchemaVersion.ToString(global::System.Globalization.CultureInfo.InvariantCulture) ?? "null"})");
        }

        if (string.IsNullOrEmpty(doc.KeyId) || string.IsNullOrEmpty(doc.Signature))
        {
            return Fail("keyId oder signature fehlt");
        }

        // The signature is checked against the received text, not a re-serialized document, so any
        // byte change outside the signature value invalidates it.
        if (!licenseKeys.VerifyManifest(json, doc.KeyId, doc.Signature))
        {
            return Fail("Signatur ungültig (fremder Schlüssel oder verändert)");
        }

        return new LicenseDocumentCheck(doc, Reason: null);
    }

    /// <summary>
    /// A value without an offset is taken as UTC. A value with an offset is shifted to UTC, so a
    /// +02:00 value moves two hours back.
    /// </summary>
    public static bool TryParseUtc(string value, out DateTimeOffset result) =>
        DateTimeOffset.TryParse(
            value,
            global::System.Globalization.CultureInfo.InvariantCulture,
            global::System.Globalization.DateTimeStyles.AdjustToUniversal
            | global::System.Globalization.DateTimeStyles.AssumeUniversal,
            out result);

    private static LicenseDocumentCheck Fail(string reason) => new(Document: null, Reason: reason);
}

/// <summary>
/// Ergebnis einer <see cref="LicenseDocument"/>-Prüfung — ein geprüftes Dokument oder ein Grund.
/// </summary>
public sealed record LicenseDocumentCheck(LicenseDocument? Document, string? Reason)
{
    /// <summary>
    /// Ok depends only on Document; every failure path builds a check with a null Document.
    /// </summary>
    public bool Ok => Document is not null;
}
