namespace Evralin.Runtime.Common.Licensing;

/// <summary>
/// Schreibweise eines Lizenzschlüssels: Leerzeichen und Bindestriche fallen weg, Großbuchstaben.
/// </summary>
public static class LicenseKeyFormat
{
    public static string Normalize(string key) =>
        key.Trim().Replace(" ", "").Replace("-", "").ToUpperInvariant();
}
