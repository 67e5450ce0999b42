using System.Globalization;
using Evralin.Runtime.Common.Files;

namespace ObbeNia.Core.InitialAccount;

/// <summary>
/// Die Datei, in der der Endanwender die Zugangsdaten vorfindet.
/// </summary>
public static class InitialAccountFile
{
    /// <summary>Der Benutzername, mit dem Evralin je angelegt worden ist.</summary>
    public const string DefaultUser = "skymedadmin";

    /// <summary>
    /// TryRead looks for the same labels that Render writes, so changing them stops files that
    /// already exist from being read.
    /// </summary>
    private const string UserLabel = "Benutzer:";
    private const string PasswordLabel = "Passwort:";

    /// <summary>Der Inhalt der Datei, so wie er auf dem Datentraeger liegt.</summary>
    public static string Render(InitialAccountCredentials c, DateTimeOffset at, string appUrl)
    {
        // The invariant culture keeps the stamp format the same on every system locale.
        var stamp = at.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);

        string[] lines =
        [
            "Evralin — Erstkonto",
            $"{UserLabel}  {c.User}",
            $"{PasswordLabel}  {c.Password}",
            "Herkunft:  " + (c.Origin is InitialAccountOrigin.Docker ? $"aus Docker übernommen am {stamp}" : $"erzeugt am {stamp}"),
            $"Adresse:   {appUrl}",
            "",
            "Diese Datei wird von Evralin nicht gelesen und darf gelöscht werden,",
            "nachdem die Zugangsdaten sicher verwahrt sind.",
            "",
        ];
        // The trailing empty entry leaves the file ending in a line break.
        return string.Join("\r\n", lines);
    }

    /// <summary>
    /// Schreibt die Datei - sicher gegen einen Stromausfall in der Mitte.
    /// </summary>
    public static void Write(string path, InitialAccountCredentials c, DateTimeOffset at, string appUrl)
        => AtomicFile.WriteAllText(path, "\uFEFF" + Render(c, at, appUrl));

    /// <summary>Liest Benutzer und Passwort aus der Datei; ohne beide null.</summary>
    public static InitialAccountCredentials? TryRead(string path)
    {
        string text;
        try
        {
            if (!File.Exists(path))
                return null;
            text = File.ReadAllText(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // An unreadable file is treated like a missing one.
            return null;
        }

        string? user = null, password = null;

        foreach (var raw in text.Split('\n'))
        {
            // Render joins lines with CRLF, so the '\r' left by splitting on '\n' is removed here.
            var line = raw.TrimEnd('\r');
            // Only the first line with each label counts.
            if (user is null && line.StartsWith(UserLabel, StringComparison.Ordinal))
                user = line[UserLabel.Length..].TrimStart(' ');
            else if (password is null && line.StartsWith(PasswordLabel, StringComparison.Ordinal))
                password = line[PasswordLabel.Length..].TrimStart(' ');
        }

        // An empty value counts as missing. A file Render wrote from Docker data still reads back
        // as ExistingFile.
        return string.IsNullOrEmpty(user) || string.IsNullOrEmpty(password)
            ? null
            : new InitialAccountCredentials(user, password, InitialAccountOrigin.ExistingFile);
    }
}
