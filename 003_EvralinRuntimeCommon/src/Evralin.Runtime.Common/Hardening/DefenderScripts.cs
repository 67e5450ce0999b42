namespace Evralin.Runtime.Common.Hardening;

/// <summary>
/// PowerShell-Befehle für Defender-Ausschlüsse; ohne doppelte Anführungszeichen, damit sie in
/// <c>powershell -Command "…"</c> passen (Pfade in einfachen Anführungszeichen).
/// </summary>
public static class DefenderScripts
{
    public static string AddExclusions(IReadOnlyList<string> paths, string? processName = null) =>
        "Add-MpPreference -ExclusionPath " + string.Join(",", paths.Select(Quote))
        + (processName is null ? "" : " -ExclusionProcess " + Quote(processName));

    public const string ReadExclusionPaths = "(Get-MpPreference).ExclusionPath";

    private static string Quote(string text) => "'" + text.Replace("'", "''") + "'";
}
