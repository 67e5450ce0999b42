/*
 * Builds the text for switch --help once, when the type is first used, and keeps it in Text.
 * Values such as exit codes, the reason length limit and the maximum wait in minutes are
 * interpolated from their constants, so the text follows them. The keyword list comes from
 * SwitchTargets.Keywords, each explained through KeywordMeanings, and the exit code table comes
 * from SwitchExitCodes.Meanings. Line endings are normalized to LF at the end.
 */
using System.Collections.Generic;
using System.Text;
using Evralin.Runtime.Common.Cli;

namespace Switch
{
    /// <summary>Der Hilfetext von switch --help.</summary>
    public static class SwitchHelp
    {
        private static string Build()
        {
            var text = new StringBuilder();
            // An interpolated raw string: the exit code values, MaxReasonLength and the WaitMax
            // minutes are inserted here at build time.
            text.Append($"""
                ZalneTro.exe switch — Version wechseln oder festlegen (vor Ort, als Administrator)

                Aufruf:
                  ZalneTro.exe switch --list
                  ZalneTro.exe switch --to <ziel> [--now] [--pin [<dauer>]] [--reason <text>] [--wait]
                  ZalneTro.exe switch --release [--reason <text>]
                  ZalneTro.exe switch --cancel
                  ZalneTro.exe switch --help
                  Zu jeder Form optional: --root <DataRoot> --install-root <InstallRoot>

                Voraussetzungen:
                  Eingabeaufforderung „Als Administrator ausführen“ — sonst Exit {SwitchExitCodes.NotAdmin}.
                  Die Wurzeln findet switch selbst (Pfad der Exe, launcher\launcher-config.json); nur wenn
                  das scheitert (Exit {SwitchExitCodes.RootsUnknown}), --root und --install-root angeben.
                  Umgeschaltet wird immer über den Host: Sicherung, Prüfung und Health-Fenster laufen immer.

                Optionen:
                  --list                      Slots mit Prüfergebnis, Auflösung der Schlüsselworte, Festlegung
                                              (Serverstand und offener Antrag) und vorgemerkte Umschaltung zeigen.
                  --to <ziel>                 auf eine vorhandene Version umschalten; <ziel> ist eine Version
                                              (z. B. 1.1.0) oder ein Schlüsselwort (s. u.).
                  --now                       sofort umschalten. Ohne --now schaltet der Host im nächsten
                                              Update-Fenster um — das geht nur, wenn eines konfiguriert ist
                                              (Update-Modus „automatisch nachts“), sonst Exit {SwitchExitCodes.Usage}.
                                              Eine Vormerkung, die 24 h nicht ausgeführt wurde, verwirft der Updater.
                  --pin [<dauer>]             zusätzlich auf die Zielversion festlegen (Antrag an den Lizenzserver,
                                              lokal sofort wirksam). <dauer> = Zahl + d (Tage) oder h (Stunden),
                                              z. B. 14d oder 12h; ohne Dauer unbegrenzt. Ohne --pin holt der nächste
                                              Ring-Abruf die Praxis wieder auf die Ring-Version. Fehlt der Slot,
                                              stellt --to <version> --pin nur den Antrag; der Updater lädt sie nach der Bestätigung.
                  --reason <text>             Grund der Festlegung bzw. Aufhebung, höchstens {SwitchOptions.MaxReasonLength} Zeichen;
                                              mit --to nur zusammen mit --pin.
                  --wait                      auf die bestätigte Umschaltung warten (höchstens {(int)SwitchCommand.WaitMax.TotalMinutes} min).
                  --release                   Festlegung aufheben (Antrag); die Praxis folgt danach wieder dem Ring.
                  --cancel                    eine hier vorgemerkte, noch nicht begonnene Umschaltung zurücknehmen.
                  --root <DataRoot>           Daten-Wurzel ausdrücklich angeben (absoluter Pfad).
                  --install-root <InstallRoot>
                                              Installations-Wurzel ausdrücklich angeben (absoluter Pfad).
                  --help, -h, /?              diese Hilfe.

                Schlüsselworte für --to (aufgelöst gegen die vorhandenen Slots; Anzeige mit --list):

                """);
            // Every keyword in SwitchTargets.Keywords needs an entry in KeywordMeanings; a missing
            // one throws at lookup, which happens during type initialization.
            foreach (var keyword in SwitchTargets.Keywords)
            {
                // Each keyword is left-aligned in 10 characters and the line ends with a plain LF.
                text.Append($"  {keyword,-10}{KeywordMeanings[keyword]}\n");
            }
            text.Append("""

                Beispiele:
                  ZalneTro.exe switch --list
                  ZalneTro.exe switch --to previous --now
                      sofort zurück auf die vorher aktive Version
                  ZalneTro.exe switch --to newer --now --wait
                      vorwärts und auf die Bestätigung warten
                  ZalneTro.exe switch --to 1.1.0 --pin 14d --reason "Fehler in 1.2.0, Ticket 4711"
                      im nächsten Update-Fenster umschalten UND 14 Tage auf 1.1.0 festlegen
                  ZalneTro.exe switch --release --reason "1.2.1 behebt den Fehler"
                      Festlegung aufheben, die Praxis folgt wieder dem Ring

                Exit-Codes:

                """);
            // The exit code table is formatted by CliHelp from the same Meanings table the command
            // uses.
            text.Append(CliHelp.FormatExitCodes(SwitchExitCodes.Meanings));
            // Unifies all line endings, including those from the raw literals, to LF, so the
            // result does not depend on how the source file was saved.
            return text.ToString().ReplaceLineEndings("\n");
        }
        /// <summary>
        /// This must stay declared before Text: static initializers run in source order, and Build
        /// reads this dictionary while Text is being initialized.
        /// </summary>
        private static readonly Dictionary<string, string> KeywordMeanings = new() {
                ["current"] = "die aktive Version (sinnvoll mit --pin: hierbleiben).",
                ["previous"] = "die vor dem letzten Umschalten aktive Version.",
                ["older"] = "die nächstniedrigere vorhandene Version.",
                ["newer"] = "die nächsthöhere vorhandene Version.",
                ["oldest"] = "die niedrigste vorhandene Version.",
                ["newest"] = "die höchste vorhandene Version.",
                ["ring"] = "die Version des Rings dieser Lizenz laut letzter Serverantwort (nur, wenn vorhanden).",
            };

        /// <summary>Dieselben Texte von switch -h — normalisiert (LF).</summary>
        public static string Text { get; } = Build();
    }
}
