namespace Evralin.Runtime.Common.Processes;

using System.Runtime.Versioning;

/// <summary>
/// Beschreibt einen Windows-Dienst: Name, Anzeigename, Programmpfad, Startart,
/// Dienstkonto und ob er nach einem Fehler neu gestartet wird.
/// </summary>
public sealed record ServiceDefinition(
    string Name,
    string DisplayName,
    string BinPath,
    ServiceStart Start,
    string ObjectName,
    bool RestartOnFailure);

/// <summary>
/// Startart eines Windows-Dienstes.
/// </summary>
[SupportedOSPlatform("windows")]
public enum ServiceStart
{
    /// <summary><c>boot</c> = <c>SERVICE_BOOT_START</c> — Treiber-only.</summary>
    BootStart,
    /// <summary><c>system</c> = <c>SERVICE_SYSTEM_START</c> — Treiber-only.</summary>
    SystemStart,
    /// <summary><c>auto</c> = <c>SERVICE_AUTO_START</c>.</summary>
    AutomaticStart,
    /// <summary><c>delayed-auto</c> = <c>SERVICE_AUTO_START</c> mit verzögertem Start.</summary>
    DelayedAutoStart,
    /// <summary><c>demand</c> = <c>SERVICE_DEMAND_START</c> — manuell.</summary>
    DemandStart,
    /// <summary><c>disabled</c> = <c>SERVICE_DISABLED</c>.</summary>
    Disabled,
}
