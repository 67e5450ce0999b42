/*
 * Turns a pin.json header value into a validated PinState. TryDecodeHeader undoes the base64url
 * transport encoding and decodes the bytes as strict UTF-8. It then hands the text to TryParse,
 * which checks the JSON shape, seq and pin.version before it returns a result. Both methods report
 * failure as false with a short reason in error and state left null, so callers get either a fully
 * checked pin or nothing.
 */
using System.Text;
using System.Text.Json;
using Evralin.Runtime.Common.Contracts;
using Evralin.Runtime.Common.Files;
using Evralin.Runtime.Common.Versions;

namespace Updater;

/// <summary>
/// Kanonisches pin.json-Wire-Format: Parser, Validierung und base64url-Header-Codec
/// (§2, §3.3, §3.5, §5.1) — reine Logik.
/// </summary>
public static class PinWire
{
    /// <summary>Header-Name für die pin.json-Synchronisation (§3.3).</summary>
    public const string HeaderName = "X-Evralin-Pin";

    /// <summary>pin.json als Header-Wert decodieren: base64url → UTF-8 → kanonisches JSON.</summary>
    public static bool TryDecodeHeader(string value, out PinState? state, out string error)
    {
        state = null;
        byte[] bytes;
        string json;
        try
        {
            // Maps the URL-safe alphabet back to standard base64 so Convert.FromBase64String
            // accepts it.
            string b64 = value.Trim().Replace('-', '+').Replace('_', '/');
            // Restores the padding that base64url leaves out: length 10 gets (4 - 2) % 4 = 2
            // characters, giving 12, while length 12 gets (4 - 0) % 4 = 0 and stays as it is.
            b64 = b64.PadRight(b64.Length + (4 - b64.Length % 4) % 4, '=');
            bytes = Convert.FromBase64String(b64);
        }
        catch (FormatException)
        {
            error = "kein base64url";
            return false;
        }
        try
        {
            // Invalid byte sequences throw instead of being replaced, so malformed bytes are
            // rejected rather than silently altered.
            json = new UTF8Encoding(false, throwOnInvalidBytes: true).GetString(bytes);
        }
        catch (DecoderFallbackException)
        {
            error = "kein UTF-8";
            return false;
        }
        return TryParse(json, out state, out error);
    }

    /// <summary>
    /// Eine pin.json gegen das kanonische Format parsen (§5.1): <c>seq</c> ist
    /// Pflicht — eine Datei ohne <c>seq</c> wird abgelehnt, ebenso eine ungültige
    /// <c>pin.version</c>.
    /// </summary>
    public static bool TryParse(string json, out PinState? state, out string error)
    {
        state = null;
        try
        {
            using JsonDocument doc = JsonDocument.Parse(json);
            JsonElement root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                error = "kein JSON-Objekt";
                return false;
            }
            // seq is checked on the raw element before deserializing, so a missing seq, -1, 1.5 or
            // a value beyond Int32 range all fail here.
            if (!root.TryGetProperty("seq", out JsonElement seqE) || seqE.ValueKind != JsonValueKind.Number ||
                !seqE.TryGetInt32(out int seq) || seq < 0)
            {
                error = "seq fehlt oder ist keine ganze Zahl ≥ 0";
                return false;
            }
            PinState? parsed = JsonSerializer.Deserialize<PinState>(root, JsonDefaults.Options);
            if (parsed is null)
            {
                error = "leer";
                return false;
            }
            PinInfo? pin = parsed.Pin;
            // A missing pin passes; only a pin that is present must carry a parsable version.
            if (pin is not null && !EvralinVersion.TryParse(pin.Version, out _))
            {
                error = "pin.version ist keine gültige Version";
                return false;
            }
            // NotApplicableReported ist ein rein lokaler Zustand und gehört nicht ins Wire-Format.
            state = parsed with { NotApplicableReported = null };
            error = "";
            return true;
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException or NotSupportedException)
        {
            error = "kein gültiges JSON (" + ex.Message + ")";
            return false;
        }
    }
}
