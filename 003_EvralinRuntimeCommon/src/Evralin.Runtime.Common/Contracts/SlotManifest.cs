using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Evralin.Runtime.Common.Contracts;

/// <summary>
/// Slot manifest — the CONTENT-addressed spec of a downloaded slot, at the slot
/// directory root (slot.json). slot-ready.json carries the IDENTITY metadata
/// (Build/version stamp, timestamps, rollback history); slot.json carries
/// WHAT the slot contains (Files, sha256+size), which the launcher verifies
/// against disk and activation uses to diff CURRENT -> STARTING. A Build stamp
/// edit does not change Files, so it cannot trigger a reflash.
/// </summary>
public sealed record SlotManifest(
    int SchemaVersion,
    string Version,
    string LauncherVersion,
    string MinimumPreviousVersion,
    string MongoMajor,
    IReadOnlyDictionary<string, SlotFile> Files,
    // Lenient text converter: a Build stamp in the LEGACY nested OBJECT shape
    // `"Build": {"version":..,"tag":..,"commitSha":..,"committedAt":..}`
    // (a v2 build over a NEWER, object-Build slot) must degrade to its raw JSON
    // text, not throw.
    [property: JsonConverter(typeof(LenientTextConverter))] string? Build = null,
    string? CreatedAt = null)
{
    // CONTRACT §4: schemaVersion 2 (content-addressed).
    public const int CurrentSchemaVersion = 2;
}

/// <summary>slot.json file entry: manifest-relative path -> sha256 + size in bytes.</summary>
public sealed record SlotFile(string Sha256, long Size);

/// <summary>
/// Lenient scalar-or-object text reader for <see cref="SlotManifest.Build"/>: a
/// current slot stamps a text scalar, but a LEGACY slot stamped the nested
/// updater identity OBJECT. Reading any non-string value yields its raw JSON text
/// (Build is advisory and never gates correctness). Writing emits the scalar text.
/// </summary>
public sealed class LenientTextConverter : JsonConverter<string?>
{
    /// <summary>
    /// With HandleNull, a JSON null reaches Read and Write here, instead of being handled by the
    /// serializer.
    /// </summary>
    public override bool HandleNull => true;

    public override string? Read(ref Utf8JsonReader reader, System.Type typeToConvert, JsonSerializerOptions options)
    {
        switch (reader.TokenType)
        {
            case JsonTokenType.String:
                return reader.GetString();
            case JsonTokenType.Null:
                return null;
            default:
                // Object/array/number/bool: consume the full value, then degrade to its raw text.
                using (var doc = JsonDocument.ParseValue(ref reader))
                {
                    // E.g. an object Build of {"version":"1"} becomes that exact text, and reading
                    // it consumes the whole value.
                    return doc.RootElement.GetRawText();
                }
        }
    }

    public override void Write(Utf8JsonWriter writer, string? value, JsonSerializerOptions options)
    {
        // A legacy object read as raw text is written back as a JSON string, so a round trip never
        // restores the object shape.
        if (value is null) writer.WriteNullValue(); else writer.WriteStringValue(value);
    }
}
