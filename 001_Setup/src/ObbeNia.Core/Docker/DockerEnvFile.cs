/*
 * Turns .env text into a case-sensitive key/value map, where a repeated key keeps its last value.
 */
namespace ObbeNia.Core.Docker;

/// <summary>
/// Liest eine <c>.env</c>-Datei: <c>Schluessel=Wert</c> je Zeile, Kommentare mit <c>#</c>,
/// ein optionales <c>export</c>-Praefix und Anfuehrungszeichen um den Wert.
/// </summary>
public static class DockerEnvFile
{
    public static IReadOnlyDictionary<string, string> Parse(string text)
    {
        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var raw in text.Split('\n'))
        {
            // Stripping '\r' handles CRLF files.
            var line = raw.TrimEnd('\r').Trim();
            if (line.Length == 0 || line.StartsWith('#'))
                continue;
            if (line.StartsWith("export ", StringComparison.Ordinal))
                line = line["export ".Length..].TrimStart();

            var eq = line.IndexOf('=');
            // Skips lines without '=' and lines starting with '=', which would give an empty key.
            if (eq <= 0)
                continue;

            var key = line[..eq].Trim();

            var value = line[(eq + 1)..].Trim();
            // Strips one matching pair of quotes without escape handling: 'a b' becomes a b, while
            // "abc' stays unchanged; a trailing # comment stays in the value.
            if (value.Length >= 2 && (value[0] is '"' or '\'') && value[^1] == value[0])
                value = value[1..^1];

            values[key] = value;
        }
        return values;
    }
}
