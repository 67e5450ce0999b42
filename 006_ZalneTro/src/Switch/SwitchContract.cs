namespace Switch;

/// <summary>
/// Die Exit-Code-Tabelle von <c>ZalneTro switch</c> — eine Komponenten-Konstante:
/// der Host sieht ausschließlich diese Codes. Ein (Teil-)Erfolg ist 0; „Ziel ist bereits aktiv“
/// ist ein Erfolg ohne Schreiben.
/// </summary>
public static class SwitchExitCodes
{
    /// <summary>Erledigt bzw. nichts nötig (auch: Ziel ist bereits aktiv).</summary>
    public const int Ok = 0;

    /// <summary>Nutzungsfehler (auch: <c>--reason</c> zu lang).</summary>
    public const int Usage = 2;

    /// <summary>Keine Administratorrechte.</summary>
    public const int NotAdmin = 3;

    /// <summary>Ziel nicht vorhanden oder nicht beweisbar — der Host pflegt zuerst.</summary>
    public const int TargetUnavailable = 4;

    /// <summary>Grenze verletzt (<c>minimumPreviousVersion</c>/<c>mongoMajor</c>).</summary>
    public const int BoundsViolated = 5;

    /// <summary>Festlegung oder Rückzug durch den Lizenzserver steht dem Ziel entgegen → <c>--pin</c> /<c>--release</c>.</summary>
    public const int ServerPinBlocks = 6;

    /// <summary>Der <c>--wait</c>-Zeitrahmen lief ab — die Umschaltung bleibt vorgemerkt.</summary>
    public const int WaitTimeout = 7;

    /// <summary>Die Wurzeln sind nicht ermittelbar (keine Registrierung) → <c>--root</c> /<c>--install-root</c>.</summary>
    public const int RootsUnknown = 8;

    /// <summary>Mit <c>--wait</c>: die Umschaltung ist nicht erfolgt (zurückgerollt).</summary>
    public const int NotSwitched = 9;

    /// <summary>Die Codes mit Bedeutung — dieselbe Tabelle, die <c>ZalneTro switch --help</c> zeigt.</summary>
    public static readonly IReadOnlyList<(int Code, string Meaning)> Meanings =
    [
        (Ok, "erledigt bzw. vorgemerkt (auch: Ziel ist bereits aktiv)"),
        (Usage, "Nutzungsfehler — auch: ohne Update-Fenster ohne --now, Grund zu lang"),
        (NotAdmin, "keine Administratorrechte"),
        (TargetUnavailable, "Ziel nicht vorhanden, nicht auflösbar oder Prüfung fehlgeschlagen"),
        (BoundsViolated, "Grenze verletzt (minimumPreviousVersion oder mongoMajor)"),
        (ServerPinBlocks, "Festlegung oder Rückzug durch den Lizenzserver steht entgegen → --pin oder --release"),
        (WaitTimeout, "--wait: Zeitüberschreitung (die Umschaltung bleibt vorgemerkt bzw. läuft weiter)"),
        (RootsUnknown, "Wurzeln nicht ermittelbar oder Zustandsdateien unlesbar → --root/--install-root"),
        (NotSwitched, "--wait: Umschaltung nicht erfolgt (zurückgerollt oder vom Host verworfen)"),
    ];
}

/// <summary>
/// Die Umgebung der <c>switch</c>-Befehlszeile: Standard für die Arbeit, Test-Hüllen ersetzen Schreiben,
/// Administratorfeststellung und Wartezeit.
/// </summary>
/// <param name="IsAdministrator">Erhöhter Prozess? (§15.1; ohne Rechte Exit 3.)</param>
/// <param name="ExePath">Der Pfad, den der Host aufruft — im Rollkommando des <c>--wait</c>-Laufs.</param>
/// <param name="Out">Fortschritt und Ergebnis im Klartext (Ausgabe des Host-Schritts).</param>
/// <param name="Err">Fehler und Warnungen.</param>
/// <param name="Now">Zeitquelle (Fensterbeginne, vorgemerkt-Zeit des Laufs).</param>
/// <param name="Delay">Wartezeit des <c>--wait</c>-Laufs — ersetzbar, damit Tests ohne 5-Sekunden-Takt prüfen.</param>
/// <param name="Hostname">Der vormerkende Host im Vormerk-Feld.</param>
/// <param name="ProgressLines">
/// Laufzustandszeilen (<c>[switch] wartend …</c>) auch bei einer umgeleiteten Ausgabe schreiben — die
/// Härtung prüft die Umschaltung mit umgeleiteter Ausgabe und braucht den Live-Fortschritt im Erfolgsfall.
/// Den Weg an den Host erzwingt das <b>nicht</b>: der überwacht die Laufdatei, nicht die Kanäle.
/// </param>
public sealed record SwitchEnvironment(
    Func<bool> IsAdministrator,
    string ExePath,
    TextWriter Out,
    TextWriter Err,
    Func<DateTimeOffset> Now,
    Func<TimeSpan, Task> Delay,
    string Hostname,
    bool ProgressLines = false);
