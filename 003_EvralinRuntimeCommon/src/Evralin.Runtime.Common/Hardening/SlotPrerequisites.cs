/*
 * Makes sure a slot directory is excluded from Defender. It reads the current exclusions, compares
 * them with the full path, and adds the path only when it is missing.
 */
namespace Evralin.Runtime.Common.Hardening;

/// <summary>Ergebnis einer Vorbedingung: Zustand und Meldung für das Protokoll.</summary>
public sealed record PrerequisiteResult(PrerequisiteStatus Status, string Message);

/// <summary>
/// Vorbedingungen eines Slot-Verzeichnisses: der Defender-Ausschluss (vorhanden, nachgetragen oder fehlend).
/// </summary>
public sealed class SlotPrerequisites(IDefenderExclusions exclusions)
{
    public PrerequisiteResult EnsureDefenderExclusion(string dir)
    {
        var path = Path.GetFullPath(dir);
        var present = exclusions.TryGetExclusionPaths(out var detail);
        if (present is null)
        {
            // When the exclusions cannot be read, the result is Failed and no attempt is made to
            // add the path.
            return new(PrerequisiteStatus.Failed, $"Defender-Ausschlüsse nicht lesbar ({detail}) — {path} ungeprüft.");
        }
        // Trailing separators are trimmed and case is ignored, so "C:\Data\" matches "c:\data".
        if (present.Any(p => string.Equals(Path.TrimEndingDirectorySeparator(p), Path.TrimEndingDirectorySeparator(path),
                StringComparison.OrdinalIgnoreCase)))
        {
            return new(PrerequisiteStatus.Present, $"Defender-Ausschluss für {path} vorhanden.");
        }
        return exclusions.TryAddExclusionPath(path, out detail)
            ? new(PrerequisiteStatus.Added, $"Defender-Ausschluss für {path} gesetzt.")
            : new(PrerequisiteStatus.Failed, $"Defender-Ausschluss für {path} fehlt und ließ sich nicht setzen ({detail}).");
    }
}
