using System.Text.Json;
using System.Text.Json.Serialization;

namespace Evralin.Runtime.Common.Files;

/// <summary>
/// Shared <see cref="JsonSerializerOptions"/>: camelCase property names, case-insensitive
/// reads and enums written as camelCase strings (integers still accepted on read).
/// </summary>
public static class JsonDefaults
{
    /// <summary>
    /// Each call builds a separate instance with the same settings except indentation. Integer enum
    /// values still deserialize, while enums are always written as camelCase strings.
    /// </summary>
    private static JsonSerializerOptions CreateOptions(bool writeIndented) => new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        WriteIndented = writeIndented,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase, allowIntegerValues: true) },
    };

    /// <summary>
    /// Pretty-printed output.
    /// </summary>
    public static readonly JsonSerializerOptions Options = CreateOptions(writeIndented: true);

    /// <summary>
    /// Compact output without indentation.
    /// </summary>
    public static readonly JsonSerializerOptions OptionsCompact = CreateOptions(writeIndented: false);
}
