/*
 * Parses and strictly validates a package description from UTF-8 JSON into an immutable record.
 * Every rule violation becomes an InvalidDataException built by Invalid. Parse checks the
 * top-level fields in a fixed order (schemaVersion, kind, version, fromVersion, indexSha256,
 * entries) and hands each array element to ParseEntry. ParseEntry validates the element against
 * the package kind and the already-checked index hash. RequiredString and RequiredHash enforce
 * that a field is present, is text and, for hashes, is lowercase 64-character hex.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Evralin.Runtime.Updates.Packages;

/// <summary>
/// Ein Eintrag der Paketbeschreibung — wie <see cref="PackageEntry"/>, jedoch ohne Größe.
/// </summary>
public sealed record PackageDescriptionEntry(
    string Name,
    PackageEntryKind Kind,
    string? Sha256,
    string? From,
    string? To);

/// <summary>
/// Die Beschreibung eines Pakets (package.json), streng geprüft: keine doppelten Eigenschaften,
/// schemaVersion ist die Ganzzahl 1, jede Verletzung führt zu einer InvalidDataException.
/// </summary>
public sealed record PackageDescription(
    int SchemaVersion,
    PackageKind Kind,
    string Version,
    string? FromVersion,
    string IndexSha256,
    IReadOnlyList<PackageDescriptionEntry> Entries)
{
    /// <summary>
    /// Matches exactly 64 lowercase hex characters. \z is used instead of $ because $ would also
    /// accept a trailing newline, and CultureInvariant keeps matching independent of the current
    /// culture.
    /// </summary>
    private static readonly Regex Hex64 = new(@"^[0-9a-f]{64}\z", RegexOptions.CultureInvariant);

    /// <summary>
    /// Lists every field an entry may carry in any kind. ParseEntry rejects a listed field that the
    /// entry's own kind does not allow, while names outside this list are not checked at all.
    /// </summary>
    private static readonly string[] KnownEntryFields = ["name", "kind", "sha256", "from", "to"];

    /// <summary>
    /// Parst die Beschreibung aus ihren UTF-8-Bytes. Jede Verletzung → InvalidDataException.
    /// </summary>
    public static PackageDescription Parse(ReadOnlySpan<byte> json)
    {
        JsonDocument document;
        try
        {
            // The span is copied into an array. The parser itself rejects duplicate property
            // names, so the TryGetProperty lookups below never see an ambiguous value.
            document = JsonDocument.Parse(json.ToArray(), new JsonDocumentOptions { AllowDuplicateProperties = false });
        }
        catch (JsonException exception)
        {
            // Parser errors, duplicate properties included, surface as InvalidDataException with
            // the parser's message appended.
            throw Invalid($"kein gültiges JSON ({exception.Message})");
        }
        // Disposing the document returns its pooled memory. All elements are read inside this
        // block, and the resulting record keeps only strings, lists and enums.
        using (document)
        {
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                throw Invalid("kein Objekt");
            }
            // TryGetInt32 fails for fractional numbers such as 1.5 and for values outside Int32,
            // so only the integer 1 passes. A string "1" already fails the ValueKind check.
            if (!root.TryGetProperty("schemaVersion", out var schemaVersionElement) ||
                schemaVersionElement.ValueKind != JsonValueKind.Number ||
                !schemaVersionElement.TryGetInt32(out var schemaVersion) ||
                schemaVersion != 1)
            {
                throw Invalid("schemaVersion muss 1 sein");
            }

            // The comparison is case-sensitive, so "Full" is rejected.
            var kind = RequiredString(root, "kind") switch
            {
                "full" => PackageKind.Full,
                "jump" => PackageKind.Jump,
                _ => throw Invalid("kind muss full oder jump sein"),
            };

            var version = RequiredString(root, "version");
            if (version.Length == 0)
            {
                throw Invalid("version ist leer");
            }
            // The property must exist for both kinds: as JSON null for full and as a non-empty
            // string for jump. An absent property is therefore treated differently from an
            // explicit null.
            if (!root.TryGetProperty("fromVersion", out var fromVersionElement))
            {
                throw Invalid("fromVersion fehlt");
            }
            string? fromVersion;
            if (kind == PackageKind.Full)
            {
                if (fromVersionElement.ValueKind != JsonValueKind.Null)
                {
                    throw Invalid("fromVersion muss bei full null sein");
                }
                fromVersion = null;
            }
            else
            {
                if (fromVersionElement.ValueKind != JsonValueKind.String || fromVersionElement.GetString().Length == 0)
                {
                    throw Invalid("fromVersion fehlt bei jump");
                }
                fromVersion = fromVersionElement.GetString();
                // String equality here is ordinal, so a jump to the same version is rejected, but
                // versions that differ only in case are accepted.
                if (fromVersion == version)
                {
                    throw Invalid("fromVersion gleich version");
                }
            }

            var indexSha256 = RequiredString(root, "indexSha256");
            if (!Hex64.IsMatch(indexSha256))
            {
                throw Invalid("indexSha256 ist kein SHA-256 (64 Hex-Zeichen, klein)");
            }

            if (!root.TryGetProperty("entries", out var entriesElement) || entriesElement.ValueKind != JsonValueKind.Array)
            {
                throw Invalid("entries ist kein Array");
            }
            var entries = new List<PackageDescriptionEntry>();
            // Ordinal comparison, so names that differ only in case count as distinct entries.
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (var element in entriesElement.EnumerateArray())
            {
                // indexSha256 is passed along so the index entry's own hash can be matched against
                // the top-level value.
                var entry = ParseEntry(element, kind, indexSha256);
                if (!seen.Add(entry.Name))
                {
                    throw Invalid($"doppelter Eintrag {entry.Name}");
                }
                // Ordering follows the numeric order of PackageEntryKind. The first entry must be
                // the index and no later entry may be an index. An entry whose kind has a smaller
                // enum value than its predecessor's also throws.
                if (entries.Count == 0 ? entry.Kind != PackageEntryKind.Index : entry.Kind < entries[^1].Kind || entry.Kind == PackageEntryKind.Index)
                {
                    throw Invalid($"Eintrag {entry.Name} steht an falscher Stelle (Reihenfolge index, o/…, p/…)");
                }
                entries.Add(entry);
            }
            // An empty array never reaches the first-entry check inside the loop, so the missing
            // index is caught here.
            if (entries.Count == 0)
            {
                throw Invalid("Eintrag index fehlt");
            }
            return new PackageDescription(schemaVersion, kind, version, fromVersion, indexSha256, entries);
        }
    }

    /// <summary>
    /// The kind-specific checks inside the switch set allowed, and the field scan after the switch
    /// uses it.
    /// </summary>
    private static PackageDescriptionEntry ParseEntry(JsonElement element, PackageKind packageKind, string indexSha256)
    {
        if (element.ValueKind != JsonValueKind.Object)
        {
            throw Invalid("Eintrag ist kein Objekt");
        }
        var name = RequiredString(element, "name");
        // Names must pass PackageReader's general name check and must not equal the description's
        // own name, so the description cannot list itself.
        if (!PackageReader.IsValidEntryName(name) || name == PackageReader.DescriptionName)
        {
            throw Invalid($"ungültiger Eintragsname {Shorten(name)}");
        }
        var kind = RequiredString(element, "kind");
        string[] allowed;
        PackageDescriptionEntry entry;
        switch (kind)
        {
            case "index":
            {
                allowed = ["name", "kind", "sha256"];
                var sha256 = RequiredHash(element, "sha256");
                // The index entry is fixed by its name and must agree with indexSha256, which ties
                // the top-level hash to the listed entry.
                if (name != PackageReader.IndexName)
                {
                    throw Invalid("Eintrag kind=index muss \"index\" heißen");
                }
                if (sha256 != indexSha256)
                {
                    throw Invalid("sha256 des Index weicht von indexSha256 ab");
                }
                entry = new PackageDescriptionEntry(name, PackageEntryKind.Index, sha256, null, null);
                break;
            }
            case "file":
            {
                allowed = ["name", "kind", "sha256"];
                var sha256 = RequiredHash(element, "sha256");
                // File objects are content-addressed: the name must be "o/" followed by the same
                // lowercase hash.
                if (name != $"o/{sha256}")
                {
                    throw Invalid($"Objekt {name} passt nicht zu sha256");
                }
                entry = new PackageDescriptionEntry(name, PackageEntryKind.File, sha256, null, null);
                break;
            }
            case "patch":
            {
                allowed = ["name", "kind", "from", "to"];
                // Patches are rejected in full packages before their hashes are checked.
                if (packageKind != PackageKind.Jump)
                {
                    throw Invalid("Patches gibt es nur in Sprungpaketen");
                }
                var from = RequiredHash(element, "from");
                var to = RequiredHash(element, "to");
                // A patch whose two hashes are equal is rejected. Otherwise its name must be
                // exactly p/<from>/<to>.
                if (from == to)
                {
                    throw Invalid($"Patch {name}: from gleich to");
                }
                if (name != $"p/{from}/{to}")
                {
                    throw Invalid($"Patch {name} passt nicht zu from/to");
                }
                entry = new PackageDescriptionEntry(name, PackageEntryKind.Patch, null, from, to);
                break;
            }
            default:
                // Any other kind string, including one in different case, ends parsing. allowed
                // stays unassigned only on this throwing path.
                throw Invalid($"unbekannte Eintragsart bei {name}");
        }
        foreach (var property in element.EnumerateObject())
        {
            // A known field not allowed for this kind throws, for example from on a file entry or
            // sha256 on a patch. Unknown field names pass.
            if (Array.IndexOf(KnownEntryFields, property.Name) >= 0 && Array.IndexOf(allowed, property.Name) < 0)
            {
                throw Invalid($"Feld \"{property.Name}\" ist bei {name} nicht erlaubt");
            }
        }
        return entry;
    }

    /// <summary>
    /// Returns the value only when the property is a JSON string. An empty string is returned as
    /// is, so callers check its length or format themselves.
    /// </summary>
    private static string RequiredString(JsonElement obj, string field)
    {
        if (!obj.TryGetProperty(field, out var property) || property.ValueKind != JsonValueKind.String)
        {
            throw Invalid($"{field} fehlt oder ist kein Text");
        }
        return property.GetString();
    }

    /// <summary>
    /// Adds the Hex64 format check to the presence and type check, so uppercase hex is rejected.
    /// </summary>
    private static string RequiredHash(JsonElement obj, string field)
    {
        var value = RequiredString(obj, field);
        if (!Hex64.IsMatch(value))
        {
            throw Invalid($"{field} ist kein SHA-256 (64 Hex-Zeichen, klein)");
        }
        return value;
    }

    /// <summary>
    /// Quotes the value and cuts it to its first 200 characters plus an ellipsis, which keeps huge
    /// names out of messages. A 250-character name shows 200 characters, then "…".
    /// </summary>
    internal static string Shorten(string s) => s.Length <= 200 ? $"\"{s}\"" : $"\"{s[..200]}…\"";

    /// <summary>
    /// Central factory, so every message gets the same prefix and a trailing period.
    /// </summary>
    private static InvalidDataException Invalid(string reason) => new($"Paketbeschreibung ungültig: {reason}.");
}
