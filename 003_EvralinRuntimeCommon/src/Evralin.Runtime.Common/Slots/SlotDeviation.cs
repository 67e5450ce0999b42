namespace Evralin.Runtime.Common.Slots;

/// <summary>
/// Eine Abweichung eines Slots von seinem Index: relativer Pfad, erwarteter Wert, Fund
/// (<c>fehlt</c>, <c>nicht lesbar</c> oder der tatsächliche Hash) und die Meldung.
/// </summary>
public sealed record SlotDeviation(string Path, string Expected, string Found, string Message)
{
    public override string ToString() => Message;
}
