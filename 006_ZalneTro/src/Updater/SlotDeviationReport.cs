using System.Text.Json;
using System.Text.Json.Serialization;
using Evralin.Runtime.Common.Slots;

namespace Updater;

/// <summary>
/// Abweichungen als flacher Zeilen-Record (spec: „flacher String-Record: Anzahl + Dateiliste"), von
/// <see cref="Key"/> geschluesselt.
/// </summary>
public static class SlotDeviationReport
{
    // Hoechstens 20 Dateien und je 200/100 Zeichen, damit weitschweifige Abweichungen die Telemetrie-/
    // Log-Zeile nicht aufblaehen. `Anzahl` zaehlt ALLE Abweichungen, nicht nur die gemeldeten.
    public const int MaxFiles = 20;
    /// <summary>
    /// Cut keeps max-1 characters and appends "…", so a 250-character path comes out as 199
    /// characters plus the ellipsis, 200 in total. Both limits must stay at least 1.
    /// </summary>
    private const int MaxPathChars = 200;
    private const int MaxValueChars = 100;

    public static Dictionary<string, string> Details(string slot, IReadOnlyList<SlotDeviation> deviations)
    {
        // Only the first MaxFiles entries are listed, in the order given. "anzahl" below still
        // reports deviations.Count.
        var files = deviations.Take(MaxFiles).Select(d => new Dictionary<string, string>
        {
            ["pfad"] = Cut(d.Path, MaxPathChars),
            ["erwartet"] = Cut(d.Expected, MaxValueChars),
            ["gefunden"] = Cut(d.Found, MaxValueChars),
        }).ToList();
        // The file list goes in as a JSON string, so every value in the record stays a plain
        // string.
        return new Dictionary<string, string>
        {
            ["slot"] = slot,
            ["anzahl"] = deviations.Count.ToString(System.Globalization.CultureInfo.InvariantCulture),
            ["dateien"] = JsonSerializer.Serialize(files),
        };
    }

    /// <summary>
    /// Aenderungs-Schluessel: Slot + SHA-256 ueber alle Abweichungspfade und die dort gefundenen Werte.
    /// </summary>
    public static string Key(string slot, IReadOnlyList<SlotDeviation> deviations)
    {
        // The key covers only path and found value, not the expected value. It also depends on
        // order: the same deviations in another order give a different hash.
        string joined = string.Join("\n", deviations.Select(d => d.Path + "\t" + d.Found));
        return slot + "|" + Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes(joined)));
    }

    /// <summary>
    /// A null value becomes an empty string, so a record with missing fields can still be reported.
    /// </summary>
    private static string Cut(string value, int max) => value is null ? "" : value.Length <= max ? value : value[..(max - 1)] + "…";
}
