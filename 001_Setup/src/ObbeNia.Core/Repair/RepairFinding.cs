namespace ObbeNia.Core.Repair;

/// <summary>Ein Befund der Reparatur: der Bereich, der Befund an sich und ob er behoben wurde.</summary>
/// <param name="Bereich">Fachlicher Bereich des Befunds.</param>
/// <param name="Befund">Der Befund an sich, wie ihn der Nutzer sieht.</param>
/// <param name="Repariert">Ob dieser Befund behoben wurde.</param>
public sealed record RepairFinding(string Bereich, string Befund, bool Repariert = false);
