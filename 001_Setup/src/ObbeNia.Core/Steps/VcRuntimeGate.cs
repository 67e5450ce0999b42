namespace ObbeNia.Core.Steps;

/// <summary>
/// Eine Entscheidung des <see cref="VcRuntimeGate"/>: die Aktion und die Meldung für den Nutzer.
/// </summary>
public sealed record VcRuntimeGateDecision(VcRuntimeGateAction Action, string Message);

/// <summary>
/// Das Startup-Gate der VC-Runtime-Prüfung (§13.3/2).
/// </summary>
public static class VcRuntimeGate
{
    /// <summary>
    /// Entscheidet anhand der installierten und der mitgebrachten Version, ob das Setup weiterläuft, die Installation anbietet,
    /// ohne mitgebrachten Installer abbricht oder nach dem Neustart des Setups einen Windows-Neustart verlangt.
    /// </summary>
    public static VcRuntimeGateDecision Decide(Version? installed, Version? bundled, bool afterRestart)
    {
        // Without a bundled installer, only a missing runtime blocks, and any installed version
        // passes. With one, the installed version must be at least the bundled one. For example,
        // 14.1 installed against 14.2 bundled offers the install.
        if (bundled is null ? installed is null : installed is null || installed < bundled)
        {
            // Checked first: the installer already ran before this restart, so offering it again
            // would repeat the same install.
            if (afterRestart)
                return new(VcRuntimeGateAction.StillMissing,
                    "Die Microsoft Visual C++ Runtime (x64) wurde installiert, ist nach dem Neustart des Setups aber nicht " +
                    $"registriert (gefunden: {installed?.ToString() ?? "keine"}, erwartet: {bundled}). Bitte Windows neu starten " +
                    "und das Setup erneut ausführen; hilft das nicht, „VC_redist.x64.exe“ von Microsoft von Hand installieren.");

            if (bundled is null)
                return new(VcRuntimeGateAction.NoInstaller,
                    "Evralin benötigt die Microsoft Visual C++ Runtime (x64). Sie fehlt auf diesem Rechner, und dieses Setup bringt " +
                    "keinen Installer mit (Entwicklungs-Build). Bitte „VC_redist.x64.exe“ von Microsoft installieren und das Setup erneut starten.");

            string begruendung = installed is null
                ? $"Sie fehlt auf diesem Rechner. „Installieren“ richtet Version {bundled} jetzt ein"
                : $"Die vorhandene Version {installed} ist veraltet. „Installieren“ aktualisiert sie jetzt auf {bundled}";

            return new(VcRuntimeGateAction.OfferInstall,
                $"Evralin benötigt die Microsoft Visual C++ Runtime (x64). {begruendung} (Microsoft-Installer, still, ohne Neustart " +
                "von Windows); anschließend startet das Setup neu. „Abbrechen“ beendet das Setup, ohne etwas zu verändern.");
        }

        // Proceed carries an empty message.
        return new(VcRuntimeGateAction.Proceed, "");
    }
}
