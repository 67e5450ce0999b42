using System.Text.RegularExpressions;

namespace Evralin.Runtime.Common.Security;

/// <summary>
/// Regeln für Umgebungsvariablen aus dem Lizenzdokument (<c>config\server.env</c>): gültige Namen, und
/// für node freigegeben ist ein Name mit dem Produktpräfix <see cref="Prefix"/> oder aus
/// <c>serverEnvAllow</c> der start.json.
/// </summary>
public static partial class ServerEnvRules
{
    public const string Prefix = "EVRALIN_";

    public static bool IsValidName(string? name) => name is not null && ValidName().IsMatch(name);

    public static bool IsAllowed(string name, IReadOnlyList<string>? serverEnvAllow) =>
        name.StartsWith(Prefix, StringComparison.Ordinal)
        || (serverEnvAllow?.Contains(name, StringComparer.Ordinal) ?? false);

    [GeneratedRegex(@"\A[A-Za-z_][A-Za-z0-9_]{0,127}\z")]
    private static partial Regex ValidName();
}
