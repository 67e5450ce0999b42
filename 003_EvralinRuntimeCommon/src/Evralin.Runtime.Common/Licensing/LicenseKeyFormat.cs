namespace Evralin.Runtime.Common.Licensing;

/// <summary>
/// Schreibweise eines Lizenzschlüssels: Leerzeichen und Bindestriche fallen weg, Großbuchstaben.
/// Ein Schlüssel hat <see cref="Length"/> Zeichen; angezeigt wird er in fünf Fünfergruppen.
/// </summary>
public static class LicenseKeyFormat
{
    public const int Length = 25;

    public static string Normalize(string key) =>
        key.Trim().Replace(" ", "").Replace("-", "").ToUpperInvariant();

    public static LicenseKeyCheck Check(string key, out string normalized)
    {
        normalized = Normalize(key);
        return normalized.Length < Length ? LicenseKeyCheck.TooShort
             : normalized.Length > Length ? LicenseKeyCheck.TooLong
             : LicenseKeyCheck.Ok;
    }

    /// <summary>Warum der Schlüssel nicht passt, mit der Zeichenanzahl; <c>null</c> bei <see cref="LicenseKeyCheck.Ok"/>.</summary>
    public static string? Hint(LicenseKeyCheck check, int normalizedLength) => check switch
    {
        LicenseKeyCheck.Ok => null,
        LicenseKeyCheck.TooShort => $"Der Lizenzschlüssel ist zu kurz: {normalizedLength} statt {Length} Zeichen (ohne Bindestriche).",
        LicenseKeyCheck.TooLong => $"Der Lizenzschlüssel ist zu lang: {normalizedLength} statt {Length} Zeichen (ohne Bindestriche).",
        _ => "Der Lizenzschlüssel ist ungültig — bitte auf Tippfehler prüfen.",
    };

    public static string ToDisplay(string key) => string.Join("-", Normalize(key).Chunk(5).Select(group => new string(group)));
}
