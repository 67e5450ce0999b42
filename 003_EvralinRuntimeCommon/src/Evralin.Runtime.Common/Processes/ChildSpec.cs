namespace Evralin.Runtime.Common.Processes;

/// <summary>
/// Beschreibt einen zu startenden Kindprozess: Programm, Argumente, Arbeitsordner, zusätzliche
/// Umgebung, Identität (mit dem Dienstnamen für <see cref="RunAsIdentity.ServiceToken"/>) und
/// ob stdout/stderr umgeleitet werden.
/// </summary>
public sealed record ChildSpec(
    string ExePath,
    IReadOnlyList<string> Args,
    string? WorkingDirectory,
    IReadOnlyDictionary<string, string>? Environment,
    RunAsIdentity Identity,
    string? AppServiceName,
    bool RedirectOutput);
