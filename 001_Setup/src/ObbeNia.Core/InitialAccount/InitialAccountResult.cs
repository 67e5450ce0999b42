namespace ObbeNia.Core.InitialAccount;

/// <summary>Das Ergebnis der Einrichtung des Erstkontos.</summary>
public sealed record InitialAccountResult(
    InitialAccountOutcome Outcome,
    string User,
    string? Password,
    string? FilePath)
{
    /// <summary>
    /// Leaves Password out on purpose. The compiler-generated record ToString would list every
    /// property, so logging the result would print the password.
    /// </summary>
    public override string ToString()
        => $"InitialAccountResult {{ Outcome = {Outcome}, User = {User}, FilePath = {FilePath ?? "-"} }}";
}

/// <summary>
/// Die Texte zum Erstkonto - fuer den Assistenten und fuer den stillen Lauf.
/// </summary>
public static class InitialAccountText
{
    /// <summary>
    /// Der Text im Assistenten, mit dem Passwort.
    /// </summary>
    public static string Wizard(InitialAccountResult r) => r.Password is null
        ? NotStored(r.User)
        : (r.Outcome is InitialAccountOutcome.Created ? "Erstkonto: " + r.User : $"Erstkonto {r.User} ist bereits eingerichtet.\nErstkonto: " + r.User)
          + $"\nPasswort: {r.Password}"
          + $"\nGespeichert in {r.FilePath} (nur für Administratoren lesbar).";

    /// <summary>
    /// Der Text im stillen Lauf - ohne Passwort, nur mit dem Ablageort der Datei.
    /// </summary>
    public static string Silent(InitialAccountResult r) => r.FilePath is null
        ? NotStored(r.User)
        : $"Erstkonto {r.User} {(r.Outcome is InitialAccountOutcome.Created ? "angelegt" : "bereits eingerichtet")}"
          + $" — Zugangsdaten in {r.FilePath} (nur für Administratoren lesbar).";

    /// <summary>
    /// Der Text, wenn das Passwort auf diesem Rechner nicht vorliegt.
    /// </summary>
    private static string NotStored(string user) =>
        $"Erstkonto {user} ist bereits eingerichtet. Das Passwort ist auf diesem Rechner nicht hinterlegt.";
}
