namespace Evralin.Runtime.Common.Processes;

/// <summary>
/// Beschreibt einen Windows-Dienst: Name, Anzeigename, Programmpfad, Startart,
/// Dienstkonto und ob er nach einem Fehler neu gestartet wird.
/// </summary>
public sealed record ServiceDefinition(
    string Name,
    string DisplayName,
    string BinPath,
    ServiceStart Start,
    string? ObjectName,
    bool RestartOnFailure);

