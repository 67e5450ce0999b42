using Evralin.Runtime.Common.Contracts;
using Evralin.Runtime.Common.Security;

namespace Updater;

/// <summary>
/// Schreibt die vom Lizenzserver verwalteten Umgebungsvariablen (Wartungs-Flags)
/// in die <c>server.env</c> im Datenordner.
/// </summary>
/// <remarks>
/// <para>
/// Die Datei wird für das Konto <c>evralin-app</c> zugriffsbeschränkt geschrieben und bei
/// jedem Aufruf aus dem Lizenzdokument abgeglichen.
/// </para>
/// </remarks>
public static class ServerEnvFile
{
    /// <summary>
    /// Hält die <c>server.env</c> im Datenordner zum Lizenzdokument deckungsgleich.
    /// Liefert <c>true</c>, wenn die Datei angelegt, geändert oder entfernt wurde.
    /// Niemals eine Ausnahme: ein Fehler hier darf den Updater-Auftrag nicht
    /// verlieren — er wird nur gemeldet.
    /// </summary>
    public static bool Sync(
        UpdaterPaths paths,
        LicenseDocument? doc,
        Action<string> log,
        Action<string, string>? write = null)
    {
        try
        {
            var file = paths.ServerEnvFile;
            var variables = doc?.Env;

            if (variables is not { Count: > 0 })
            {
                // A null document gives no information and leaves the file alone. A document with
                // no variables deletes it.
                if (doc is null || !File.Exists(file)) return false;
                File.Delete(file);
                SafeLog(log, "server.env entfernt (Lizenzdokument enthält keine " + "Umgebungsvariablen).");
                return true;
            }

            foreach (var v in variables)
            {
                // One bad entry rejects the whole set, so a partial file is never written.
                if (!ServerEnvRules.IsValidName(v.Name) || !IsValid(v.Value))
                {
                    SafeLog(log, "WARNUNG: Umgebungsvariable \"" + SafeName(v.Name) + "\" im " + "Lizenzdokument abgelehnt (ungültiger Name oder Wert) — die " + "vorhandene server.env bleibt unverändert.");
                    return false;
                }
            }

            var content =
                new System.Text.StringBuilder()
            .Append("# Vom Lizenzserver, nicht von Hand ändern — lokale Werte gehören in " + "app.env.\n");
            // Ordinal sorting makes the text deterministic, so a reordered list compares equal and
            // causes no rewrite.
            foreach (var v in variables.OrderBy(v => v.Name, StringComparer.Ordinal))
                content.Append(v.Name).Append('=').Append(v.Value).Append('\n');
            var text = content.ToString();

            if (SameContent(file, text)) return false;

            (write ?? DefaultWrite)(file, text);
            SafeLog(log, $"server.env aktualisiert ({variables.Count} Variablen).");
            return true;
        }
        catch (Exception ex)
        {
            SafeLog(log, "WARNUNG: server.env konnte nicht aktualisiert werden (" + ex.GetType().Name + ") — der Updater läuft weiter.");
            return false;
        }
    }

    private static bool SameContent(string path, string content)
    {
        try
        {
            return File.Exists(path) && File.ReadAllText(path) == content;
        }
        catch (Exception ex) when(ex is IOException or UnauthorizedAccessException)
        {
            // An unreadable file counts as different and forces a rewrite.
            return false;
        }
    }

    private static void SafeLog(Action<string> log, string line)
    {
        try
        {
            log(line);
        }
        catch
        {
            // Logging ist Beobachtung, nie Steuerungslogik
        }
    }

    private static void DefaultWrite(string path, string content) =>
        SecretFile.WriteRestricted(path, content, "evralin-app");

    private static string SafeName(string? name)
    {
        if (string.IsNullOrEmpty(name)) return "(leer)";
        // This keeps the log line single-line: control characters become '?'. A 70-character name
        // prints as 64 characters plus "…".
        var head = new string(name.Take(64).Select(c => char.IsControl(c) ? '?' : c).ToArray());
        return name.Length <= 64 ? head : head + "…";
    }

    /// <summary>
    /// Control characters other than tab are refused, so a newline in a value cannot add an extra
    /// line to the file. Null and whitespace-only values are refused too.
    /// </summary>
    private static bool IsValid(string? value) =>
        !string.IsNullOrWhiteSpace(value) &&
        !value.Any(c => char.IsControl(c) && c != '\t');
}
