/*
 * Represents a three-part version whose parser accepts only canonical text, so the text that was
 * read and ToString agree. Ordering and equality compare Major, then Minor, then Patch
 * numerically.
 */
using System.Globalization;

namespace Evralin.Runtime.Common.Versions;

/// <summary>
/// Programmversion <c>x.y.z</c> (Slot-Ordner, slot.json, Manifest). Nur die kanonische Schreibweise
/// (ohne führende Nullen) wird angenommen, damit <see cref="ToString"/> genau den gelesenen Text liefert.
/// </summary>
public readonly struct EvralinVersion : IComparable<EvralinVersion>, IEquatable<EvralinVersion>
{
    public EvralinVersion(int major, int minor, int patch)
    {
        Major = major;
        Minor = minor;
        Patch = patch;
    }

    public int Major { get; }
    public int Minor { get; }
    public int Patch { get; }

    public static bool TryParse(string? text, out EvralinVersion version)
    {
        version = default;
        // A null text yields null parts and fails the length check, leaving version at 0.0.0.
        var parts = text?.Split('.');
        if (parts is not { Length: 3 })
        {
            return false;
        }
        var numbers = new int[3];
        for (int i = 0; i < 3; i++)
        {
            var part = parts[i];
            // This rejects "", "01", signs and non-ASCII digits. NumberStyles.None with
            // int.TryParse also rejects values beyond int.MaxValue, so "1.02.3" and
            // "1.2.99999999999" fail.
            if (part.Length == 0 || (part.Length > 1 && part[0] == '0') || !part.All(char.IsAsciiDigit)
                || !int.TryParse(part, NumberStyles.None, CultureInfo.InvariantCulture, out numbers[i]))
            {
                return false;
            }
        }
        version = new EvralinVersion(numbers[0], numbers[1], numbers[2]);
        return true;
    }

    public int CompareTo(EvralinVersion other)
    {
        int c = Major.CompareTo(other.Major);
        if (c == 0) c = Minor.CompareTo(other.Minor);
        // With numeric comparison, 1.10.0 sorts after 1.9.5.
        return c != 0 ? c : Patch.CompareTo(other.Patch);
    }

    /// <summary>
    /// Equality follows CompareTo, which stays consistent with the hash over the same three fields.
    /// </summary>
    public bool Equals(EvralinVersion other) => CompareTo(other) == 0;

    public override bool Equals(object? obj) => obj is EvralinVersion other && Equals(other);

    public override int GetHashCode() => HashCode.Combine(Major, Minor, Patch);

    public override string ToString() => $"{Major}.{Minor}.{Patch}";
}
