namespace ObbeNia.Core.InitialAccount;

/// <summary>Ergebnis der Erstkonto-Registrierung: Erfolg oder die Meldung der Anwendung.</summary>
public sealed record InitialAccountRegistration(bool Success, string? AppMessage);

/// <summary>
/// Erstkonto-Anmeldedaten samt Herkunft. <see cref="ToString"/> lässt das Passwort bewusst aus.
/// </summary>
public sealed record InitialAccountCredentials(string User, string Password, InitialAccountOrigin Origin)
{
    /// <summary>
    /// Doubled braces emit literal braces. Password is omitted so logging the record never writes
    /// it.
    /// </summary>
    public override string ToString() => $"InitialAccountCredentials {{ User = {User}, Origin = {Origin} }}";
}
