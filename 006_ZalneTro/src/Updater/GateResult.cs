using Evralin.Runtime.Common.Contracts;

namespace Updater;

/// <summary>Ausgang der Annahmeprüfung (§6.1.2).</summary>
public enum GateOutcome
{
    /// <summary>Angebot angenommen — das Manifest ist signiert und ein Update ist fällig. Durcharbeitung (Index-Download) folgt.</summary>
    Accept,

    /// <summary>Verworfen ohne Meldung (z. B. nicht parsebar, nicht neuer als die aktive Version,
    /// nicht anwendbar, Cooldown/übersprungen).</summary>
    Reject,

    /// <summary>Verworfen UND zu melden — ein Angebot, das etwas Falsches tut (fehlende oder ungültige Signatur,
    /// abweichende Index-Angabe, Rollback ohne gültige badVersion, unbekanntes minimumPreviousVersion der aktiven
    /// Version). Der Agent verwirft das Angebot genauso; der Unterschied nach außen: Reject-and-warn hinterlässt
    /// eine Meldung, Reject nicht (§6.1.2/§7.2).</summary>
    RejectAndWarn
}

/// <summary>
/// Ergebnis der Annahmeprüfung. <paramref name="Manifest"/> ist bei <see cref="GateOutcome.Accept"/> gesetzt.
/// Ist <paramref name="FailedSlotsUpdate"/> gesetzt, hat die Prüfung die <c>badVersion</c>-Einträge des
/// Fehlpatch-Registers geändert (§7.2) — der Aufrufer muss den neuen Stand persistieren.
/// <paramref name="Retryable"/> kennzeichnet eine Ablehnung, die allein auf einer Cooldown-Sperre beruht
/// (§6.1.2). <paramref name="PinNotApplicable"/> kennzeichnet ein Angebot auf dem Festlegungspfad, das die
/// festgelegte Version nicht umsetzen kann (Wechsel-Spec §11.2).
/// </summary>
public sealed record GateResult(
    GateOutcome Outcome,
    UpdateManifest? Manifest,
    string Reason,
    FailedSlots? FailedSlotsUpdate = null,
    bool Retryable = false,
    bool PinNotApplicable = false);
